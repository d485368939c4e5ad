/*
 * Connects the mod to EpicMMOSystem purely through reflection, so the mod runs whether or not that
 * system is loaded. Resolve looks up the API and LevelSystem types once, on the first read of
 * IsInstalled, and every member that uses the cached MethodInfo and PropertyInfo objects checks
 * IsInstalled first. Level and attribute reads are throttled to one reflection pass per second of
 * game time and are served from static caches. The attribute values feed four clamped companion
 * bonus fractions. Kill and taming hooks turn creature level and tier into experience, given to
 * the player through AddExp or to nearby companions through CompanionState.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Integración reflection pura de EpicMMOSystem.
    /// Otorga sinergias bidireccionales entre el nivel del jugador y las bestias domadas:
    /// 1. Compartir EXP de Cazador al matar enemigos.
    /// 2. Escalar Daño, Defensa, Velocidad y Daño Elemental de las bestias según los atributos (fuerza, cuerpo, agilidad, intelecto) del jugador.
    /// </summary>
    internal static class EpicMMOBridge
    {
        /// <summary>
        /// Set before the lookup runs, so a failed or partial resolution is never retried;
        /// isInstalled keeps whatever the try block left, or false after an exception.
        /// </summary>
        private static bool resolved;
        private static bool isInstalled;

        private static MethodInfo getLevelMethod;
        private static MethodInfo addExpMethod;
        private static MethodInfo getParameterMethod;
        private static PropertyInfo instanceProp;
        /// <summary>
        /// Time.time stamps of the last reflection pass. They start at 0, so reads during the first
        /// second of game time return the cached defaults (level 1, attributes 0).
        /// </summary>
        private static float s_lastLevelQueryTime;
        private static float s_lastAttrQueryTime;

        internal static bool IsInstalled { get { Resolve(); return isInstalled; } }

        private static void Resolve()
        {
            if (resolved) return;
            resolved = true;
            try
            {
                // 1. API.EpicMMOSystem_API (GetLevel, AddExp)
                Type apiType = AccessTools.TypeByName("API.EpicMMOSystem_API");
                // Finding either type marks the system as installed, so some MethodInfo fields may
                // still be null; that is why each caller also checks its own method.
                if (apiType != null)
                {
                    getLevelMethod = AccessTools.Method(apiType, "GetLevel");
                    addExpMethod = AccessTools.Method(apiType, "AddExp", new Type[] { typeof(int) });
                    isInstalled = true;
                }

                // 2. EpicMMOSystem.LevelSystem (Instance, getParameter)
                Type lsType = AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
                if (lsType != null)
                {
                    instanceProp = AccessTools.Property(lsType, "Instance");
                    getParameterMethod = AccessTools.Method(lsType, "getParameter", new Type[] { typeof(int) });
                    // The int overload of getParameter is tried first; if it is absent, the
                    // overload taking EpicMMOSystem.Parameter is used, and the same int index is
                    // still passed through s_paramArgs.
                    if (getParameterMethod == null)
                    {
                        Type paramType = AccessTools.TypeByName("EpicMMOSystem.Parameter");
                        if (paramType != null)
                            getParameterMethod = AccessTools.Method(lsType, "getParameter", new Type[] { paramType });
                    }
                    isInstalled = true;
                }

                if (isInstalled)
                {
                    Plugin.Log.LogInfo(SoldaVia.ModLanguage.Text("EpicMMOSystem detectado: Sinergia de XP compartida y bonificación por atributos del jugador activada."));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(SoldaVia.ModLanguage.Text("Error al inicializar enlace con EpicMMOSystem: ") + ex.Message);
                isInstalled = false;
            }
        }

        /// <summary>
        /// Reads the static Instance property. It returns null when the property was not found, and
        /// GetPlayerAttribute then keeps its previous cached values.
        /// </summary>
        private static object GetLevelSystem()
        {
            if (instanceProp != null)
                return instanceProp.GetValue(null, null);
            return null;
        }

        internal static int PlayerLevel
        {
            get
            {
                if (!IsInstalled || getLevelMethod == null) return 1;
                float now = Time.time;
                // At most one reflection call per second. For example, reads at 10.2 and 10.9 both
                // return the value fetched at 10.2, and a read at 11.2 refreshes it. A failed
                // Invoke falls back to level 1.
                if (now < s_lastLevelQueryTime + 1f) return s_cachedPlayerLevel;
                s_lastLevelQueryTime = now;
                try { s_cachedPlayerLevel = (int)getLevelMethod.Invoke(null, null); }
                catch { s_cachedPlayerLevel = 1; }
                return s_cachedPlayerLevel;
            }
        }

        internal static int GetPlayerAttribute(int paramIndex)
        {
            if (!IsInstalled || getParameterMethod == null || paramIndex < 0 || paramIndex >= 6) return 0;
            float now = Time.time;
            // All six indices share one one-second window. The pass triggered by any index
            // refreshes all of them, and every read within that second comes from the cache.
            if (now < s_lastAttrQueryTime + 1f)
                return s_cachedAttrs[paramIndex];
            s_lastAttrQueryTime = now;
            try
            {
                object ls = GetLevelSystem();
                if (ls != null)
                {
                    // Cachear todos los atributos en una sola pasada para no llamar a reflection por cada consulta
                    for (int i = 0; i < 6; i++)
                    {
                        s_paramArgs[0] = i;
                        s_cachedAttrs[i] = (int)getParameterMethod.Invoke(ls, s_paramArgs);
                    }
                }
            }
            catch { }
            // If the pass throws partway, indices already read keep their new values and the rest
            // keep old ones. The timestamp has already advanced, so the next retry waits another
            // second.
            return s_cachedAttrs[paramIndex];
        }

        /// <summary>
        /// Indices 0 to 4 are exposed here; index 5 is cached by GetPlayerAttribute but has no
        /// property.
        /// </summary>
        internal static int Strength { get { return GetPlayerAttribute(0); } }
        internal static int Agility { get { return GetPlayerAttribute(1); } }
        internal static int Intellect { get { return GetPlayerAttribute(2); } }
        internal static int Body { get { return GetPlayerAttribute(3); } }
        internal static int Vigour { get { return GetPlayerAttribute(4); } }

        /// <summary>
        /// Each bonus scales linearly from one attribute and is clamped. Strength 100 gives 0.5 and
        /// reaches the 0.75 cap at 150; Body reaches 0.4 near 134, Agility reaches 0.25 at 125, and
        /// Intellect reaches 0.6 at 120. Negative attributes clamp to 0.
        /// </summary>
        internal static float CompanionPhysicalDamageBonus { get { return Mathf.Clamp(Strength * 0.005f, 0f, 0.75f); } }
        internal static float CompanionDefenseBonus { get { return Mathf.Clamp(Body * 0.003f, 0f, 0.4f); } }
        internal static float CompanionSpeedBonus { get { return Mathf.Clamp(Agility * 0.002f, 0f, 0.25f); } }
        internal static float CompanionElementalBonus { get { return Mathf.Clamp(Intellect * 0.005f, 0f, 0.6f); } }

        /// <summary>
        /// Otorga una cantidad de EXP directamente a las barras de experiencia de EpicMMOSystem.
        /// </summary>
        internal static void AwardPlayerExp(int amount)
        {
            // Non-positive amounts are ignored, and any reflection failure is swallowed, so a kill
            // or tame hook never throws from here.
            if (!IsInstalled || addExpMethod == null || amount <= 0) return;
            try { addExpMethod.Invoke(null, new object[] { amount }); }
            catch { }
        }

        /// <summary>
        /// Recompensa de XP por asesinato: vinculada al nivel y tier de la criatura para fórmulas integradas.
        /// Otorga EXP de Cazador al jugador.
        /// </summary>
        internal static void OnCompanionKilledEnemy(Character companion, Character victim)
        {
            if (!victim || !IsInstalled) return;
            CreatureTier tier = SupremeTierEngine.GetTier(victim);
            // Example: a level 2 victim whose tier casts to 1 gives round(12 + 5) = 17. Results
            // are kept between 4 and 75.
            int hunterExp = Mathf.Clamp(
                Mathf.RoundToInt((victim.GetLevel() * 6.0f) + ((int)tier * 5.0f)),
                4,
                75);
            AwardPlayerExp(hunterExp);
        }

        /// <summary>
        /// Cuando el jugador elimina a un enemigo, sus compañeros domados cercanos ganan XP.
        /// </summary>
        internal static void OnPlayerKilledEnemy(Player player, Character victim)
        {
            if (!player || !victim) return;
            long pid = player.GetPlayerID();
            // This path does not check IsInstalled. Companion XP comes from the victim's max
            // health and level: 200 health at level 2 gives 50 + 20 = 70, clamped to 5..800.
            int xp = Mathf.Clamp(
                Mathf.RoundToInt((victim.GetMaxHealth() * 0.25f) + (victim.GetLevel() * 10.0f)),
                5,
                800);

            foreach (Character c in CompanionRuntime.Nearby(35f))
            {
                if (c && c.IsTamed())
                {
                    long owner = CompanionState.Owner(c);
                    // Companions owned by this player and companions with no recorded owner (0)
                    // both receive the XP; companions owned by other players are skipped.
                    if (owner == pid || owner == 0)
                    {
                        CompanionState.AddXp(c, xp);
                    }
                }
            }
        }

        /// <summary>
        /// Recompensa XP al jugador por completar la doma de una bestia.
        /// </summary>
        internal static void AwardTamingExp(Player player, Character c)
        {
            if (!player || !c || !IsInstalled) return;

            // Asegurarnos de que la recompensa solo se entregue UNA vez (por bestia domada)
            ZDO zdo = CompanionState.Zdo(c);
            // The flag is written before the reward is paid, so the tame counts as rewarded even
            // if a later step fails. Without a ZDO, the once-only check is skipped.
            if (zdo != null)
            {
                if (zdo.GetInt(TameExpGivenKey, 0) == 1) return;
                zdo.Set(TameExpGivenKey, 1);
            }

            CreatureTier tier = SupremeTierEngine.GetTier(c);
            int expAmount;
            // Bosses and Supreme tiers use the larger curve: level 1 gives 325, while level 13
            // would give 625 and is capped at 600. Other tiers: level 3 with tier value 2 gives 36
            // + 36 = 72, within 15..250.
            if (c.IsBoss() || tier == CreatureTier.Supreme)
            {
                expAmount = Mathf.Clamp(
                    Mathf.RoundToInt((c.GetLevel() * 25.0f) + 300.0f),
                    250,
                    600);
            }
            else
            {
                expAmount = Mathf.Clamp(
                    Mathf.RoundToInt((c.GetLevel() * 12.0f) + ((int)tier * 18.0f)),
                    15,
                    250);
            }

            AwardPlayerExp(expAmount);
            ((Character)player).Message(MessageHud.MessageType.TopLeft,
                string.Format(SoldaVia.ModLanguage.Text("¡Hito de Doma! +{0} EXP de Cazador"), expAmount), 0, null);
        }
        /// <summary>
        /// Values the caches return before the first successful reflection pass.
        /// </summary>
        private static int s_cachedPlayerLevel = 1;
        private static readonly int[] s_cachedAttrs = new int[6];
        /// <summary>
        /// A single argument array reused for getParameter and refilled for each index, so no array
        /// is allocated per call.
        /// </summary>
        private static readonly object[] s_paramArgs = new object[1];
        /// <summary>
        /// ZDO key marking that a creature's taming reward was already paid. It uses a stable hash,
        /// so the key is the same on every client and session.
        /// </summary>
        private static readonly int TameExpGivenKey = StringExtensionMethods.GetStableHashCode("TM_TameExpGiven");
    }
}
