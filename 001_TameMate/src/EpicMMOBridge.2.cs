/*
 * Finds an optional leveling API by reflection, once and lazily through IsInstalled, then reads
 * the player's level and six attributes and moves experience in both directions. Companion kills
 * and tamings award player EXP through that API. Player kills share XP with nearby tamed
 * companions through CompanionState. Reads are throttled to one query per second, and lookup or
 * invocation failures are swallowed, so callers get level 1 or cached attribute values.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    internal static class EpicMMOBridge
    {
        /// <summary>
        /// Set before the try block, so a failed lookup is never retried, and isInstalled stays
        /// false after an exception.
        /// </summary>
        private static bool resolved;
        private static bool isInstalled;
        private static MethodInfo getLevelMethod;
        private static MethodInfo addExpMethod;
        private static MethodInfo getParameterMethod;
        private static PropertyInfo instanceProp;

        internal static bool IsInstalled
        {
            get
            {
                Resolve();
                return isInstalled;
            }
        }

        private static void Resolve()
        {
            if (resolved) return;
            resolved = true;
            try
            {
                Type apiType = AccessTools.TypeByName("API.EpicMMOSystem_API");
                if (apiType != null)
                {
                    getLevelMethod = AccessTools.Method(apiType, "GetLevel");
                    // Only the AddExp overload taking a single int is bound.
                    addExpMethod = AccessTools.Method(apiType, "AddExp", new Type[] { typeof(int) });
                    isInstalled = true;
                }

                Type lsType = AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
                if (lsType != null)
                {
                    instanceProp = AccessTools.Property(lsType, "Instance");
                    // The int overload of getParameter is tried first; if it is absent, the
                    // overload taking the enum type is looked up instead.
                    getParameterMethod = AccessTools.Method(lsType, "getParameter", new Type[] { typeof(int) });
                    if (getParameterMethod == null)
                    {
                        Type paramEnum = AccessTools.TypeByName("EpicMMOSystem.Parameter");
                        if (paramEnum != null)
                        {
                            getParameterMethod = AccessTools.Method(lsType, "getParameter", new Type[] { paramEnum });
                        }
                    }
                    // Either type being found marks the bridge installed, so any of the reflected
                    // members may still be null; each caller checks the one it needs.
                    isInstalled = true;
                }

                if (isInstalled)
                {
                    Plugin.Log.LogInfo("EpicMMOSystem detectado: Sinergia de XP compartida y bonificación por atributos del jugador activada.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Error al inicializar enlace con EpicMMOSystem: " + ex.Message);
                isInstalled = false;
            }
        }

        private static object GetLevelSystem()
        {
            if (instanceProp != null)
            {
                return instanceProp.GetValue(null, null);
            }
            return null;
        }

        /// <summary>
        /// Defaults used until the first successful query; the six attribute slots map to indices 0
        /// through 5.
        /// </summary>
        private static int s_cachedPlayerLevel = 1;
        private static readonly int[] s_cachedAttrs = new int[6];
        private static float s_lastLevelQueryTime;
        private static float s_lastAttrQueryTime;
        /// <summary>
        /// Reused argument array, so each getParameter call does not allocate a new one.
        /// </summary>
        private static readonly object[] s_paramArgs = new object[1];
        private static readonly int TameExpGivenKey = "TM_TameExpGiven".GetStableHashCode();

        internal static int PlayerLevel
        {
            get
            {
                if (!IsInstalled || getLevelMethod == null) return 1;
                float now = Time.time;
                // A read at time 10.0 refreshes the cache; reads until 11.0 return that value
                // unchanged.
                if (now < s_lastLevelQueryTime + 1.0f) return s_cachedPlayerLevel;
                s_lastLevelQueryTime = now;
                try
                {
                    s_cachedPlayerLevel = (int)getLevelMethod.Invoke(null, null);
                }
                catch
                {
                    s_cachedPlayerLevel = 1;
                }
                return s_cachedPlayerLevel;
            }
        }

        internal static int GetPlayerAttribute(int paramIndex)
        {
            if (!IsInstalled || getParameterMethod == null || paramIndex < 0 || paramIndex > 5) return 0;
            float now = Time.time;
            // One timestamp covers all six slots, so a read of any index refreshes every attribute
            // at once.
            if (now < s_lastAttrQueryTime + 1.0f) return s_cachedAttrs[paramIndex];
            s_lastAttrQueryTime = now;
            try
            {
                object lsInstance = GetLevelSystem();
                // With no instance, the cache keeps its previous values, initially 0.
                if (lsInstance != null)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        s_paramArgs[0] = i;
                        // If a call throws partway through, slots already filled keep their new
                        // values and the rest keep their old ones.
                        s_cachedAttrs[i] = (int)getParameterMethod.Invoke(lsInstance, s_paramArgs);
                    }
                }
            }
            catch { }
            return s_cachedAttrs[paramIndex];
        }

        /// <summary>
        /// Index 5 is filled by the loop but has no named property here.
        /// </summary>
        internal static int Strength => GetPlayerAttribute(0);
        internal static int Agility => GetPlayerAttribute(1);
        internal static int Intellect => GetPlayerAttribute(2);
        internal static int Body => GetPlayerAttribute(3);
        internal static int Vigour => GetPlayerAttribute(4);

        /// <summary>
        /// For example, Strength 40 gives 40 × 0.005 = 0.2, a 20% bonus; negative attributes clamp
        /// to 0.
        /// </summary>
        internal static float CompanionPhysicalDamageBonus => Mathf.Clamp(Strength * 0.005f, 0.0f, 0.75f); // +0.5% de dano por Força, até 75% (Nível 150)
        internal static float CompanionDefenseBonus => Mathf.Clamp(Body * 0.003f, 0.0f, 0.40f);           // +0.3% de defesa por Corpo, até 40% (Nível 133)
        internal static float CompanionSpeedBonus => Mathf.Clamp(Agility * 0.002f, 0.0f, 0.25f);        // +0.2% de velocidade por Agilidade, até 25% (Nível 125)
        internal static float CompanionElementalBonus => Mathf.Clamp(Intellect * 0.005f, 0.0f, 0.60f);    // +0.5% por Inteligência, até 60% (Nível 120)

        internal static void AwardPlayerExp(int amount)
        {
            if (!IsInstalled || addExpMethod == null || amount <= 0) return;
            try
            {
                addExpMethod.Invoke(null, new object[] { amount });
            }
            catch { }
        }

        internal static void OnCompanionKilledEnemy(Character companion, Character victim)
        {
            if (!victim || !IsInstalled) return;
            CreatureTier tier = SupremeTierEngine.GetTier(victim);
            // Level 2 with a tier integer value of 3 gives 12 + 15 = 27; results are kept between
            // 4 and 75.
            int xp = Mathf.Clamp(Mathf.RoundToInt(victim.GetLevel() * 6.0f + (int)tier * 5.0f), 4, 75);
            AwardPlayerExp(xp);
        }

        internal static void OnPlayerKilledEnemy(Player player, Character victim)
        {
            // IsInstalled is not checked, so companions share XP even without the leveling API.
            if (!player || !victim) return;
            long playerId = player.GetPlayerID();
            // Max health 200 at level 1 gives 50 + 10 = 60; the result is clamped to 5 through
            // 800.
            int partyXp = Mathf.Clamp(Mathf.RoundToInt(victim.GetMaxHealth() * 0.25f + victim.GetLevel() * 10.0f), 5, 800);

            foreach (Character c in CompanionRuntime.Nearby(35.0f, -1))
            {
                if (c && c.IsTamed())
                {
                    long owner = CompanionState.Owner(c);
                    // Companions with owner 0 also receive the XP, alongside those owned by the
                    // killing player.
                    if (owner == playerId || owner == 0)
                    {
                        CompanionState.AddXp(c, partyXp);
                    }
                }
            }
        }

        internal static void AwardTamingExp(Player player, Character c)
        {
            if (!player || !c || !IsInstalled) return;
            ZDO zdo = CompanionState.Zdo(c);
            if (zdo != null)
            {
                // The ZDO flag limits taming EXP to one award per creature; when the ZDO is null,
                // there is no guard and each call awards again.
                if (zdo.GetInt(TameExpGivenKey, 0) == 1) return;
                zdo.Set(TameExpGivenKey, 1);
            }
            CreatureTier tier = SupremeTierEngine.GetTier(c);
            int exp;
            if (c.IsBoss() || tier == CreatureTier.Supreme)
            {
                // Level 3 gives 75 + 300 = 375; bosses and Supreme tier always get at least 250.
                exp = Mathf.Clamp(Mathf.RoundToInt(c.GetLevel() * 25.0f + 300.0f), 250, 600);
            }
            else
            {
                exp = Mathf.Clamp(Mathf.RoundToInt(c.GetLevel() * 12.0f + (int)tier * 18.0f), 15, 250);
            }
            AwardPlayerExp(exp);
            // The message appears even when AwardPlayerExp silently fails or the AddExp method was
            // not found.
            player.Message(MessageHud.MessageType.TopLeft, "¡Hito de Doma! +" + exp + " EXP de Cazador", 0, null);
        }
    }
}
