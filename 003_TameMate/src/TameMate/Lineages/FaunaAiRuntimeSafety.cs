/*
 * Swaps a creature's animal AI for a newly added MonsterAI at runtime, and stops MonsterAI's
 * humanoid-only routines from running on converted non-humanoids. FaunaAiHandoff.TryReplace first
 * checks that the network view's RPC table holds only the animal's handlers for the shared RPCs.
 * It then moves the damage and death callbacks off the animal, adds MonsterAI and checks that the
 * new component registered every expected RPC. On any failure it rolls all of this back and marks
 * the creature as failed. The Converted set it fills is what the Harmony prefixes installed by
 * FaunaAiRuntimeSafety consult.
 */
using System;
using HarmonyLib;

namespace TameMate.Lineages
{
    internal static class FaunaAiHandoff
    {
        private static bool BelongsTo(object handler, BaseAI ai)
        {
            // ReferenceEquals tests only the managed reference, bypassing Unity's overloaded
            // equality for destroyed objects. A handler counts as owned only if its private
            // m_action delegate exists and every invocation in it targets ai.
            if (handler == null || object.ReferenceEquals(ai, null)) return false;
            var fieldInfo = AccessTools.Field(handler.GetType(), "m_action");
            var action = fieldInfo == null ? null : fieldInfo.GetValue(handler) as Delegate;
            if (action == null) return false;
            foreach (Delegate ownerCallback in action.GetInvocationList())
                if (!object.ReferenceEquals(ownerCallback.Target, ai)) return false;
            return true;
        }

        private static Delegate WithoutTarget(Delegate source, object target)
        {
            // Removes every invocation bound to target and keeps the rest; the result is null when
            // nothing is left.
            if (source == null) return null;
            Delegate result = source;
            foreach (Delegate callback in source.GetInvocationList())
                if (object.ReferenceEquals(callback.Target, target))
                    result = Delegate.Remove(result, callback);
            return result;
        }

        internal static bool TryReplace(Character character, AnimalAI animal, ZNetView view, out MonsterAI monster) {
            monster = null;
            // The instance id keys the Failed and InProgress sets. A creature that already failed
            // is not retried until Forget or Clear, and a nested call for the same creature
            // returns false at once.
            int key = character.GetInstanceID();
            if (Functions == null || CharacterAI == null || Failed.Contains(key) || !InProgress.Add(key)) return false;
            // The animal's enabled state is remembered so rollback restores it exactly, not just
            // to true.
            bool hadAnimal = animal != null && animal.enabled;
            System.Collections.IDictionary functions = Functions.GetValue(view) as System.Collections.IDictionary;
            var shared = new System.Collections.Generic.Dictionary<int, object>();
            Action<float, Character> animalDamaged = null;
            Action animalDied = null;
            bool replaced = false;
            try {
                // Failures raised before replaced is set have changed nothing, so the catch only
                // has to mark the creature as failed.
                if (functions == null) throw new NotSupportedException("ZNetView RPC dictionary unavailable");
                foreach (string rpc in SharedRpcs) {
                    int hash = rpc.GetStableHashCode();
                    if (!functions.Contains(hash)) continue;
                    // Any shared RPC already present must belong to the animal. With no animal,
                    // any present shared RPC aborts, because BelongsTo rejects a null owner.
                    if (!BelongsTo(functions[hash], animal)) throw new InvalidOperationException("RPC belongs to another component: " + rpc);
                    shared.Add(hash, functions[hash]);
                }
                // RPCs that only MonsterAI registers must be absent beforehand.
                foreach (string rpc in MonsterRpcs)
                    if (functions.Contains(rpc.GetStableHashCode()))
                        throw new InvalidOperationException("MonsterAI RPC already registered: " + rpc);
                if (animal != null) {
                    // Detach the exact invocations before disabling AnimalAI.
                    animalDamaged = character.m_onDamaged;
                    animalDied = character.m_onDeath;
                    // The original delegates are kept whole for rollback. The animal is disabled
                    // before its own callbacks are stripped from the character's events.
                    animal.enabled = false;
                    character.m_onDamaged = (Action<float, Character>)(Delegate)WithoutTarget(animalDamaged, animal);
                    character.m_onDeath = (Action)WithoutTarget(animalDied, animal);
                }
                replaced = true;
                // The shared entries are cleared so that the new MonsterAI can register its own
                // handlers under the same hashes.
                foreach (int hash in shared.Keys) functions.Remove(hash);
                monster = character.gameObject.AddComponent<MonsterAI>();
                // Every shared and MonsterAI RPC must now be owned solely by the new component; an
                // absent or foreign-owned entry leads to the rollback path.
                foreach (string rpc in SharedRpcs)
                    if (!BelongsTo(functions[rpc.GetStableHashCode()], monster))
                        throw new InvalidOperationException("Incomplete MonsterAI Awake: " + rpc);
                foreach (string rpc in MonsterRpcs)
                    if (!BelongsTo(functions[rpc.GetStableHashCode()], monster))
                        throw new InvalidOperationException("Incomplete MonsterAI Awake: " + rpc);
                // CancelInvoke stops pending Invoke calls on the animal before it is destroyed.
                if (animal != null) { animal.CancelInvoke(); UnityEngine.Object.Destroy(animal); }
                Converted.Add(character);
                UnityEngine.Debug.Log("[TameMate] Fauna AI handoff complete: " + character.name + "; character=" + character.GetType().Name + "; humanoid=" + (character is Humanoid));
                return true;
            } catch (Exception error) {
                if (replaced) {
                    // monster is still null if AddComponent threw, so the component is looked up
                    // on the object.
                    if (monster == null) monster = character.GetComponent<MonsterAI>();
                    // The new component is disabled, its callbacks are stripped, only the RPC
                    // entries it owns are removed, and then it is destroyed.
                    if (monster != null) { monster.enabled = false; monster.CancelInvoke(); character.m_onDamaged = (Action<float, Character>)(Delegate)WithoutTarget(character.m_onDamaged, monster); character.m_onDeath = (Action)WithoutTarget(character.m_onDeath, monster); foreach (string rpc in SharedRpcs) if (BelongsTo(functions[rpc.GetStableHashCode()], monster)) functions.Remove(rpc.GetStableHashCode()); foreach (string rpc in MonsterRpcs) if (BelongsTo(functions[rpc.GetStableHashCode()], monster)) functions.Remove(rpc.GetStableHashCode()); UnityEngine.Object.Destroy(monster); }
                    // A saved handler is restored only where no entry now exists.
                    foreach (var preserved in shared) if (!functions.Contains(preserved.Key)) functions.Add(preserved.Key, preserved.Value);
                    // The animal's own callbacks are appended after any current handlers. The
                    // character's private AI field is pointed back at the animal, and the animal's
                    // enabled state is restored.
                    if (animal != null) { if (animalDamaged != null) foreach (Delegate callback in animalDamaged.GetInvocationList()) if (object.ReferenceEquals(callback.Target, animal)) character.m_onDamaged += (Action<float, Character>)(Delegate)callback; if (animalDied != null) foreach (Delegate callback in animalDied.GetInvocationList()) if (object.ReferenceEquals(callback.Target, animal)) character.m_onDeath += (Action)(Delegate)callback; CharacterAI.SetValue(character, animal); animal.enabled = hadAnimal; }
                }
                monster = null;
                Failed.Add(key);
                UnityEngine.Debug.LogWarning("[TameMate] Fauna AI handoff deferred for " + character.name + ": " + error.Message + ". Creature data retained; reload after resolving the conflict.");
                return false;
            } finally { InProgress.Remove(key); }
        }
        internal static bool IsConvertedNonHumanoid(Character character) {
            // Returns true only for converted characters that are not Humanoid; converted
            // Humanoids run MonsterAI unpatched.
            return character != null && !(character is Humanoid) && Converted.Contains(character);
        }
        /// <summary>
        /// Allows the creature to be retried and drops it from the converted set.
        /// </summary>
        internal static void Forget(Character character) { Failed.Remove(character.GetInstanceID()); Converted.Remove(character); }
        internal static void Clear() { Failed.Clear(); InProgress.Clear(); Converted.Clear(); }
        /// <summary>
        /// These RPCs are owned by the animal before the swap and must be owned by MonsterAI after
        /// it.
        /// </summary>
        static readonly string[] SharedRpcs = { "Alert", "OnNearProjectileHit", "SetAggravated" };
        /// <summary>
        /// These RPCs must be absent before the swap and present after it.
        /// </summary>
        static readonly string[] MonsterRpcs = { "RPC_Wakeup", "RPC_Sleep" };
        /// <summary>
        /// Null if the private field is not found, in which case TryReplace always returns false.
        /// </summary>
        static readonly System.Reflection.FieldInfo Functions = AccessTools.Field(typeof(ZNetView), "m_functions");
        static readonly System.Reflection.FieldInfo CharacterAI = AccessTools.Field(typeof(Character), "m_baseAI");
        private static readonly System.Collections.Generic.HashSet<int> InProgress = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int> Failed = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<Character> Converted = new System.Collections.Generic.HashSet<Character>();
    }

    internal static class FaunaAiRuntimeSafety {
        /// <summary>
        /// If a method is missing, Patch throws, leaving the earlier patches applied and the later
        /// ones not.
        /// </summary>
        internal static void Install(Harmony harmony) {
            Patch(harmony, "SelectBestAttack", "SelectAttack", typeof(Humanoid), typeof(float));
            Patch(harmony, "UpdateTarget", "UpdateTarget", typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType());
            Patch(harmony, "UpdateConsumeItem", "Consume", typeof(Humanoid), typeof(float));
            Patch(harmony, "DoAttack", "Attack", typeof(Character), typeof(bool));
        }
        static void Patch(Harmony harmony, string name, string prefix, params Type[] parameters) {
            // The lookup matches exact parameter types, and the prefix is found by name on this
            // class.
            var method = AccessTools.Method(typeof(MonsterAI), name, parameters);
            if (method == null) throw new MissingMethodException(typeof(MonsterAI).FullName, name);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(FaunaAiRuntimeSafety), prefix));
        }
        /// <summary>
        /// Harmony injects __0 as the first argument and ___m_character as the instance's private
        /// field, and returning false skips the original. For a null humanoid on a converted
        /// non-humanoid, no attack item is selected.
        /// </summary>
        private static bool SelectAttack(Humanoid __0, Character ___m_character, ref ItemDrop.ItemData __result) {
            if (__0 != null || !FaunaAiHandoff.IsConvertedNonHumanoid(___m_character)) return true;
            __result = null;
            return false;
        }
        private static bool UpdateTarget(Humanoid __0, Character ___m_character, ref Character ___m_targetCreature, ref StaticTarget ___m_targetStatic, ref bool __2, ref bool __3) {
            // Clears both target fields and the third and fourth by-ref arguments, then skips the
            // original.
            if (__0 != null || !FaunaAiHandoff.IsConvertedNonHumanoid(___m_character)) return true;
            ___m_targetCreature = null; ___m_targetStatic = null; __2 = false; __3 = false;
            return false;
        }
        private static bool Consume(Humanoid __0, Character ___m_character, ref bool __result) {
            // Reports that nothing was consumed.
            if (__0 != null || !FaunaAiHandoff.IsConvertedNonHumanoid(___m_character)) return true;
            __result = false;
            return false;
        }
        private static bool Attack(Character ___m_character, ref bool __result) {
            // Ignores the arguments, so every attack attempt by a converted non-humanoid returns
            // false without running the original.
            if (!FaunaAiHandoff.IsConvertedNonHumanoid(___m_character)) return true;
            __result = false;
            return false;
        }
    }
}
