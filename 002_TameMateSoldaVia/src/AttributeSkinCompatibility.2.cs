/*
 * When one specific optional plugin is loaded, Install finds its types by reflection and compiles
 * delegates for its eligibility method, two config values, a static prefab policy and a
 * visual-state check. It then patches the visual's Update so that its one eligibility call goes to
 * VisualEligible. VisualEligible keeps the plugin's own rule for creatures that are not tamed and
 * applies only the prefab filter and a few exclusions to tamed ones. OwnsSkin lets other code ask
 * whether a creature's visual component is active. If any step of Install throws, owns is cleared
 * and OwnsSkin returns false.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace TameMate.SoldaVia
{
    /// <summary>Keeps native Seasonal skins aligned after attribute promotions while leaving
    /// seasonal gameplay untouched.</summary>
    public static class AttributeSkinCompatibility
    {
        /// <summary>
        /// Covers public and non-public, instance and static members for every lookup below.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static Type visualType;
        private static MethodInfo eligible;
        /// <summary>
        /// Install fills these in before the patch is applied at its end, so the patched call site
        /// only runs once they are set.
        /// </summary>
        private static Func<object, Character, bool> original;
        private static Func<object, string> allowed, excluded;
        private static Func<string, string, string, bool> prefabAllowed;
        private static Func<object, bool> owns;

        /// <summary>
        /// Compiles a getter that casts the plugin object, reads the named field and returns that
        /// field's Value property; if the property is not a string, building the expression throws
        /// and Install's catch handles it.
        /// </summary>
        private static Func<object, string> ConfigGetter(Type type, string name)
        {
            ParameterExpression plugin = Expression.Parameter(typeof(object));
            MemberExpression config = Expression.Field(Expression.Convert(plugin, type), type.GetField(name, Flags));
            MemberExpression value = Expression.Property(config, "Value");
            return Expression.Lambda<Func<object, string>>(value, plugin).Compile();
        }

        public static void Install()
        {
            PluginInfo info;
            // When the plugin is absent nothing is set, so OwnsSkin keeps returning false.
            if (!Chainloader.PluginInfos.TryGetValue("ModAuthor.SeasonalSLSBridge", out info)) return;
            try
            {
                Assembly assembly = info.Instance.GetType().Assembly;
                // GetType with true throws on a missing type, which sends control to the catch.
                Type pluginType = assembly.GetType("SeasonalSLSBridge.Plugin", true);
                visualType = assembly.GetType("SeasonalSLSBridge.CreatureVisual", true);
                eligible = pluginType.GetMethod("Eligible", Flags, null, new Type[] { typeof(Character) }, null);
                ParameterExpression plugin = Expression.Parameter(typeof(object)),
                    character = Expression.Parameter(typeof(Character));
                // Compiled call of the plugin's own Eligible on its instance, which VisualEligible
                // still uses for creatures that are not tamed.
                original = Expression.Lambda<Func<object, Character, bool>>(
                    Expression.Call(Expression.Convert(plugin, pluginType), eligible, character), plugin, character).Compile();
                allowed = ConfigGetter(pluginType, "AllowedPrefabs");
                excluded = ConfigGetter(pluginType, "ExcludedPrefabs");
                // CreateDelegate needs a static method of exactly (string, string, string)
                // returning bool, and throws otherwise.
                prefabAllowed = (Func<string, string, string, bool>)Delegate.CreateDelegate(
                    typeof(Func<string, string, string, bool>),
                    assembly.GetType("SeasonalSLSBridge.SeasonalPolicy", true).GetMethod("PrefabAllowed", Flags));
                UnaryExpression visual = Expression.Convert(plugin, visualType);
                // The materials field is viewed as ICollection only to read its Count.
                UnaryExpression materials = Expression.Convert(Expression.Field(visual, visualType.GetField("_materials", Flags)), typeof(System.Collections.ICollection));
                BinaryExpression alive = Expression.AndAlso(Expression.Not(Expression.Field(visual, visualType.GetField("_stopped", Flags))),
                    Expression.GreaterThan(Expression.Property(materials, "Count"), Expression.Constant(0)));
                // True when the visual is not stopped and holds at least one material.
                owns = Expression.Lambda<Func<object, bool>>(alive, plugin).Compile();
                new Harmony("solrerex.tamemate.attribute-skins").Patch(visualType.GetMethod("Update", Flags),
                    transpiler: new HarmonyMethod(typeof(AttributeSkinCompatibility), "Transpiler"));
                BepInEx.Logging.Logger.CreateLogSource("TameMate Attribute Skins").LogInfo(
                    "Bridge visual eligibility extended to companions; seasonal gameplay eligibility unchanged.");
            }
            catch (Exception exception)
            {
                // Clearing owns makes OwnsSkin report false even if other delegates were already
                // compiled.
                owns = null;
                BepInEx.Logging.Logger.CreateLogSource("TameMate Attribute Skins").LogWarning(
                    "Optional skin integration unavailable: " + exception.GetBaseException().Message);
            }
        }

        public static bool VisualEligible(object plugin, Character creature)
        {
            // Null or untamed creatures go to the plugin's unchanged rule.
            if (creature == null || !creature.IsTamed()) return original(plugin, creature);
            // Tamed players, bosses, traders and dead creatures never get the visual.
            if (creature.IsDead() || creature.IsPlayer() || creature.IsBoss()
                || creature.GetComponent<Trader>() != null) return false;
            // Config strings are read on each call, so edits to the plugin's allow and exclude
            // lists apply right away.
            return prefabAllowed(Utils.GetPrefabName(creature.gameObject), allowed(plugin), excluded(plugin));
        }

        public static bool OwnsSkin(Character creature)
        {
            // Also covers Install never having run or having failed, since owns stays null.
            if (owns == null || creature == null) return false;
            Component visual = creature.GetComponent(visualType);
            return visual != null && owns(visual);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && object.Equals(instruction.operand, eligible))
                {
                    // Both call forms become a static call; the stack already holds the plugin
                    // instance then the character, which matches VisualEligible(object,
                    // Character).
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(AttributeSkinCompatibility).GetMethod("VisualEligible");
                    replaced++;
                }
            // Exactly one call site must match; zero or several throw, so the target method is not
            // rewritten on an unexpected layout.
            if (replaced != 1) throw new InvalidOperationException("Bridge visual eligibility boundary changed.");
            return code;
        }
    }
}
