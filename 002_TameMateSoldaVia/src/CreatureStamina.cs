/*
 * Computes a tamed creature's maximum riding stamina from its body size, tier, companion level and
 * Stamina points. It shows that value in hover text, evolution descriptions, the guidebook and
 * queued advice. Configure binds tier and multiplier functions from the core plugin's assembly by
 * reflection. Until it runs, tier counts as 1 and the evolution bonus text is skipped. ForSaddle
 * passes a caller's original maximum through Maximum, which reads level and points from networked
 * data and leaves the arithmetic to CreatureStaminaPolicy. A Harmony postfix on saddle interaction
 * queues the stamina advice.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia {
    public static class CreatureStamina {
        private static readonly int LevelKey = "tm_level".GetStableHashCode();
        private static readonly int PointsKey = "tm_stat_stamina".GetStableHashCode();
        private static readonly Func<Character, ZNetView> NetView = BuildNetView();
        /// <summary>
        /// Set by Configure and null until then. Callers test tier, health or externalController
        /// before using them.
        /// </summary>
        private static Func<Character, int> tier;
        private static Func<Character, bool> externalController;
        private static Func<int, float> health, damage, reduction, speed;
        /// <summary>
        /// Per-language cache for AppendGuide, indexed by ModLanguage.Index(). It holds the last
        /// base text seen and the text built from it.
        /// </summary>
        private static readonly string[] GuideBase = new string[2];
        private static readonly string[] GuideResult = new string[2];

        private static Func<Character, ZNetView> BuildNetView() {
            ParameterExpression instance = Expression.Parameter(typeof(Character));
            FieldInfo field = AccessTools.Field(typeof(Character), "m_nview");
            return Expression.Lambda<Func<Character, ZNetView>>(Expression.Field(instance, field), instance).Compile();
        }

        public static void Configure(Type corePlugin) {
            // Binds only once: later calls return at once because tier is set. Missing required
            // types throw, since GetType is called with throwOnError true.
            if (tier != null) return;
            Type engine = corePlugin.Assembly.GetType("TameMate.SupremeTierEngine", true);
            ParameterExpression creature = Expression.Parameter(typeof(Character));
            // GetTier's result is converted to int, so callers work with a plain number rather
            // than the core tier type.
            tier = Expression.Lambda<Func<Character, int>>(Expression.Convert(Expression.Call(
                AccessTools.Method(engine, "GetTier"), creature), typeof(int)), creature).Compile();
            health = EnumMultiplier(engine, "GetTierHealthMultiplier");
            damage = EnumMultiplier(engine, "GetTierDamageMultiplier");
            reduction = EnumMultiplier(engine, "GetTierDamageReduction");
            speed = EnumMultiplier(engine, "GetTierSpeedMultiplier");
            // Optional dependency resolved reflectively; TameMate builds and runs without External Mount Bridge.
            Type bridge = corePlugin.Assembly.GetType("TameMate.ExternalMountBridge");
            // The bridge is optional and bound only if found. A true result from Supports makes
            // the hover and evolution texts say the external controller does not use this pool.
            if (bridge != null) externalController = (Func<Character, bool>)Delegate.CreateDelegate(
                typeof(Func<Character, bool>), AccessTools.Method(bridge, "Supports"));
        }

        /// <summary>
        /// Wraps a static core method that takes the CreatureTier enum so it can be called with a
        /// plain int. The compiled lambda converts the int to the enum.
        /// </summary>
        private static Func<int, float> EnumMultiplier(Type engine, string name) {
            Type tierType = engine.Assembly.GetType("TameMate.CreatureTier", true);
            MethodInfo method = AccessTools.Method(engine, name, new Type[] { tierType });
            ParameterExpression value = Expression.Parameter(typeof(int));
            return Expression.Lambda<Func<int, float>>(
                Expression.Call(method, Expression.Convert(value, tierType)), value).Compile();
        }

        // Keep the original result when there is no saddle or no tamed creature data.
        public static float ForSaddle(Sadle saddle, float original) {
            return saddle == null ? original : Maximum(saddle.GetCharacter(), original);
        }

        private static float Maximum(Character c, float original) {
            // Players, untamed creatures and creatures without valid data keep the original value
            // unchanged.
            if (c == null || c.IsPlayer() || !c.IsTamed()) return original;
            ZNetView view = NetView(c);
            ZDO data = view != null && view.IsValid() ? view.GetZDO() : null;
            if (data == null) return original;
            // Level is floored at 1. Missing keys read as level 1 and 0 points.
            int companionLevel = Math.Max(1, data.GetInt(LevelKey, 1));
            int points = data.GetInt(PointsKey, 0);
            // Body size is the larger of height and diameter. SpeciesBase uses it only when the
            // original is generic.
            float bodySize = Math.Max(c.GetHeight(), c.GetRadius() * 2f);
            float speciesBase = CreatureStaminaPolicy.SpeciesBase(original, bodySize);
            return CreatureStaminaPolicy.Maximum(speciesBase, tier == null ? 1 : tier(c), companionLevel, points);
        }

        /// <summary>
        /// With a saddle, returns the saddle's own maximum. Without one, returns Maximum from a
        /// generic 100, so the body profile decides the base.
        /// </summary>
        private static float ActualOrPotential(Character c, out Sadle saddle) {
            Tameable tame = c.GetComponent<Tameable>();
            saddle = tame == null ? null : tame.m_saddle;
            return saddle == null ? Maximum(c, 100f) : saddle.GetMaxStamina();
        }

        public static void AppendHover(StringBuilder builder, Character c) {
            if (c == null || !c.IsTamed()) return;
            Sadle saddle;
            float max = ActualOrPotential(c, out saddle);
            // Small unsaddled creatures get no riding stamina line.
            if (saddle == null && c.GetHeight() < 0.85f) return;
            if (saddle == null && externalController != null && externalController(c)) {
                builder.Append(ModLanguage.IsEnglish ?
                    "\nExternal riding controller: does not use this stamina pool." :
                    "\nMonta externa: no usa esta reserva de aguante.");
                return;
            }
            builder.Append(ModLanguage.IsEnglish ? "\nRiding stamina: " : "\nAguante de monta: ");
            // Values are rounded up. A saddled creature at 87.2 of 221.76 shows 88/222; an
            // unsaddled one shows only the maximum, marked as potential.
            if (saddle != null) builder.Append(Mathf.CeilToInt(saddle.GetStamina())).Append('/');
            builder.Append(Mathf.CeilToInt(max));
            if (saddle == null) builder.Append(ModLanguage.IsEnglish ? " (potential)" : " (potencial)");
        }

        public static string EvolutionDescription(Character c, int newTier, string original) {
            string result = original;
            // Only tiers 2 and 3, and only after Configure, replace the original description.
            // Percentages are multiplier minus one, except mitigation, which is shown as the raw
            // fraction times 100. Tier 2 stamina reads +20% from TierMultiplier 1.2.
            if ((newTier == 2 || newTier == 3) && health != null)
                result = string.Format(ModLanguage.IsEnglish ?
                    "Tier bonuses over Feral: health +{0:0}%, damage +{1:0}%, mitigation {2:0}%, speed +{3:0}%, riding stamina +{4:0}%." :
                    "Bonos del tier respecto a Feral: salud +{0:0}%, daño +{1:0}%, mitigación {2:0}%, velocidad +{3:0}%, aguante de monta +{4:0}%.",
                    (health(newTier) - 1f) * 100f, (damage(newTier) - 1f) * 100f,
                    reduction(newTier) * 100f, (speed(newTier) - 1f) * 100f,
                    (CreatureStaminaPolicy.TierMultiplier(newTier) - 1f) * 100f);
            Sadle saddle;
            // The appended maximum is read from the creature's data at the moment the text is
            // built.
            float max = ActualOrPotential(c, out saddle);
            // Reading an evolution description also queues the stamina advice.
            QueueAdvice();
            if (saddle == null && externalController != null && externalController(c)) return result + (ModLanguage.IsEnglish ?
                "\nIts external riding controller does not use TameMate's stamina pool." :
                "\nSu controlador de monta externo no usa la reserva de aguante de TameMate.");
            return result + string.Format(ModLanguage.IsEnglish ?
                "\nMaximum riding stamina: {0:0}." : "\nAguante máximo de monta: {0:0}.", max);
        }

        public static string AppendGuide(int chapter, string content) {
            // Only chapter 4 gains the stamina section; other chapters pass through unchanged.
            if (chapter != 4) return content;
            int language = ModLanguage.Index();
            // When the same base text arrives again for this language (compared by value), the
            // cached result is reused without another concatenation.
            if (GuideBase[language] == content && GuideResult[language] != null) return GuideResult[language];
            string addition = ModLanguage.IsEnglish ?
                "\n\n<b>Riding stamina and evolution (0.7.3)</b>\nDefault saddles use a body profile: agile 100, standard 140, heavy 180. Explicit non-default saddle values from other mods are retained. Tier multipliers: Feral x1, Alpha x1.2, Apex x1.4, Frostborn x1.6, Primal x1.8, Astral x2, Infernal x2.2, Ancestral x2.4, Cataclysmic x2.6, Supreme x2.8. Undead retains its base tier without another stamina multiplier.\nCompanion levels add 1% per level after level 1, up to +50%; each Stamina point multiplies capacity by another 5% of its level/tier capacity. Stars do not grant an extra stamina multiplier. Running, swimming and attack costs, hunger and native regeneration remain in effect. Evolution raises capacity without refilling spent stamina.\nA level-1 agile boar with no points has 100 as Feral, 120 as Alpha and 140 as Apex. Alpha also grants +35% tier health, +25% tier damage, 10% mitigation and +10% tier speed over Feral. This does not turn a boar into a higher-biome beast. Check the creature's hover for its actual or potential riding stamina. Unmounted NPC AI keeps Valheim's combat rules; this is the riding reserve." :
                "\n\n<b>Aguante de monta y evolución (0.7.3)</b>\nLas sillas con valor genérico usan el perfil corporal: ágil 100, equilibrado 140, pesado 180. Se respetan valores propios distintos de 100 de las sillas de otros mods. Multiplicadores por tier: Feral x1, Alpha x1.2, Apex x1.4, Frostborn x1.6, Primal x1.8, Astral x2, Infernal x2.2, Ancestral x2.4, Cataclysmic x2.6, Supreme x2.8. No-muerto conserva su tier base sin otro multiplicador de aguante.\nCada nivel de compañero después del 1 añade 1%, hasta +50%; cada punto de Aguante añade otro 5% de la capacidad de su nivel/tier. Las estrellas no multiplican de nuevo el aguante. Se conservan los costes de correr, nadar y atacar, el hambre y la regeneración nativa. Evolucionar aumenta el máximo sin rellenar lo ya gastado.\nUn jabalí ágil de nivel 1 sin puntos tiene 100 como Feral, 120 como Alpha y 140 como Apex. Alpha también aporta +35% de vida, +25% de daño, 10% de mitigación y +10% de velocidad del tier respecto a Feral. No convierte al jabalí en una bestia de otro bioma. Al apuntar ves su aguante de monta real o potencial. La IA sin jinete mantiene las reglas de combate de Valheim; esta es la reserva de monta.";
            // Overwrites this language's cache entry, so a changed base text replaces the earlier
            // one.
            GuideBase[language] = content;
            return GuideResult[language] = content + addition;
        }

        internal static void QueueAdvice() {
            // Every caller queues the same key with the same title and text.
            AdviceFeature.Queue("tamemate_stamina_073",
                ModLanguage.IsEnglish ? "Your companion's stamina" : "El aguante de tu compañero",
                ModLanguage.IsEnglish ?
                "Riding stamina now depends on body profile, tier, companion level and Stamina points. Generic bases are 100/140/180; explicit saddle values from other mods remain. A level-1 agile Feral boar has 100, Alpha 120 and Apex 140 before points. Alpha also improves tier health, damage, mitigation and speed. Evolution raises capacity without refilling spent stamina; running, swimming, attacking, hunger and regeneration still apply. Check F11, chapter 4, and creature hover information." :
                "El aguante de monta depende del perfil corporal, tier, nivel del compañero y puntos de Aguante. Las bases genéricas son 100/140/180; se respetan valores propios de las sillas de otros mods. Un jabalí ágil Feral de nivel 1 tiene 100, Alpha 120 y Apex 140 antes de puntos. Alpha también mejora vida, daño, mitigación y velocidad del tier. Evolucionar aumenta la capacidad sin rellenar lo gastado; correr, nadar, atacar, el hambre y la regeneración siguen contando. Consulta F11, capítulo 4, y la información al apuntar.",
                "tamemate_guide");
        }
    }

    [HarmonyPatch(typeof(Sadle), "Interact")]
    internal static class CreatureStaminaMountAdvice {
        [HarmonyPostfix]
        private static void Postfix(bool __result) {
            // Queues only when the interaction succeeded and a local player exists.
            if (__result && Player.m_localPlayer != null) CreatureStamina.QueueAdvice();
        }
    }

    public static class CreatureStaminaPolicy {
        /// <summary>
        /// Keeps a usable native value that differs from 100 by more than 0.01, so explicit saddle
        /// values from other mods survive. NaN, infinite, non-positive or generic-100 values fall
        /// back to the body profile. For example, size 1.2 gives 100, 2.5 gives 140 and 4 gives
        /// 180.
        /// </summary>
        public static float SpeciesBase(float nativeBase, float bodySize) {
            if (!float.IsNaN(nativeBase) && !float.IsInfinity(nativeBase) && nativeBase > 0f &&
                Math.Abs(nativeBase - 100f) > 0.01f) return nativeBase;
            return bodySize < 1.9f ? 100f : bodySize > 3.2f ? 180f : 140f;
        }
        /// <summary>
        /// Tiers 1..10 add 0.2 per step above tier 1, running from 1.0 up to 2.8. Any other value
        /// gives 1.
        /// </summary>
        public static float TierMultiplier(int tier) { return tier >= 1 && tier <= 10 ? 1f + 0.2f * (tier - 1) : 1f; }
        /// <summary>
        /// The four factors multiply. Level adds 1% per level above 1, capped at +50% from level
        /// 51. Each point adds 5% of the product, and negative points count as 0. For example, base
        /// 140, tier 2, level 11 and 4 points give 140 × 1.2 × 1.1 × 1.2 = 221.76.
        /// </summary>
        public static float Maximum(float speciesBase, int tier, int companionLevel, int points) {
            var level = 1f + Math.Min(50, Math.Max(1, companionLevel) - 1) * 0.01f;
            return speciesBase * TierMultiplier(tier) * level * (1f + Math.Max(0, points) * 0.05f);
        }
    }
}
