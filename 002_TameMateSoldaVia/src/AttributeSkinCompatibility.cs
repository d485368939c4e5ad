/*
 * When an optional skin plugin is loaded, rewires its per-frame visual update so tamed companions
 * can receive its skins. Install looks up the plugin's types and members by name. It compiles
 * delegates for the plugin's eligibility check, two prefab-filter config values, its prefab policy
 * and an active-skin test, then patches the visual component's Update with Transpiler. The
 * transpiler replaces the one eligibility call with VisualEligible, which keeps the plugin's own
 * answer for untamed creatures. If install fails, owns ends null, so OwnsSkin reports false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    // TameMate lets the optional Bridge show its skins on tamed companions.
    public static class AttributeSkinCompatibility
    {
        /// <summary>
        /// Includes non-public and static members, since the plugin's members are looked up
        /// regardless of visibility.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static Type visualType;
        private static MethodInfo eligible;
        private static Func<object, Character, bool> original;
        private static Func<object, string> allowed, excluded;
        private static Func<string, string, string, bool> prefabAllowed;
        private static Func<object, bool> owns;

        /// <summary>
        /// Compiles obj =&gt; ((type)obj).name.Value: it reads the named field on the cast instance
        /// and returns that field's Value property as a string.
        /// </summary>
        private static Func<object, string> ConfigGetter(Type type, string name)
        {
            ParameterExpression instance = Expression.Parameter(typeof(object));
            MemberExpression field = Expression.Field(Expression.Convert(instance, type), type.GetField(name, Flags));
            return Expression.Lambda<Func<object, string>>(Expression.Property(field, "Value"),
                instance).Compile();
        }
        public static void Install()
        {
            PluginInfo bridge;
            // Without the plugin, nothing is patched and every delegate stays null.
            if (!Chainloader.PluginInfos.TryGetValue("BrameRio.SeasonalSLSBridge", out bridge)) return;
            try
            {
                Assembly assembly = bridge.Instance.GetType().Assembly;
                Type plugin = assembly.GetType("SeasonalSLSBridge.Plugin", true);
                visualType = assembly.GetType("SeasonalSLSBridge.CreatureVisual", true);
                // Looked up by exact signature with a single Character parameter. The transpiler
                // uses this same MethodInfo to find the call it replaces.
                eligible = plugin.GetMethod("Eligible", Flags, null, new Type[] { typeof(Character) }, null);
                ParameterExpression plugged = Expression.Parameter(typeof(object));
                ParameterExpression candidate = Expression.Parameter(typeof(Character));
                // Calls the plugin's own eligibility method on the plugin instance; VisualEligible
                // uses this unchanged for untamed creatures.
                original = Expression.Lambda<Func<object, Character, bool>>(
                    Expression.Call(Expression.Convert(plugged, plugin), eligible, candidate),
                    plugged, candidate).Compile();
                allowed = ConfigGetter(plugin, "AllowedPrefabs");
                excluded = ConfigGetter(plugin, "ExcludedPrefabs");
                prefabAllowed = (Func<string, string, string, bool>)Delegate.CreateDelegate(
                    typeof(Func<string, string, string, bool>),
                    assembly.GetType("SeasonalSLSBridge.SeasonalPolicy", true).GetMethod("PrefabAllowed", Flags));
                UnaryExpression visual = Expression.Convert(plugged, visualType);
                UnaryExpression materialCollection = Expression.Convert(
                    Expression.Field(visual, visualType.GetField("_materials", Flags)), typeof(ICollection));
                // True when the component's _stopped flag is false and its _materials collection
                // holds at least one element.
                BinaryExpression hasSkin = Expression.AndAlso(
                    Expression.Not(Expression.Field(visual, visualType.GetField("_stopped", Flags))),
                    Expression.GreaterThan(Expression.Property(materialCollection, "Count"), Expression.Constant(0)));
                owns = Expression.Lambda<Func<object, bool>>(hasSkin, plugged).Compile();
                // The patch is applied only after every delegate VisualEligible needs has been
                // built, so an earlier failed lookup leaves Update unpatched.
                new Harmony("solrerex.tamemate.attribute-skins").Patch(
                    visualType.GetMethod("Update", Flags), null, null, new HarmonyMethod(typeof(AttributeSkinCompatibility), "Transpiler"));
                BepInEx.Logging.Logger.CreateLogSource("TameMate Attribute Skins")
                    .LogInfo("Bridge visual eligibility extended to companions; seasonal gameplay eligibility unchanged.");
            }
            catch (Exception e) { owns = null; BepInEx.Logging.Logger.CreateLogSource("TameMate Attribute Skins").LogWarning("Optional skin integration unavailable: " + e.GetBaseException().Message); }
        }
        public static bool VisualEligible(object plugin, Character creature)
        {
            // Null or untamed creatures defer to the plugin's own rule.
            if (creature == null || !creature.IsTamed()) return original(plugin, creature);
            // Tamed creatures are refused if dead, a player, a boss or a trader. Otherwise only
            // the plugin's current allow and exclude prefab lists decide.
            if (creature.IsDead() || creature.IsPlayer() || creature.IsBoss() || creature.GetComponent<Trader>() != null) return false;
            return prefabAllowed(Utils.GetPrefabName(creature.gameObject), allowed(plugin), excluded(plugin));
        }
        public static bool OwnsSkin(Character creature)
        {
            if (owns == null || creature == null) return false;
            Component visual = creature.GetComponent(visualType);
            // True only when the creature has the visual component and that component currently
            // holds materials and is not stopped.
            return visual != null && owns(visual);
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int count = 0;
            // Both call and callvirt forms are matched. The static replacement consumes the same
            // stack, plugin instance then Character, as its two parameters.
            foreach (CodeInstruction instruction in list)
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, eligible))
                { instruction.opcode = OpCodes.Call; instruction.operand = typeof(AttributeSkinCompatibility).GetMethod("VisualEligible"); count++; }
            // Exactly one replaced call is required. Zero or several throws, which surfaces
            // through Patch inside Install's try, so the catch logs the problem and clears owns.
            if (count != 1) throw new InvalidOperationException("Bridge visual eligibility boundary changed.");
            return list;
        }
    }
}
