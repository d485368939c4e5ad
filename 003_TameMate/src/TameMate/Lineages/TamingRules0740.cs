/*
 * Changes how creatures are tamed by binding to a separately loaded core assembly through
 * reflection, compiled expression trees and Harmony patches. Install must run first, because every
 * delegate field is null until it binds them. Combat taming goes through the Trials map:
 * AfterDamage opens or refreshes a trial on a qualifying hit, Ready judges it, the completion
 * prefixes consult Ready, and Destroyed and Clear drop entries. Wild AnimalAI creatures instead
 * progress by chest feeding in AnimalAITamingUpdate, and once tamed they are given a MonsterAI
 * companion brain. Hover caches its text in static fields that Clear resets, and Uninstall puts
 * back the original scale delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    public static class TamingRules0740
    {
        /// <summary>
        /// One combat attempt. First and Last are Time.time values of the opening and latest
        /// qualifying hit. Active is cleared by BeforeComplete, so a finished trial cannot complete
        /// a second time.
        /// </summary>
        private sealed class Trial { public Character Target; public Player Actor; public float First, Last; public bool Active; }
        /// <summary>
        /// Keyed by Character.GetInstanceID(). A stored entry is reused only if its Target is the
        /// same object, so a stale entry under a reused key is replaced rather than trusted.
        /// AfterDamage empties the whole map once it reaches 512 entries.
        /// </summary>
        private static readonly Dictionary<int, Trial> Trials = new Dictionary<int, Trial>();
        /// <summary>
        /// The delegate fields below are set only in Install. Calling any of them earlier throws a
        /// NullReferenceException.
        /// </summary>
        private static Func<Character, int> Tier;
        private static Func<Character, bool> Undead, Blocked;
        private static Func<bool> Enabled, Mmo;
        private static Func<int> Difficulty, PlayerLevel;
        /// <summary>
        /// Bound to the core CanTame(Player, Character, out string). The out string carries the
        /// refusal reason that Hover shows.
        /// </summary>
        private static RequirementCheck CanTame;
        private static Action<Character, Player> Complete;
        private static Action<Character> Track;
        private static Func<Player, ItemDrop> Unarmed;
        private static Func<Player, ItemDrop.ItemData> RightItem;
        /// <summary>
        /// Calls the core GetRequirements. Its six trailing arguments are fields of the
        /// RequirementValues0740 passed in, so the values it returns through them land in that
        /// object, which Hover then reads.
        /// </summary>
        private static Action<Character, RequirementValues0740> ReadRequirements;
        private static MethodInfo CoreRequirements;
        /// <summary>
        /// The static Func&lt;float&gt; field on RevisionRuntime that supplies its requirement
        /// scale. SyncAttemptScale overwrites it and Uninstall restores it.
        /// </summary>
        private static FieldInfo AttemptScale;
        /// <summary>
        /// The core TamingRequirementScale getter, captured as a delegate so that Uninstall can
        /// store it back into AttemptScale.
        /// </summary>
        private static Func<float> NativeScale;
        /// <summary>
        /// Drop-prefab names that IsHerbivoreFood accepts. The match ignores case.
        /// </summary>
        private static readonly HashSet<string> HerbivoreFoods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Raspberry","Blueberries","Mushroom","MushroomYellow","MushroomBlue","Carrot","Turnip","Onion","Dandelion","Cloudberry","Barley"
        };
        /// <summary>
        /// Throws MissingMethodException instead of returning null, so a member that has been
        /// removed or renamed stops Install at that point rather than leaving a null delegate or
        /// patch target.
        /// </summary>
        private static MethodInfo Method(Type type,string name,params Type[] p)
        {
            MethodInfo m=AccessTools.Method(type,name,p); if(m==null) throw new MissingMethodException(type.FullName,name); return m;
        }
        /// <summary>
        /// Wraps a public static method of this class, looked up by name, as a Harmony patch
        /// method. A misspelt name only fails when the patch is applied.
        /// </summary>
        private static HarmonyMethod Hook(string name){return new HarmonyMethod(typeof(TamingRules0740),name);}
        /// <summary>
        /// Runs the ChestFoodQuery and FaunaAiRuntimeSafety setup first, then resolves the core
        /// types and builds every delegate, then applies the patches. Required targets throw when
        /// missing. Optional ones (TamingUpdate, AnimalAI.UpdateAI, the chest-feeding patch,
        /// VirtualMount, SetTamed, the special-tier methods) are patched only if found. The final
        /// SyncAttemptScale makes the attempt scale use CurrentScale straight away, even if
        /// Configure never runs again.
        /// </summary>
        public static void Install(Harmony h,Assembly core)
        {
            ChestFoodQuery.Initialize();
            FaunaAiRuntimeSafety.Install(h);
            // GetType with throwOnError set to true throws TypeLoadException when a core type is
            // absent, so these six types are hard requirements.
            Type coreType=core.GetType("TameMate.TamingRequirements",true),engine=core.GetType("TameMate.UniversalTamingEngine",true),
                srules=core.GetType("TameMate.SupremeTierEngine",true),difficulty=core.GetType("TameMate.DifficultyManager",true),
                config=core.GetType("TameMate.TameMateConfig",true),mmo=core.GetType("TameMate.EpicMMOBridge",true);
            ParameterExpression c=Expression.Parameter(typeof(Character),"c");
            // The compiled lambda wraps the GetTier result in Expression.Convert. This lets
            // GetTier return an enum or any other type that converts to int.
            Tier=Expression.Lambda<Func<Character,int>>(Expression.Convert(Expression.Call(Method(srules,"GetTier",typeof(Character)),c),typeof(int)),c).Compile();
            Undead=(Func<Character,bool>)Delegate.CreateDelegate(typeof(Func<Character,bool>),Method(core.GetType("TameMate.UndeadSystem",true),"IsUndead",typeof(Character)));
            Blocked=(Func<Character,bool>)Delegate.CreateDelegate(typeof(Func<Character,bool>),Method(core.GetType("TameMate.BiomeLordsPolicy",true),"IsBlocked",typeof(Character)));
            CanTame=(RequirementCheck)Delegate.CreateDelegate(typeof(RequirementCheck),Method(coreType,"CanTame",typeof(Player),typeof(Character),typeof(string).MakeByRefType()));
            MemberExpression difficultyExpression=Expression.Property(null,AccessTools.Property(difficulty,"Current"));
            // Reads the static DifficultyManager.Current property on every call and converts it to
            // int. Difficulty changes are therefore seen without rebinding.
            Difficulty=Expression.Lambda<Func<int>>(Expression.Convert(difficultyExpression,typeof(int))).Compile();
            NativeScale=(Func<float>)Delegate.CreateDelegate(typeof(Func<float>),AccessTools.PropertyGetter(difficulty,"TamingRequirementScale"));
            AttemptScale=AccessTools.Field(typeof(RevisionRuntime),"requirementScale");
            // SyncAttemptScale and Uninstall store Func<float> values into this field. A missing
            // field or a field of a different type is rejected here, before anything writes to it.
            if(AttemptScale==null||AttemptScale.FieldType!=typeof(Func<float>))
                throw new NotSupportedException("Attempt scale binding changed");
            PlayerLevel=(Func<int>)Delegate.CreateDelegate(typeof(Func<int>),AccessTools.PropertyGetter(mmo,"PlayerLevel"));
            Mmo=(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),AccessTools.PropertyGetter(mmo,"IsInstalled"));
            MemberExpression enabledExpression=Expression.Field(null,AccessTools.Field(config,"UniversalTamingEnabled"));
            // Reads UniversalTamingEnabled.Value on each call, so toggling the config takes effect
            // immediately. Every patch that checks Enabled() falls back to its guarded behaviour
            // while it is false.
            Enabled=Expression.Lambda<Func<bool>>(Expression.Property(enabledExpression,"Value")).Compile();
            ParameterExpression p=Expression.Parameter(typeof(Player),"p");
            // Compiled readers for the Humanoid fields m_rightItem and m_unarmedWeapon. They give
            // fast access without a reflection call on every hit or hover.
            RightItem=Expression.Lambda<Func<Player,ItemDrop.ItemData>>(Expression.Field(p,AccessTools.Field(typeof(Humanoid),"m_rightItem")),p).Compile();
            Unarmed=Expression.Lambda<Func<Player,ItemDrop>>(Expression.Field(p,AccessTools.Field(typeof(Humanoid),"m_unarmedWeapon")),p).Compile();
            Complete=(Action<Character,Player>)Delegate.CreateDelegate(typeof(Action<Character,Player>),Method(engine,"CompleteCombatTaming",typeof(Character),typeof(Player)));
            Track=(Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>),Method(engine,"NotifyOrEnsureCombatTracker",typeof(Character)));
            CoreRequirements=AccessTools.Method(coreType,"GetRequirements");
            // The compiled call below passes exactly 11 arguments: five built from the character
            // and six stat fields. A GetRequirements with any other arity would not match, so
            // Install refuses it here.
            if(CoreRequirements==null||CoreRequirements.GetParameters().Length!=11) throw new NotSupportedException("Requirement signature changed");
            var values=Expression.Parameter(typeof(RequirementValues0740),"values");
            var name=Expression.Call(Method(typeof(Utils),"GetPrefabName",typeof(GameObject)),Expression.Property(c,"gameObject"));
            // Arguments in order: the character, its prefab name, the same name in lower case, its
            // tier, and its boss flag. Unlike Tier, the tier here is passed in the type GetTier
            // returns.
            var args=new List<Expression>{c,name,Expression.Call(name,Method(typeof(string),"ToLowerInvariant")),Expression.Call(Method(srules,"GetTier",typeof(Character)),c),Expression.Call(c,Method(typeof(Character),"IsBoss"))};
            // These six field names must exist on RequirementValues0740. Their order fixes which
            // GetRequirements parameter each field fills, which is the same order the Requirements
            // postfix receives as __5 to __10.
            foreach(string field in new[]{"Level","Strength","Agility","Intellect","Body","Vigour"})args.Add(Expression.Field(values,field));
            ReadRequirements=Expression.Lambda<Action<Character,RequirementValues0740>>(Expression.Call(CoreRequirements,args),c,values).Compile();
            MethodInfo peaceful=Method(coreType,"IsPeacefulTameOnly",typeof(Character)),native=Method(coreType,"CanTame",typeof(Player),typeof(Character),typeof(string).MakeByRefType()),allowHits=Method(engine,"TrySubdueOrTrackDamage",typeof(Character),typeof(Player),typeof(HitData)),done=Method(core.GetType("TameMate.CombatTamingTracker",true),"CompleteTaming",typeof(Player)),damage=Method(typeof(Character),"ApplyDamage",typeof(HitData),typeof(bool),typeof(bool),typeof(HitData.DamageModifier));
            // Peaceful replaces IsPeacefulTameOnly completely, because the prefix returns false.
            h.Patch(peaceful,prefix:Hook("Peaceful"));
            h.Patch(CoreRequirements,postfix:Hook("Requirements"));
            h.Patch(AccessTools.PropertyGetter(difficulty,"TamingRequirementScale"),postfix:Hook("Scale"));
            // CreatureRequirement throws if CanTame no longer has the expected shape, which aborts
            // Install at this point.
            h.Patch(native,transpiler:Hook("CreatureRequirement"));
            // NoPrediction forces TrySubdueOrTrackDamage to return false without running.
            // Damage-driven completion then goes only through AfterDamage and Ready.
            h.Patch(allowHits,prefix:Hook("NoPrediction"));
            // The prefix captures health before the hit in __state, which Harmony hands to the
            // postfix. AfterDamage uses it to tell whether the hit actually cost health.
            h.Patch(damage,prefix:Hook("BeforeDamage"),postfix:Hook("AfterDamage"));
            // Both completion paths, the engine call and the tracker's CompleteTaming, are gated
            // by Ready, so neither can tame outside a valid trial.
            h.Patch(Method(engine,"CompleteCombatTaming",typeof(Character),typeof(Player)),prefix:Hook("BeforeComplete"));
            h.Patch(done,prefix:Hook("BeforeTrackerComplete"));
            // The same transpiler runs on two methods, and each must contain the GetMaxHealth and
            // 60 pattern, or Install throws.
            h.Patch(Method(core.GetType("TameMate.CombatTamingTracker",true),"Update"),transpiler:Hook("NoLowHealthSpecies"));
            h.Patch(Method(core.GetType("TameMate.TameHoverPatch",true),"Postfix",typeof(Tameable),typeof(string).MakeByRefType()),transpiler:Hook("NoLowHealthSpecies"));
            h.Patch(Method(typeof(Character),"OnDestroy"),prefix:Hook("Destroyed"));
            // Destroying ZNetScene triggers Clear, dropping every trial and the hover cache along
            // with the scene.
            h.Patch(Method(typeof(ZNetScene),"OnDestroy"),prefix:Hook("Clear"));
            h.Patch(Method(typeof(Tameable),"GetHoverText"),postfix:Hook("Hover"));
            // Food decides whether the native feeding countdown runs for a given creature.
            h.Patch(Method(typeof(Tameable),"DecreaseRemainingTime",typeof(float)),prefix:Hook("Food"));
            var tamingUpdate = AccessTools.Method(typeof(Tameable),"TamingUpdate");
            if (tamingUpdate != null) h.Patch(tamingUpdate, prefix: Hook("AnimalAITamingUpdate"));

            var animalAIUpdate = AccessTools.Method(typeof(AnimalAI),"UpdateAI",new Type[]{typeof(float)});
            if (animalAIUpdate != null) h.Patch(animalAIUpdate, prefix: Hook("AnimalAIUpdatePrefix"));

            // Passing false to GetType returns null instead of throwing, so this patch applies
            // only when the core defines the type.
            Type chestPatch = core.GetType("TameMate.AnimalAIChestFeedingPatch",false);
            if (chestPatch != null)
                h.Patch(Method(chestPatch,"Postfix",typeof(AnimalAI),typeof(float)), prefix: Hook("AnimalChestFeedingPrefix"));

            var setTamedMethod = AccessTools.Method(typeof(Character),"SetTamed",new Type[]{typeof(bool)});
            if (setTamedMethod != null) h.Patch(setTamedMethod, postfix: Hook("CharacterTamedPostfix"));

            Type virtualMountType = core.GetType("TameMate.VirtualMount",false);
            if (virtualMountType != null){
                var m = AccessTools.Method(virtualMountType,"Mount",new Type[]{typeof(Character)});
                if (m != null) h.Patch(m, prefix: Hook("BeforeVirtualMount"));
                var m2 = AccessTools.Method(virtualMountType,"TryAttach",new Type[]{typeof(Tameable)});
                if (m2 != null) h.Patch(m2, prefix: Hook("BeforeVirtualTryAttach"));
            }

            h.Patch(Method(typeof(GlobalBalance),"AppendGuide",typeof(string)),postfix:Hook("Guide"));
            Type special=typeof(SpecialTiers);
            if(special!=null)
            {
                MethodInfo effective=AccessTools.Method(special,"EffectiveRequirement",new Type[]{typeof(int),typeof(Character),typeof(int)});
                if(effective!=null)h.Patch(effective,prefix:Hook("EffectiveRequirementPrefix"));
                Type policy=typeof(SpecialTierPolicy);
                if(policy!=null)
                {
                    MethodInfo selected=AccessTools.Method(policy,"Requirement",new Type[]{typeof(int),typeof(int),typeof(bool),typeof(bool)});
                    if(selected!=null)h.Patch(selected,prefix:Hook("SpecialTierRequirementPrefix"));
                }
            }
            // Each RevisionRuntime.Configure(Type) call is followed by a fresh write of
            // CurrentScale into the attempt-scale field. The direct call right after does the same
            // for the current state.
            h.Patch(Method(typeof(RevisionRuntime),"Configure",typeof(Type)),postfix:Hook("SyncAttemptScale"));
            SyncAttemptScale();
        }
        /// <summary>
        /// Matches the prefab names Boar and Boar_piggy, ignoring case. A null or destroyed
        /// Character gives false through Unity's bool conversion.
        /// </summary>
        private static bool IsBoar(Character c){if(!c)return false;string p=Utils.GetPrefabName(c.gameObject);return string.Equals(p,"Boar",StringComparison.OrdinalIgnoreCase)||string.Equals(p,"Boar_piggy",StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Replaces the core result. A null or destroyed character is never peaceful. Otherwise the
        /// answer comes from TamingPolicy0740.Peaceful, using prefab name, tier and undead state.
        /// </summary>
        public static bool Peaceful(Character __0,ref bool __result){__result=__0&&TamingPolicy0740.Peaceful(Utils.GetPrefabName(__0.gameObject),Tier(__0),Undead(__0));return false;}
        /// <summary>
        /// Prefix on Tameable.DecreaseRemainingTime. Returning true lets the native countdown
        /// proceed. With the feature enabled, it proceeds only for a Tameable with no Character, a
        /// creature that is already tamed, a peaceful target, or a boar. Any other wild creature
        /// gets no progress from food.
        /// </summary>
        public static bool Food(Tameable __instance){
            if(!Enabled()) return true;
            Character c=__instance ? __instance.GetComponent<Character>() : null;
            return !c||c.IsTamed()||PeacefulTarget(c)||IsBoar(c);
        }
        /// <summary>
        /// Discards the native scale and substitutes the policy scale for the current difficulty.
        /// CurrentScale computes the same value for callers outside the patched getter.
        /// </summary>
        public static void Scale(ref float __result){__result=TamingPolicy0740.Scale(Difficulty());}
        public static float CurrentScale(){return TamingPolicy0740.Scale(Difficulty());}
        public static void SyncAttemptScale(){AttemptScale.SetValue(null,new Func<float>(CurrentScale));}
        /// <summary>
        /// Restores the captured native getter only when both references were bound. It also clears
        /// the custom hook and the trial and hover state.
        /// </summary>
        public static void Uninstall(){if(AttemptScale!=null&&NativeScale!=null)AttemptScale.SetValue(null,NativeScale);CustomRequirementsHook=null;Clear();}
        /// <summary>
        /// Clamps raw into the range 1 to maximum-1, with a lower limit of 1 on the ceiling, and
        /// skips the original. Example: raw 120 with maximum 100 gives 99. Raw 0 gives 1. Maximum 1
        /// gives a ceiling of 1, so the result is 1.
        /// </summary>
        public static bool EffectiveRequirementPrefix(int raw,Character c,int maximum,ref int __result)
        {
            int ceiling=Math.Max(1,maximum-1);
            __result=Math.Max(1,Math.Min(raw,ceiling));
            return false;
        }
        /// <summary>
        /// The same clamp as EffectiveRequirementPrefix. The cat and undead flags have no effect on
        /// the result, and the original is skipped.
        /// </summary>
        public static bool SpecialTierRequirementPrefix(int raw,int maximum,bool cat,bool undead,ref int __result)
        {
            int ceiling=Math.Max(1,maximum-1);
            __result=Math.Max(1,Math.Min(raw,ceiling));
            return false;
        }
        /// <summary>
        /// Postfix on GetRequirements. __5 to __10 are the level and the five stat requirements, in
        /// RequirementValues0740 field order (Level, Strength, Agility, Intellect, Body, Vigour).
        /// The custom hook runs first. If it returns true, the stat floors are skipped, but the
        /// level changes still apply. Values are only raised, never lowered, except through the
        /// hook.
        /// </summary>
        public static void Requirements(Character __0,ref int __5,ref int __6,ref int __7,ref int __8,ref int __9,ref int __10){
            if(!__0) return;bool done=false;
            if(CustomRequirementsHook!=null)done=CustomRequirementsHook(__0,ref __5,ref __6,ref __7,ref __8,ref __9,ref __10);
            bool boss=__0.IsBoss();int tier=Tier(__0);
            // For tier 9, the tier is replaced by the effective base tier stored on the ZDO when
            // that value is between 1 and 10 and is not 9. With no valid ZDO, native is 1, so the
            // creature is treated as tier 1.
            if(tier==9){var v=__0.GetComponent<ZNetView>();var z=v!=null&&v.IsValid()?v.GetZDO():null;int native=z==null?1:CataclysmicStateReader.GetEffectiveBaseTier(z);if(native>=1&&native<=10&&native!=9)tier=native;}
            int level=TamingPolicy0740.Level(tier);
            bool undead=Undead(__0);
            // Non-bosses get a level of at least the policy level, plus 8 when undead. Example:
            // policy level 20 for an undead creature raises a level of 15 to 28. Undead bosses
            // instead get 8 added to their existing level.
            if(!boss&&level>0)__5=Math.Max(__5,level+(undead?8:0));
            else if(boss&&undead)__5+=8;
            if(!done&&!boss){
                // Only tiers 10, 8, 7, 5 and 2 carry a general minimum, and it raises __6. Tiers
                // 3, 4 and 6 set Strength, Agility and Vigour floors instead. Tiers 1 and 9 get no
                // floor from this block.
                int minimum=tier==10?55:tier==8?48:tier==7?40:tier==5?30:tier==2?12:0;
                int str=tier==3?20:0,agi=tier==4?25:0,vig=tier==6?35:0;
                float multiplier=undead?1.15f:1f;
                // Undead floors are scaled by 1.15 and rounded up. Example: tier 10 gives 55 ×
                // 1.15 = 63.25, which becomes 64. Tier 6 vigour gives 35 × 1.15 = 40.25, which
                // becomes 41.
                __6=Math.Max(__6,(int)Math.Ceiling(minimum*multiplier));
                __7=Math.Max(__7,(int)Math.Ceiling(agi*multiplier));
                __10=Math.Max(__10,(int)Math.Ceiling(vig*multiplier));
                // Strength reuses __6, so for tier 3 it is the same slot the general minimum
                // raised. The larger of the two wins.
                __6=Math.Max(__6,(int)Math.Ceiling(str*multiplier));
            }
            else if(!done&&boss&&undead){
                float multiplier=1.15f;
                // Undead bosses have all five stat requirements scaled by 1.15 and rounded up.
                // Example: 40 becomes 46, and 0 stays 0. This is the only branch that changes __8
                // and __9.
                __6=(int)Math.Ceiling(__6*multiplier);__7=(int)Math.Ceiling(__7*multiplier);__8=(int)Math.Ceiling(__8*multiplier);__9=(int)Math.Ceiling(__9*multiplier);__10=(int)Math.Ceiling(__10*multiplier);
            }
        }
        /// <summary>
        /// Transpiler on the core CanTame. Every call to the DifficultyManager scale getter is
        /// redirected to CurrentScale. The value loaded just before the call to
        /// RevisionRuntime.SpecialRequirement must be argument 1, the creature. It expects
        /// exactly one of each; any other count throws, so a changed body stops Install instead of
        /// running half-patched.
        /// </summary>
        public static IEnumerable<CodeInstruction> CreatureRequirement(IEnumerable<CodeInstruction> source)
        {
            var code=new List<CodeInstruction>(source);int native=0,scale=0;
            // Matches by name and declaring type's full name, because the core type is only known
            // at run time. The opcode is forced to Call because CurrentScale is a static method.
            foreach(var i in code)if(i.operand is MethodInfo m){if(m.Name=="get_TamingRequirementScale"&&m.DeclaringType.FullName=="TameMate.DifficultyManager"){i.opcode=OpCodes.Call;i.operand=Method(typeof(TamingRules0740),"CurrentScale");scale++;}}
            // Only an ldarg.1 directly in front of the call is accepted. Anything else there
            // throws rather than guessing which value feeds SpecialRequirement.
            for(int i=1;i<code.Count;i++)if(code[i].operand is MethodInfo m&&m.DeclaringType==typeof(RevisionRuntime)&&m.Name=="SpecialRequirement"){if(code[i-1].opcode!=OpCodes.Ldarg_1)throw new NotSupportedException("Creature requirement argument changed");native++;}
            if(native!=1||scale!=1)throw new NotSupportedException("Expected one special requirement and one scale call");
            return code;
        }
        /// <summary>
        /// Finds each float constant 60 that immediately follows a call to GetMaxHealth and changes
        /// it to 0. Whatever comparison used max health against 60 now compares against 0. If no
        /// such pair is found, it throws, so a changed body cannot go unpatched silently.
        /// </summary>
        public static IEnumerable<CodeInstruction> NoLowHealthSpecies(IEnumerable<CodeInstruction> source)
        {
            var code = new List<CodeInstruction>(source); int count = 0;
            for(int i=1;i<code.Count;i++)if(code[i].opcode==OpCodes.Ldc_R4&&object.Equals(code[i].operand,60f)
                && code[i-1].operand is MethodInfo method && method.Name=="GetMaxHealth"){ code[i].operand=0f; count++; }
            if(count==0) throw new NotSupportedException("Health-based species shortcut shape changed");
            return code;
        }
        /// <summary>
        /// Skips the original and reports false to its caller.
        /// </summary>
        public static bool NoPrediction(ref bool __result){__result=false;return false;}
        /// <summary>
        /// __state records pre-hit health only for wild, non-player creatures. Otherwise it is 0,
        /// which makes AfterDamage return early, since any living health is at least 0.
        /// </summary>
        public static void BeforeDamage(Character __instance,HitData __0,out float __state){
            __state=__instance&&!__instance.IsPlayer()&&!__instance.IsTamed()?__instance.GetHealth():0f;
            // A bare-handed hit on a peaceful target that would be lethal is rewritten as pure
            // blunt damage of health minus 1, with a minimum of 0.5. Every other listed damage
            // type is zeroed. Example: health 10 and a 30-point hit become 9 blunt.
            if(__instance&&!__instance.IsPlayer()&&!__instance.IsTamed()&&__0!=null&&PeacefulTarget(__instance)&&__0.GetAttacker() is Player actor&&BareHands(actor,__0)){
                float health=__instance.GetHealth();
                if(__0.GetTotalDamage()>=health){
                    __0.m_damage.m_blunt=Mathf.Max(.5f,health-1f);
                    __0.m_damage.m_slash=0;__0.m_damage.m_pierce=0;__0.m_damage.m_chop=0;__0.m_damage.m_pickaxe=0;__0.m_damage.m_fire=0;
                    __0.m_damage.m_frost=0;__0.m_damage.m_lightning=0;__0.m_damage.m_poison=0;__0.m_damage.m_spirit=0;
                }
            }
        }
        /// <summary>
        /// The hit must use the Unarmed skill, the right hand must be empty, and the current weapon
        /// must be the very item data of the unarmed weapon. Holding any item or using another
        /// skill fails.
        /// </summary>
        public static bool BareHands(Player actor,HitData hit)
        {
            if(!actor||hit==null||hit.m_skill!=Skills.SkillType.Unarmed||RightItem(actor)!=null)return false;
            ItemDrop unarmed=Unarmed(actor);
            return unarmed&&object.ReferenceEquals(actor.GetCurrentWeapon(),unarmed.m_itemData);
        }
        /// <summary>
        /// A creature in an active wild cataclysm is never treated as a peaceful target. Otherwise
        /// the policy decides, from prefab name, tier and undead state.
        /// </summary>
        private static bool PeacefulTarget(Character c) => c!=null&&CataclysmicStateReader.IsActiveWildCataclysm(c)?false:TamingPolicy0740.Peaceful(Utils.GetPrefabName(c.gameObject),Tier(c),Undead(c));
        /// <summary>
        /// Counts a hit only when the creature survived with less health than before it, and the
        /// feature is enabled. Only the owner of the ZNetView proceeds, and only for a living
        /// player attacker, an unblocked creature that is not cooling down, a hit with a skill
        /// other than None, a passing CanTame, and either a peaceful target hit bare-handed or a
        /// trophy held for other creatures.
        /// </summary>
        public static void AfterDamage(Character __instance,HitData __0,float __state){
            Character c=__instance;if(!c||c.IsPlayer()||c.IsTamed()||c.IsDead()||c.GetHealth()<=0||c.GetHealth()>=__state||__0==null||!Enabled()) return;
            CataclysmicHudFormatter.CheckCharacterLevelChange(c);
            var actor=__0.GetAttacker() as Player;var z=c.GetComponent<ZNetView>();if(!actor||actor.IsDead()||!z||!z.IsValid()||!z.IsOwner()||Blocked(c)||RevisionRuntime.CoolingDown(c))return;
            if(PeacefulTarget(c)&&!BareHands(actor,__0))return;
            if(__0.m_skill==Skills.SkillType.None)return;
            string denied;if(!CanTame(actor,c,out denied))return;
            string used;if(!PeacefulTarget(c)&&!RevisionRuntime.HasTrophy(actor,c,out used))return;
            int id=c.GetInstanceID();Trial t;float now=Time.time;
            // A new trial starts when none exists, the target object or attacker differs, the old
            // trial is finished, or more than 15 s passed since its last hit. Example: hits at 10
            // s and 26 s are 16 s apart, so the second hit opens a fresh trial with First set to
            // 26.
            if(!Trials.TryGetValue(id,out t)||!ReferenceEquals(t.Target,c)||t.Actor!=actor||!t.Active||now-t.Last>15f){
                if(Trials.Count>=512)Trials.Clear();
                t=new Trial{Target=c,Actor=actor,First=now,Active=true};Trials[id]=t;
            }
            // Every counted hit refreshes Last and keeps the core tracker alive. Completion is
            // attempted right away, and it succeeds once Ready agrees.
            t.Last=now;Track(c);if(Ready(c,actor))Complete(c,actor);
        }
        /// <summary>
        /// Shared gate for AfterDamage, BeforeComplete and BeforeTrackerComplete. Besides the
        /// live-state and ownership checks, it needs an active trial for this exact target and
        /// actor, with the two no more than 22 m apart. Bosses include any creature of tier 10 or
        /// higher.
        /// </summary>
        private static bool Ready(Character c,Player actor){
            if(!c||!actor||actor.IsDead()||!Enabled()||c.IsDead()||c.IsTamed()||c.GetHealth()<=0||Blocked(c)||RevisionRuntime.CoolingDown(c))return false;
            var z=c.GetComponent<ZNetView>();if(!z||!z.IsValid()||!z.IsOwner())return false;
            Trial t;if(!Trials.TryGetValue(c.GetInstanceID(),out t)||!t.Active||!ReferenceEquals(t.Target,c)||t.Actor!=actor||Vector3.Distance(c.transform.position,actor.transform.position)>22f)return false;
            bool boss=c.IsBoss()||Tier(c)>=10;int difficulty=Difficulty();string denied;
            if(!CanTame(actor,c,out denied))return false;
            if(PeacefulTarget(c)){
                ItemDrop unarmed=Unarmed(actor);
                // Rechecks the bare-hand setup from the current equipment, since no HitData is
                // available here. Peaceful targets that fail this check are never ready.
                if(RightItem(actor)==null && unarmed && ReferenceEquals(actor.GetCurrentWeapon(),unarmed.m_itemData)){
                    // Very small peaceful targets are ready after one bare-hand hit;
                    // other peaceful targets still need a full combat trial.
                    if(c.GetMaxHealthBase()<=25f) return true;
                    // A trial is ready only when the policy considers it mature from its first and
                    // last hit times, and health percentage is at or below the difficulty
                    // threshold. Both depend on boss status.
                    if(!TamingPolicy0740.Mature(Time.time,t.First,t.Last,difficulty,boss)
                        ||c.GetHealthPercentage()>TamingPolicy0740.Threshold(difficulty,boss))return false;
                    return true;
                }
                return false;
            }
            if(!TamingPolicy0740.Mature(Time.time,t.First,t.Last,difficulty,boss)
                ||c.GetHealthPercentage()>TamingPolicy0740.Threshold(difficulty,boss))return false;
            // Non-peaceful targets pass the same maturity and health checks, and also need the
            // trophy.
            string used;return RevisionRuntime.HasTrophy(actor,c,out used);
        }

        /// <summary>
        /// Prefix that decides whether the core chest-feeding postfix runs. It is skipped for
        /// untamed creatures that have both a Character and a Tameable, which
        /// TryFeedAnimalFromChest feeds during AnimalAITamingUpdate instead.
        /// </summary>
        public static bool AnimalChestFeedingPrefix(AnimalAI __0){
            if(__0==null) return true;
            var c=__0.GetComponent<Character>();
            return c==null||c.IsTamed()||__0.GetComponent<Tameable>()==null;
        }

        /// <summary>
        /// Accepts an item by drop-prefab name, ignoring case, or by its exact shared-name token.
        /// Either match is enough.
        /// </summary>
        internal static bool IsHerbivoreFood(ItemDrop.ItemData item){
            if(item==null) return false;
            if(item.m_dropPrefab!=null && HerbivoreFoods.Contains(item.m_dropPrefab.name)) return true;
            if(item.m_shared!=null && !string.IsNullOrEmpty(item.m_shared.m_name)){
                string itemName=item.m_shared.m_name;
                if(itemName=="$item_raspberries"||itemName=="$item_blueberries"||itemName=="$item_mushroom"||itemName=="$item_mushroomyellow"
                    ||itemName=="$item_carrot"||itemName=="$item_turnip"||itemName=="$item_onion"||itemName=="$item_dandelion"
                    ||itemName=="$item_cloudberry"||itemName=="$item_barley") return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the current network time ticks as the last feeding time on the ZDO. It does not
        /// check ownership; callers check it.
        /// </summary>
        private static void ResetHungerTimer(Tameable tameable){
            if(tameable==null) return;
            var z=tameable.GetComponent<ZNetView>();
            if(z!=null && z.IsValid() && ZNet.instance!=null)
                z.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }

        /// <summary>
        /// Tameness is the elapsed share of taming time. Example: a taming time of 1800 with 450
        /// left gives (1 − 0.25) × 100 = 75. A missing time-left key counts as the full time,
        /// giving 0. A non-positive taming time gives 100. If the field cannot be found, 1800 is
        /// assumed.
        /// </summary>
        private static int CalculateTameness(Tameable tameable){
            if(tameable==null) return 0;
            var z=tameable.GetComponent<ZNetView>();
            if(z==null || !z.IsValid()) return 0;
            var fi=AccessTools.Field(typeof(Tameable),"m_tamingTime");
            float tamingTime=fi!=null ? (float)fi.GetValue(tameable) : 1800f;
            if(tamingTime<=0f) return 100;
            float timeLeft=z.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft,tamingTime);
            return Mathf.Clamp((int)((1f-Mathf.Clamp01(timeLeft/tamingTime))*100f),0,100);
        }

        /// <summary>
        /// Only the creature's owner feeds. A result of 0 from ChestFoodQuery.Find means no usable
        /// food. The container is claimed when someone else owns it, and the attempt is dropped if
        /// the claim does not take. The hunger timer resets and the soothe effect plays only after
        /// one item is actually removed.
        /// </summary>
        private static bool TryFeedAnimalFromChest(Tameable tameable){
            if(tameable==null) return false;
            var z=tameable.GetComponent<ZNetView>();
            if(z==null || !z.IsValid() || !z.IsOwner()) return false;

            Container container;ItemDrop.ItemData item;string diagnostics;
            if(ChestFoodQuery.Find(tameable.GetComponent<Character>(),true,out container,out item,out diagnostics)==0) return false;
            var cz=container.GetComponent<ZNetView>();
            if(cz!=null && cz.IsValid() && !cz.IsOwner()){ cz.ClaimOwnership(); if(!cz.IsOwner()) return false; }

            var inv=container.GetInventory();
            if(inv==null || !inv.RemoveOneItem(item)) return false;
            ResetHungerTimer(tameable);

            var fed=AccessTools.Field(typeof(Tameable),"m_sootheEffect");
            var soothe=fed!=null ? (EffectList)fed.GetValue(tameable) : null;
            if(soothe!=null) soothe.Create(tameable.transform.position,tameable.transform.rotation,tameable.transform);
            return true;
        }

        /// <summary>
        /// Prefix on Tameable.TamingUpdate. The native update runs only for a null instance, a
        /// creature not owned here, a tamed creature, a MonsterAI creature, or one with no BaseAI.
        /// For the remaining AnimalAI wildlife, this method replaces the native update entirely.
        /// </summary>
        public static bool AnimalAITamingUpdate(Tameable __instance){
            if(__instance==null) return true;

            var z=__instance.GetComponent<ZNetView>();
            if(z==null || !z.IsValid() || !z.IsOwner())
                return true;

            if(__instance.IsTamed())
                return true;

            // MonsterAI already performs its own native taming; only AnimalAI-driven wildlife
            // needs chest-fueled progress here.
            if(__instance.GetComponent<MonsterAI>()!=null)
                return true;

            var ai=__instance.GetComponent<BaseAI>();
            if(ai==null)
                return true; // Let vanilla continue

            // A hungry animal makes no progress while alerted, or when no chest food can be taken.
            if(__instance.IsHungry()){
                if(ai.IsAlerted())
                    return false;
                if(!TryFeedAnimalFromChest(__instance))
                    return false;
            }

            // Taming pauses while the animal is alerted.
            if(ai.IsAlerted())
                return false;

            ZDO zdo=z.GetZDO();if(zdo==null)return false;
            var tt=AccessTools.Field(typeof(Tameable),"m_tamingTime");
            float tamingTime=tt!=null?(float)tt.GetValue(__instance):1800f;
            float timeLeft=zdo.GetFloat(ZDOVars.s_tameTimeLeft,tamingTime);
            // Each call removes a fixed 3 from the stored time left, with a floor of 0. Example: a
            // taming time of 1800 finishes after 600 progressing calls.
            timeLeft=Mathf.Max(0f,timeLeft-3f);
            zdo.Set(ZDOVars.s_tameTimeLeft,timeLeft);

            if(timeLeft<=0f){
                // Completion tames the creature, plays the tamed effect, tells the nearest player
                // within 30 m, and registers the creature with that player, which may be null.
                var character=__instance.GetComponent<Character>();
                if(character!=null){
                    character.SetTamed(true);
                    var tef=AccessTools.Field(typeof(Tameable),"m_tamedEffect");
                    var tamed=tef!=null?(EffectList)tef.GetValue(__instance):null;
                    if(tamed!=null) tamed.Create(__instance.transform.position,__instance.transform.rotation);
                    var p=Player.GetClosestPlayer(__instance.transform.position,30f);
                    if(p!=null&&Localization.instance!=null)p.Message(MessageHud.MessageType.Center,character.m_name+" "+Localization.instance.Localize("$hud_tamedone"));
                    MasteriesSystem.RegisterTamedCreature(character, p);
                }
                return false; // Vanilla's Tameable.TamingUpdate would instantly reduce it again!
            }

            // Soothe VFX while it is calm and eating chest food.
            var sef=AccessTools.Field(typeof(Tameable),"m_sootheEffect");
            var soothe=sef!=null?(EffectList)sef.GetValue(__instance):null;
            if(soothe!=null) soothe.Create(__instance.transform.position,__instance.transform.rotation,__instance.transform);

            return false; // Suppress vanilla Tameable.TamingUpdate to avoid duplicate timer reductions
        }

        /// <summary>
        /// Gives a tamed animal-like creature (one with AnimalAI, or a name starting with Deer or
        /// Hare) a MonsterAI brain. It returns at once if one already exists, so repeated calls do
        /// nothing more. The movement settings are read from the AnimalAI before
        /// FaunaAiHandoff.TryReplace runs, and copied back only when an AnimalAI was present.
        /// </summary>
        public static void EnsureMonsterCompanionAI(Character c){
            if(c==null||!c.IsTamed()) return;
            string name=c.name??"";
            bool animalLike=c.GetComponent<AnimalAI>()!=null||name.StartsWith("Deer")||name.StartsWith("Hare");
            if(!animalLike) return;
            var animal=c.GetComponent<AnimalAI>();

            var companionAI=c.GetComponent<MonsterAI>();
            if(companionAI!=null) return;
            var z=c.GetComponent<ZNetView>();
            if(z==null||!z.IsValid()) return;
            Pathfinding.AgentType keptAgent=animal!=null?animal.m_pathAgentType:Pathfinding.AgentType.Humanoid;
            float keptMinAngle=animal!=null?animal.m_moveMinAngle:0f;
            bool keptSmooth=animal!=null&&animal.m_smoothMovement;
            float keptJump=animal!=null?animal.m_jumpInterval:0f;
            if(!FaunaAiHandoff.TryReplace(c,animal,z,out companionAI)) return;
            // Fixed senses and wander settings, with fear of fire turned off.
            companionAI.m_viewRange=30f;companionAI.m_hearRange=30f;
            companionAI.m_alertRange=20f;companionAI.m_randomMoveInterval=30f;
            companionAI.m_randomMoveRange=4f;companionAI.m_avoidFire=false;
            companionAI.m_afraidOfFire=false;
            companionAI.m_pathAgentType=keptAgent;
            if(animal!=null){
                companionAI.m_moveMinAngle=keptMinAngle;
                companionAI.m_smoothMovement=keptSmooth;
                companionAI.m_jumpInterval=keptJump;
            }

            // Character.m_baseAI and Tameable.m_monsterAI are private, so they are set by
            // reflection to point at the new AI.
            var fi=AccessTools.Field(typeof(Character),"m_baseAI");
            if(fi!=null) fi.SetValue(c,companionAI);

            var tame=c.GetComponent<Tameable>();
            if(tame!=null){
                tame.m_commandable=true;
                var monsterField=AccessTools.Field(typeof(Tameable),"m_monsterAI");
                if(monsterField!=null) monsterField.SetValue(tame,companionAI);
                // Any saddle reference is cleared. Its GameObject is destroyed only when it is
                // named TameMate_VirtualMount.
                if(tame.m_saddle!=null){
                    if(tame.m_saddle.gameObject!=null&&tame.m_saddle.gameObject.name=="TameMate_VirtualMount")UnityEngine.Object.Destroy(tame.m_saddle.gameObject);
                    tame.m_saddle=null;
                }
            }

            // The CompanionMotor component is added if absent, given the AI, and registered in its
            // static ActiveMotors dictionary under that AI.
            var motorType=AccessTools.TypeByName("TameMate.CompanionMotor");
            if(motorType!=null){
                var motor=c.GetComponent(motorType);
                if(motor==null) motor=c.gameObject.AddComponent(motorType);
                if(motor!=null){
                    var aiField=AccessTools.Field(motorType,"ai");
                    if(aiField!=null) aiField.SetValue(motor,companionAI);
                    var active=AccessTools.Field(motorType,"ActiveMotors");
                    if(active!=null&&active.GetValue(null) is IDictionary motors)
                        motors[companionAI]=motor;
                }
            }

            // Only the owner sets the follow order. A stored order other than -1 means the
            // companion already has orders, and these are left alone. Otherwise it follows the
            // nearest player within 35 m, or else the local player. The owner is recorded only if
            // none is stored yet, and the order and command-active keys are set to 1.
            if(!z.IsOwner())return;
            var owner=Player.GetClosestPlayer(c.transform.position,35f); if(owner==null)owner=Player.m_localPlayer; if(owner==null)return;
            var znet=c.GetComponent<ZNetView>();if(znet==null||!znet.IsValid())return;
            var zdo=znet.GetZDO();if(zdo==null)return;
            var stateType=AccessTools.TypeByName("TameMate.CompanionState");if(stateType==null)return;
            var ownerKeyF=AccessTools.Field(stateType,"OwnerKey");var orderKeyF=AccessTools.Field(stateType,"OrderKey");var activeKeyF=AccessTools.Field(stateType,"CommandActiveKey");
            if(orderKeyF!=null&&zdo.GetInt((int)orderKeyF.GetValue(null),-1)!=-1)return;
            companionAI.SetFollowTarget(owner.gameObject);
            if(ownerKeyF!=null&&zdo.GetLong((int)ownerKeyF.GetValue(null),0L)==0) zdo.Set((int)ownerKeyF.GetValue(null),owner.GetPlayerID());
            if(orderKeyF!=null) zdo.Set((int)orderKeyF.GetValue(null),1);
            if(activeKeyF!=null) zdo.Set((int)activeKeyF.GetValue(null),1);
        }

        /// <summary>
        /// For tamed creatures, it converts them and then skips the AnimalAI update once a
        /// MonsterAI exists. If the conversion did not happen, the AnimalAI keeps running.
        /// </summary>
        public static bool AnimalAIUpdatePrefix(AnimalAI __instance,float __0){
            if(__instance==null) return true;
            var c=__instance.GetComponent<Character>();
            if(c!=null && c.IsTamed()){
                EnsureMonsterCompanionAI(c);
                return c.GetComponent<MonsterAI>()==null;
            }
            return true;
        }

        /// <summary>
        /// Acts only when tamed is set to true. The creature is registered without a player.
        /// </summary>
        public static void CharacterTamedPostfix(Character __instance,bool __0){
            if(__instance!=null){
                if(__0) EnsureMonsterCompanionAI(__instance);
                if(__0) MasteriesSystem.RegisterTamedCreature(__instance, null);
            }
        }

        /// <summary>
        /// Refuses to mount animal-like creatures, using the same name and AnimalAI test as
        /// EnsureMonsterCompanionAI. It shows a message in English or Spanish to the local player.
        /// </summary>
        public static bool BeforeVirtualMount(Character __0){
            if(__0==null)return true;
            string name=__0.name??"";
            bool animal=name.StartsWith("Deer")||name.StartsWith("Hare")||__0.GetComponent<AnimalAI>()!=null;
            if(animal){
                var local=Player.m_localPlayer;
                if(local!=null)local.Message(MessageHud.MessageType.Center,ModLanguage.IsEnglish
                    ?"This creature is too delicate to be ridden."
                    :"Esta criatura es demasiado delicada para ser montada.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The attach path refuses the same creatures, without a message.
        /// </summary>
        public static bool BeforeVirtualTryAttach(Tameable __0){
            if(__0==null)return true;
            var c=__0.GetComponent<Character>();
            if(c==null)return true;
            string name=c.name??"";
            bool animal=name.StartsWith("Deer")||name.StartsWith("Hare")||c.GetComponent<AnimalAI>()!=null;
            if(animal)return false;
            return true;
        }

        /// <summary>
        /// Ready returns false when no trial exists, so the indexer below only runs for an existing
        /// entry. Marking the trial inactive means later hits open a new trial instead of
        /// completing again.
        /// </summary>
        public static bool BeforeComplete(Character __0,Player __1){
            if(!Ready(__0,__1)) return false;
            Trials[__0.GetInstanceID()].Active=false;
            MasteriesSystem.RegisterTamedCreature(__0, __1);
            return true;
        }
        /// <summary>
        /// ___character is the tracker's private field, injected by Harmony through the
        /// triple-underscore naming.
        /// </summary>
        public static bool BeforeTrackerComplete(Player __0,Character ___character){return Ready(___character,__0);}
        public static void Destroyed(Character __instance){if(__instance){Trials.Remove(__instance.GetInstanceID());FaunaAiHandoff.Forget(__instance);}}
        public static void Clear(){Trials.Clear();FaunaAiHandoff.Clear();hoverTarget=null;hoverPlayer=null;hoverText=null;hoverBase=null;hoverFull=null;lastInspectState=false;}
        /// <summary>
        /// Return true to skip the tier stat floors in Requirements. The level and undead-boss
        /// adjustments still apply.
        /// </summary>
        public delegate bool CustomRequirementsDelegate(Character c,ref int level,ref int strength,ref int agility,ref int intellect,ref int body,ref int trophy);
        public static CustomRequirementsDelegate CustomRequirementsHook;

        /// <summary>
        /// Hover cache. It is rebuilt when the target, local player, difficulty or Shift state
        /// changes, or 0.35 s after the last rebuild.
        /// </summary>
        private static Character hoverTarget;
        private static Player hoverPlayer;
        private static int hoverDifficulty;
        private static float hoverUntil;
        private static string hoverText;
        private static string hoverBase;
        private static string hoverFull;
        private static bool lastInspectState;
        private static readonly RequirementValues0740 HoverRequirements = new RequirementValues0740();

        private static string ExtractFirstLine(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            int idx = text.IndexOf('\n');
            return (idx >= 0 ? text.Substring(0, idx) : text).Trim();
        }

        /// <summary>
        /// Returns the text from "[Tier " through the first following ']' inside a color tag, or
        /// null. Example: "Boar [Tier 2] wild" yields a colored "[Tier 2]".
        /// </summary>
        private static string ExtractTierBadge(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            int start = text.IndexOf("[Tier ");
            if (start >= 0) {
                int end = text.IndexOf(']', start);
                if (end > start) {
                    return "<color=#FFD700>" + text.Substring(start, end - start + 1) + "</color>";
                }
            }
            return null;
        }

        /// <summary>
        /// Condenses a refusal for the compact hover. A level clause is kept up to and including
        /// its first ')'. Example: "Denied: Requires Level 30 (you 12)" becomes "Requires Level 30
        /// (you 12)". Keyword matches map to fixed phrases. Any other text longer than 40
        /// characters is cut to 38 characters plus "...".
        /// </summary>
        private static string GetShortReason(string raw) {
            if (string.IsNullOrEmpty(raw)) return ModLanguage.IsEnglish ? "Requirements not met" : "Requisitos no cumplidos";
            string reason = raw;
            // [FALLBACK ES]
            int levIdx = reason.IndexOf("Requiere Nivel", StringComparison.OrdinalIgnoreCase);
            if (levIdx >= 0) {
                int endParen = reason.IndexOf(")", levIdx);
                if (endParen > levIdx) return reason.Substring(levIdx, (endParen - levIdx) + 1).Trim();
                return reason.Substring(levIdx).Trim();
            }
            // [FALLBACK EN]
            levIdx = reason.IndexOf("Requires Level", StringComparison.OrdinalIgnoreCase);
            if (levIdx >= 0) {
                int endParen = reason.IndexOf(")", levIdx);
                if (endParen > levIdx) return reason.Substring(levIdx, (endParen - levIdx) + 1).Trim();
                return reason.Substring(levIdx).Trim();
            }
            // [FALLBACK ES/EN]
            if (reason.IndexOf("BiomeLords", StringComparison.OrdinalIgnoreCase) >= 0) return ModLanguage.IsEnglish ? "Untameable by design (BiomeLords)" : "Indomable por diseño (BiomeLords)";
            if (reason.IndexOf("trofeo", StringComparison.OrdinalIgnoreCase) >= 0 || reason.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) >= 0) return ModLanguage.IsEnglish ? "Requires species trophy" : "Requiere Trofeo de la especie";
            if (reason.IndexOf("jefe", StringComparison.OrdinalIgnoreCase) >= 0 || reason.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0) return ModLanguage.IsEnglish ? "Requires defeating biome boss" : "Requiere derrotar al jefe del bioma";
            return reason.Length <= 40 ? reason.Trim() : reason.Substring(0, 38).Trim() + "...";
        }

        /// <summary>
        /// Postfix on Tameable.GetHoverText, for wild creatures only, and only while the feature is
        /// enabled. Compact mode applies during combat, meaning the creature is alerted, or the
        /// player is attacking, dodging, or holding a real weapon outside shelter, unless Shift is
        /// held. In compact mode the whole result is replaced with a cached summary. Otherwise a
        /// detail suffix is appended to the native text.
        /// </summary>
        public static void Hover(Tameable __instance, ref string __result) {
            var c = __instance ? __instance.GetComponent<Character>() : null;
            var local = Player.m_localPlayer;
            if (!c || c.IsTamed() || !local || !Enabled()) return;

            int difficulty = Difficulty();
            bool inspect = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            BaseAI ai = c.GetComponent<BaseAI>();
            bool alerted = ai != null && ai.IsAlerted();
            bool combat = alerted || local.InAttack() || local.InDodge() ||
                (local.GetCurrentWeapon() != null && local.GetCurrentWeapon().m_dropPrefab != null && !local.InShelter());
            bool compact = combat && !inspect;

            if (c != hoverTarget || local != hoverPlayer || difficulty != hoverDifficulty || Time.time >= hoverUntil || inspect != lastInspectState) {
                hoverTarget = c;
                hoverPlayer = local;
                hoverDifficulty = difficulty;
                hoverUntil = Time.time + .35f;
                lastInspectState = inspect;
                hoverFull = null;
                ReadRequirements(c, HoverRequirements);
                // Example: requirement level 40 at a scale of 0.85 gives 34, with a minimum of 1.
                // RevisionRuntime.SpecialRequirement then produces the shown requirement.
                int nativeLevel = Math.Max(1, Mathf.RoundToInt(HoverRequirements.Level * TamingPolicy0740.Scale(difficulty)));
                int denominator = RevisionRuntime.SpecialRequirement(nativeLevel, c);

                string denied;bool allowed=CanTame(local,c,out denied);
                bool chestCreature = PeacefulTarget(c);
                bool mmo = Mmo();
                // With MMO present, the chance compares the player level to the requirement. Tier
                // 9 or undead creatures without MMO compare the requirement to itself. Every other
                // creature shows a 100% chance.
                float chance = mmo || Tier(c) == 9 || Undead(c) ? SpecialTiers.Chance(mmo ? PlayerLevel() : denominator, denominator, c) : 1f;
                bool boss = c.IsBoss() || Tier(c)>=10;

                if (compact) {
                    // Built only from the first line of the native text, with any tier badge
                    // placed in front.
                    string rawVisual = ExtractFirstLine(__result);
                    string tierBadge = ExtractTierBadge(__result);
                    string visual = !string.IsNullOrEmpty(tierBadge) ? tierBadge + " " + rawVisual : rawVisual;

                    if (!allowed) {
                        string shortReason = GetShortReason(denied);
                        visual += "\n<color=#FF5555>🔒 " + (ModLanguage.IsEnglish ? "Taming Locked: " : "Doma Bloqueada: ") + shortReason + "</color>";
                    } else if (chestCreature) {
                        visual += "\n<color=#55FF88>🌾 " + (ModLanguage.IsEnglish ? "Peaceful Taming (Chests / Bare fists)" : "Doma Pacífica (Alimento en cofre / Puños)") + "</color>";
                    } else {
                        int combatPct = (int)Math.Round(TamingPolicy0740.Threshold(difficulty, boss) * 100);
                        visual += "\n<color=#FFAA00>⚔\uFE0F " + (ModLanguage.IsEnglish ? $"Combat Taming (Lower health to ≤{combatPct}%)" : $"Doma por Combate (Salud ≤{combatPct}%)") + "</color>";
                    }

                    if (__instance.IsHungry()) {
                        visual += "\n<color=#FFAA00>🍽\uFE0F " + (ModLanguage.IsEnglish ? "[HUNGRY]" : "[HAMBRIENTO]") + "</color>";
                    } else {
                        int tameness = CalculateTameness(__instance);
                        if (tameness > 0 && tameness < 100) {
                            visual += "\n<color=#55FF88>❤\uFE0F " + (ModLanguage.IsEnglish ? $"Taming: {tameness}%" : $"Domesticándose: {tameness}%") + "</color>";
                        }
                    }
                    visual += "\n<color=#888888><size=14>" + (ModLanguage.IsEnglish ? "[Hold Shift: Full Details]" : "[Shift: Ver Detalles Completos]") + "</size></color>";
                    hoverFull = visual;
                } else {
                    if (Blocked(c)) {
                        hoverText = ModLanguage.IsEnglish
                            ? "\n<color=#FF5555>🔒 [BIOMELORDS BOSS — UNTAMEABLE]</color>\n<color=#FFAA77>This supreme entity cannot be tamed by world balance design.</color>"
                            : "\n<color=#FF5555>🔒 [JEFE DE BIOMELORDS — INDOMABLE]</color>\n<color=#FFAA77>Esta entidad suprema no puede ser domesticada por diseño de balance del mundo.</color>";
                    } else {
                        hoverText = "\n" + (ModLanguage.IsEnglish ? "Taming: " : "Doma: ") +
                            (chestCreature ? (ModLanguage.IsEnglish ? "starter food / bare fists" : "comida inicial / puños sin arma") :
                             (ModLanguage.IsEnglish ? (mmo ? "required MMO level " : "base progression requirement ") : (mmo ? "nivel MMO requerido " : "requisito base de progresión ")) + denominator);
                        if (!chestCreature) {
                            string[] statLabels = ModLanguage.IsEnglish ? StatLabelsEn : StatLabelsEs;

                            int[] statValues = { HoverRequirements.Strength, HoverRequirements.Agility, HoverRequirements.Intellect, HoverRequirements.Body, HoverRequirements.Vigour };
                            for (int i = 0; i < statValues.Length; i++) {
                                if (statValues[i] > 0) {
                                    // Each positive stat is scaled by difficulty and rounded.
                                    // Example: Strength 40 at 0.85 shows 34. The label index
                                    // matches the statValues order.
                                    hoverText += " | " + statLabels[i] + " " + Mathf.RoundToInt(statValues[i] * TamingPolicy0740.Scale(difficulty));
                                }
                            }
                        }
                        hoverText += (ModLanguage.IsEnglish ? " | real health ≤" : " | salud real ≤") + Math.Round(TamingPolicy0740.Threshold(difficulty, boss) * 100) + "%" +
                                     " | " + TamingPolicy0740.Duration(difficulty, boss) + " s" +
                                     (ModLanguage.IsEnglish ? " | combat chance " : " | probabilidad de combate ") + Math.Round(chance * 100) + "%";
                        if (!allowed && !string.IsNullOrEmpty(denied)) {
                            string refusal = denied.Trim();
                            // The refusal is added only when the native text lacks both it and
                            // either locked banner, to avoid showing it twice.
                            if (__result == null || (!__result.Contains(refusal) && !__result.Contains("DOMA BLOQUEADA") && !__result.Contains("TAMING LOCKED"))) {
                                hoverText += "\n" + refusal;
                            }
                        }
                    }

                    // Only one status line is shown, in priority order: alerted, then hungry, then
                    // tameness.
                    if (ai != null && ai.IsAlerted()) {
                        hoverText += ModLanguage.IsEnglish
                            ? "\n<color=#FF6666>⚠\uFE0F [ALERTED - Step back or sneak so it calms down]</color>"
                            : "\n<color=#FF6666>⚠\uFE0F [ASUSTADO - Aléjate o agáchate en sigilo para que se calme]</color>";
                    } else if (__instance.IsHungry()) {
                        hoverText += ModLanguage.IsEnglish
                            ? "\n<color=#FFAA00>🍽\uFE0F [HUNGRY - Put valid food in a nearby chest]</color>"
                            : "\n<color=#FFAA00>🍽\uFE0F [HAMBRIENTO - Pon comida adecuada en un cofre cercano]</color>";
                    } else {
                        int tameness = CalculateTameness(__instance);
                        hoverText += (ModLanguage.IsEnglish ? $"\n<color=#55FF88>❤\uFE0F [TAMING: {tameness}% - Feeding & Calmed]</color>" : $"\n<color=#55FF88>❤\uFE0F [DOMESTICÁNDOSE: {tameness}% - Comiendo y Tranquilo]</color>");
                    }
                }
            }

            if (compact) {
                __result = hoverFull;
                return;
            }
            // The suffix is appended again only when the native text changes or the cache was
            // reset. Otherwise the previous combined string is reused.
            if (hoverFull == null || !string.Equals(hoverBase, __result, StringComparison.Ordinal)) {
                hoverBase = __result;
                hoverFull = __result + hoverText;
            }
            __result = hoverFull;
        }
        /// <summary>
        /// Appends the taming-rules section to the balance guide, in the current language.
        /// </summary>
        public static void Guide(ref string __result) => __result += ModLanguage.IsEnglish
            ? "\n\n<b>Taming requirements (0.7.42)</b>\nOnly exact starter species at Feral tier can be tamed with food or bare fists. Other wild creatures require combat or an eligible racial ability; feeding existing companions is unchanged. Higher ordinary tiers use the greater of species and tier requirements. Requirement scales: Easy 50%, Normal 85%, Hard 100%, Supreme 115%. The existing maximum-level normalization still applies. Combat needs actual surviving health at 45/35/25/20% and 2/3/4/5 seconds respectively; bosses need 25/25/25/20% and 10/12/15/18 seconds. A real player hit starts the trial; status ticks and nearby allies cannot finish it for you. Lethal hits kill the creature. One success roll is made per eligible trial; rejection requires a new trial after its cooldown. Racial abilities retain their own roll and do not require injury. Check the hover for live requirements."
            : "\n\n<b>Requisitos de doma (0.7.42)</b>\nSolo las especies iniciales exactas en tier Feral se domestican con comida o puños sin arma. Las demás criaturas salvajes requieren combate o una habilidad racial válida; alimentar compañeros existentes no cambia. Los tiers ordinarios superiores usan el mayor requisito entre especie y tier. Escalas: Fácil 50%, Normal 85%, Difícil 100%, Supreme 115%; se conserva la normalización al nivel máximo. El combate exige salud real no letal al 45/35/25/20% y 2/3/4/5 segundos, respectivamente. Jefes: 25/25/25/20% y 10/12/15/18 segundos. Un golpe real del jugador inicia la prueba; los estados de daño y otros jugadores cercanos no la terminan por ti. Los golpes letales matan a la criatura. Hay una tirada por prueba válida; tras un rechazo se necesita otra prueba después de la recarga. La habilidad racial conserva su propia tirada sin exigir herir. Consulta los requisitos actuales al apuntar.";
        /// <summary>
        /// Indexed in parallel with statValues in Hover.
        /// </summary>
        private static readonly string[] StatLabelsEn = { "STR", "AGI", "INT", "BODY", "VIG" };
        private static readonly string[] StatLabelsEs = { "FUE", "AGI", "INT", "CUE", "VIG" };
        /// <summary>
        /// Runs only for the local player. It queues four advice entries under fixed keys, each
        /// pointing to the same guide key.
        /// </summary>
        public static void Advice(Player __instance){
            if(__instance!=Player.m_localPlayer)return;
            AdviceFeature.Queue("tamemate_taming_rules_0742","TameMate",ModLanguage.IsEnglish
                ?"Starter Feral animals remain accessible. Higher tiers and Monstrum creatures require progression. Combat uses real health loss, bare fists for starter knockouts, and a sustained trial. See the target's hover and F11."
                :"Los animales Feral iniciales siguen siendo accesibles. Los tiers superiores y criaturas de Monstrum requieren progresión. La doma de combate usa pérdida real de salud, puños sin arma para los noqueos iniciales y una prueba sostenida. Consulta los requisitos al apuntar y en F11.",
                "tamemate_guide");
            AdviceFeature.Queue("tamemate_passive_saddlebags_0743",
                ModLanguage.IsEnglish ? "Saddlebags & Resources" : "Alforjas y Recursos",
                ModLanguage.IsEnglish ? "Tamed companions autonomously generate unique world resources into their saddlebags. Aim at your companion and press Shift + E to open its inventory. Check F11 for species catalogue." : "Tus criaturas domesticadas generan recursos del mundo de forma autónoma en sus alforjas. Apunta a tu compañero y pulsa Shift + E para abrir su inventario. Consulta F11 para ver el catálogo de recursos.",
                "tamemate_guide");
            AdviceFeature.Queue("tamemate_wildlife_fauna_0744",
                ModLanguage.IsEnglish ? "Wildlife Fauna" : "Fauna Silvestre",
                ModLanguage.IsEnglish ? "Deer and hares can be knocked out and tamed with bare fists. They follow you and carry saddlebags, but are too delicate to be ridden. Check F11." : "Los ciervos y liebres se domestican noqueándolos a puño limpio. Te seguirán y llevarán alforjas, pero son demasiado delicados para montarlos. Consulta F11.",
                "tamemate_guide");
            AdviceFeature.Queue("tamemate_masteries_codex_0745",
                ModLanguage.IsEnglish ? "Mastery Codex" : "Códice de Maestrías",
                ModLanguage.IsEnglish ? "Ancient spirits grant you mastery paths. Press F7 to open the Mastery Codex and choose up to 2 active masteries for you and your beasts. Drag HUD medallions with Shift + Click. Check F11." : "Los espíritus antiguos te otorgan sus Maestrías rúnicas. Pulsa F7 para abrir el Códice y equipar hasta 2 sendas activas para ti y tus bestias. Arrastra los medallones del HUD con Shift + Clic. Consulta F11.",
                "tamemate_guide");
        }
    }
}
