/*
 * Bridges to the WorldCataclysms mod by reflection and applies its current event to tamed
 * creatures and to the local player. A MonoBehaviour ticks once per second and calls Resolve,
 * which reads the manager's Phase and EventType. While an event is set, each tick buffs the player
 * when a wisp is active and drains saddle stamina from ridden tamed creatures. ActiveEvent is
 * shared static state: its setter notifies SpecialTiers, and SpeedMultiplier, Describe and
 * HealingMultiplier read it. The Heal prefix at the end scales every Character.Heal call by
 * HealingMultiplier.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TameMate;

/// <summary>
/// WorldCataclysms es la fuente de verdad para sus eventos: el bridge los
/// lee en tiempo real y aplica penalizaciones compatibles.
/// </summary>
internal sealed class CataclysmIntegration : MonoBehaviour {
    private static readonly MethodInfo UseStaminaMethod = AccessTools.Method(
        typeof(Sadle), "UseStamina");
    /// <summary>
    /// The delegate is built once. It is null if UseStamina is not found, and the call site uses
    /// ?.Invoke, so in that case the saddle drain is simply skipped.
    /// </summary>
    private static readonly Action<Sadle, float> s_useStamina = UseStaminaMethod != null
        ? AccessTools.MethodDelegate<Action<Sadle, float>>(UseStaminaMethod)
        : null;
    /// <summary>
    /// The manager instance and its property handles are filled lazily by Resolve; an exception
    /// clears the manager so that the next Resolve looks everything up again.
    /// </summary>
    private static object manager;
    private static PropertyInfo phaseProperty, eventProperty;
    private static string activeEvent = "";
    internal static string ActiveEvent {
        get => activeEvent;
        private set {
            activeEvent = value;
            // EventChanged receives every assignment, even an unchanged value; while penalties are
            // off, it gets "" once per tick.
            TameMate.SoldaVia.SpecialTiers.EventChanged(value);
        }
    }
    /// <summary>
    /// Status effects are matched by the stable hash of their names, which is the key SEMan uses.
    /// </summary>
    private static readonly int WetHash = "Wet".GetStableHashCode();
    private static readonly int ColdHash = "Cold".GetStableHashCode();
    private static readonly int FreezingHash = "Freezing".GetStableHashCode();
    private static readonly int BurningHash = "Burning".GetStableHashCode();
    private static readonly int PoisonHash = "Poison".GetStableHashCode();
    /// <summary>
    /// This throttle is static, so all instances share one half-second limit on Resolve, while
    /// nextTick is kept separately by each component.
    /// </summary>
    private static float nextResolve;
    private float nextTick;

    private void Update() {
        if (Time.time < nextTick) {
            return;
        }
        // Every amount below is applied once per one-second tick, so a wisp gives 4.5 stamina, 1.5
        // health and 3 eitr per second.
        nextTick = Time.time + 1f;
        Resolve();
        // Resolve runs before this check, so the end of an event is noticed on the same tick.
        if (string.IsNullOrEmpty(ActiveEvent)) {
            return;
        }
        Player player = Player.m_localPlayer;
        bool wispActive = player != null && !player.IsDead()
            && CompactQolEngine.IsWispActiveOnPlayer(player);
        if (wispActive) {
            player.AddStamina(4.5f);
            if (player.GetHealth() < player.GetMaxHealth()) {
                player.Heal(1.5f, false);
            }
            if (player.GetMaxEitr() > 0f) {
                player.AddEitr(3f);
            }
            var playerSe = player.GetSEMan();
            if (playerSe != null) {
                if (playerSe.HaveStatusEffect(FreezingHash)) {
                    playerSe.RemoveStatusEffect(FreezingHash, true);
                }
                if (playerSe.HaveStatusEffect(BurningHash)) {
                    playerSe.RemoveStatusEffect(BurningHash, true);
                }
                if (playerSe.HaveStatusEffect(PoisonHash)) {
                    playerSe.RemoveStatusEffect(PoisonHash, true);
                }
            }
        }
        foreach (Character character in Character.GetAllCharacters()) {
            // Bosses, creatures this client does not own, and creatures indoors are left
            // untouched.
            if (!character || !character.IsTamed() || character.IsBoss() || !character.IsOwner()
                || Character.InInterior(character.transform.position)) {
                continue;
            }
            // During an aurora, tamed creatures heal 0.75 per second and skip both the wisp heal
            // and the saddle drain.
            if (ActiveEvent == "MagicalAurora") {
                character.Heal(0.75f, false);
                continue;
            }
            bool protectedByWisp = wispActive && CompactQolEngine.IsProtectedByWisp(character);
            if (protectedByWisp && character.GetHealth() < character.GetMaxHealth()) {
                character.Heal(1.5f, false);
            }
            Tameable tameable = character.GetComponent<Tameable>();
            Sadle sadle = tameable ? tameable.m_saddle : null;
            if (sadle && sadle.HaveValidUser()) {
                // Stamina drains per second by event: 6 in a hurricane, 4 in a blizzard, 3 in
                // toxic fog or a meteor shower, and 1 in any other event. With a wisp, the
                // hurricane drain falls to 1.5.
                float drain = ActiveEvent == "Hurricane" ? 6f : ActiveEvent == "Blizzard" ? 4f
                    : ActiveEvent == "ToxicFog" ? 3f : ActiveEvent == "MeteorShower" ? 3f : 1f;
                if (protectedByWisp) {
                    drain *= 0.25f;
                }
                s_useStamina?.Invoke(sadle, drain);
            }
        }
    }

    private static void Resolve() {
        // If the config option is off or WorldCataclysms is absent, the event is cleared on every
        // call.
        if (!TameMateConfig.CataclysmPenalties.Value || !CompatibilityAudit.HasWorldCataclysms) {
            ActiveEvent = "";
            return;
        }
        if (Time.time < nextResolve) {
            return;
        }
        nextResolve = Time.time + 0.5f;
        try {
            // If the type is not found, manager stays null and the lookup repeats on every
            // resolve; the null property handles then yield a null phase, which gives an empty
            // event.
            if (manager == null) {
                Type type = Type.GetType("WorldCataclysms.Core.WorldEventManager, WorldCataclysms");
                manager = type?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null);
                phaseProperty = type?.GetProperty("Phase", BindingFlags.Public | BindingFlags.Instance);
                eventProperty = type?.GetProperty("EventType", BindingFlags.Public | BindingFlags.Instance);
            }
            string phase = phaseProperty?.GetValue(manager, null)?.ToString();
            // The Warning phase counts as active, so the penalties already start while an event is
            // only announced.
            ActiveEvent = phase == "Active" || phase == "Warning"
                ? eventProperty?.GetValue(manager, null)?.ToString() ?? ""
                : "";
        } catch {
            ActiveEvent = "";
            manager = null;
        }
    }

    internal static float SpeedMultiplier(Character c) {
        if (!c || string.IsNullOrEmpty(ActiveEvent) || Character.InInterior(c.transform.position)) {
            return 1f;
        }
        // An event not listed here, such as MagicalAurora, leaves the speed unchanged.
        float value = ActiveEvent switch {
            "Hurricane" => 0.7f,
            "Blizzard" => 0.68f,
            "ToxicFog" => 0.84f,
            "MeteorShower" => 0.88f,
            "Tsunami" => 0.78f,
            "Thunderstorm" => 0.9f,
            _ => 1f
        };
        if (value < 1f && CompactQolEngine.IsProtectedByWisp(c)) {
            // The wisp removes 75% of the slowdown, so a hurricane's 0.7 becomes 0.7 + 0.3 × 0.75
            // = 0.925.
            value = Mathf.Lerp(value, 1f, 0.75f);
        }
        return value;
    }

    internal static string Describe(Character c) {
        if (string.IsNullOrEmpty(ActiveEvent)) {
            return "";
        }
        if (Character.InInterior(c.transform.position)) {
            return "WorldCataclysms: protegido";
        }
        if (CompactQolEngine.IsProtectedByWisp(c)) {
            return "Luz Guía (Wisp): debufos de " + ActiveEvent + " mitigados (-75%)";
        }
        return ActiveEvent switch {
            "Hurricane" => "Huracán: control y resistencia reducidos",
            "Blizzard" => "Ventisca: frío y movimiento reducido",
            "ToxicFog" => "Niebla tóxica: sin regeneración",
            "MeteorShower" => "Calor extremo: recuperación reducida",
            "Tsunami" => "Maremoto: arrastre y agotamiento",
            "Thunderstorm" => "Tormenta: mojado y vulnerable a rayos",
            "MagicalAurora" => "Aurora: calma y recuperación",
            _ => ActiveEvent
        };
    }

    internal static float HealingMultiplier(Character c) {
        // Untamed characters, including players, always get 1, so their healing is never scaled.
        if (!c || !c.IsTamed() || string.IsNullOrEmpty(ActiveEvent) ||
            Character.InInterior(c.transform.position)) {
            return 1f;
        }
        float value = 1f;
        if (ActiveEvent == "ToxicFog") {
            value = 0f;
        } else if (ActiveEvent == "Blizzard" || ActiveEvent == "MeteorShower") {
            value = 0.25f;
        }
        if (value < 1f && CompactQolEngine.IsProtectedByWisp(c)) {
            // The wisp removes 85% of the cut: toxic fog's 0 becomes 0.85, and a blizzard's 0.25
            // becomes 0.25 + 0.75 × 0.85 = 0.8875.
            value = Mathf.Lerp(value, 1f, 0.85f);
        }
        return value;
    }

}

[HarmonyPatch(typeof(Character), "Heal")]
internal static class CataclysmHealPatch {
    private static void Prefix(Character __instance, ref float hp) {
        // The prefix rewrites the hp argument before the original Heal runs, so the self-feeding
        // and wisp heals are scaled as well. For example, a 1.5 wisp heal on a protected creature
        // in toxic fog lands as 1.275.
        hp *= CataclysmIntegration.HealingMultiplier(__instance);
    }
}
