/*
 * Bootstraps the mod. Awake sets up localization, stamina and config, starts several static
 * engines, applies Harmony patches class by class, registers a console command and attaches
 * runtime components to the plugin's own GameObject. It then logs installed mods, registers save
 * keys with an optional external API and starts the API bridge. Start applies the current
 * difficulty preset after Awake has finished. OnDestroy removes the patches and clears the static
 * Instance. PortablePalsIntegration writes its results through the shared static Log.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Reflection;
using UnityEngine;
using TMPro;
using TameMate.SoldaVia;
using Object = UnityEngine.Object;
#pragma warning disable 1591

namespace TameMate {
// =============================================================================
// Plugin
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[BepInDependency("mitsu.worldcataclysms", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("marc.valheim.crimsonblood", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WackyMole.EpicMMOSystem", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WackyMole-WackyEpicMMOSystem", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("RustyMods.Seasonality", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("RustyMods-Seasonality", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("BrameRio.SeasonalSLSBridge", BepInDependency.DependencyFlags.SoftDependency)]
// Módulos opcionales por familia/bioma: leen nombres sin dependencia dura.
[BepInDependency("Therzie.Warfare", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Therzie.Armory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Therzie.Monstrum", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("TaegukGaming.BiomeLords", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Skarif.RideOnTroll", BepInDependency.DependencyFlags.SoftDependency)]           // Ride on Troll
[BepInDependency("shudnal.MyLittleUI", BepInDependency.DependencyFlags.SoftDependency)]            // Status effect bars
[BepInDependency("marlthon.OdinShip", BepInDependency.DependencyFlags.SoftDependency)]             // Drakkar naval road
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]      // Epic Loot
[BepInDependency("vapok.mods.shieldmebruh", BepInDependency.DependencyFlags.SoftDependency)]        // Shield Me Bruh
[BepInDependency("MilkyTeam.EliteCreaturesPack", BepInDependency.DependencyFlags.SoftDependency)]   // Elite Creatures Pack
[BepInDependency("xtav1m.BetterTames", BepInDependency.DependencyFlags.SoftDependency)]             // Better Tames
[BepInDependency("Ygg.BetterRiding", BepInDependency.DependencyFlags.SoftDependency)]               // Better Riding
[BepInDependency("velratec.cofrefijo", BepInDependency.DependencyFlags.SoftDependency)]      // Portable Saddlebag
[BepInDependency("velratec.regresoalcadaver", BepInDependency.DependencyFlags.SoftDependency)] // Never Die Again
[BepInDependency("velratec.mesadetrabajo", BepInDependency.DependencyFlags.SoftDependency)]  // Crafting Tables
[BepInDependency("velratec.crafteoportandas", BepInDependency.DependencyFlags.SoftDependency)] // Crafting on Cart
[NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Patch)]
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "solrerex.tamemate";
    public const string Name = "TameMate";
    public const string Version = "0.7.45";
    internal static Plugin Instance;
    internal static ManualLogSource Log;
    private Harmony harmony;
    void Awake() {
        // These first two calls run before Instance and Log are assigned, so anything they reach
        // sees both still null on first load.
        ModLanguage.Configure(Config, TameHoverPatch.InvalidateCache);
        CreatureStamina.Configure(typeof(Plugin));
        // Assigned before config binding and engine initialisation so those later steps can use
        // Plugin.Log.
        Instance = this; Log = Logger;
        TameMateConfig.Bind(Config);
        CompactQolEngine.Init(Config);
        DifficultyManager.Init();
        SkillsEngine.Init();
        EvolutionItems.Init();
        BiomeProgressionGate.Init();
        OceanBossEngine.Init();
        // The plugin Guid is the Harmony id, so UnpatchSelf in OnDestroy removes only patches made
        // under this id.
        harmony = new Harmony(Guid);
        // Patch per type so failures in one patch class don’t abort the others.
        int patchedClasses = 0;
        // Every type in the assembly is processed, not only patch classes. Types without patch
        // attributes yield a null or empty result and are not counted. If three classes patch and
        // a fourth throws, the log reports 3 and logs an error for the fourth.
        foreach (Type t in typeof(Plugin).Assembly.GetTypes()) {
            try {
                var res = harmony.CreateClassProcessor(t).Patch();
                if (res != null && res.Count > 0) patchedClasses++;
            } catch (Exception e) { Logger.LogError(string.Format(ModLanguage.Text("Error aplicando parche Harmony en {0}: {1}"), t.FullName, e)); }
        }
        Logger.LogInfo(string.Format(ModLanguage.Text("TameMate: {0} clases de parches Harmony aplicadas correctamente."), patchedClasses));
        CommandManager.Instance.AddConsoleCommand(new TameMateCommand());
        // Components added to the plugin's GameObject share its lifetime and are destroyed with
        // it.
        gameObject.AddComponent<CompanionRuntime>();
        gameObject.AddComponent<CommandWheel>();
        gameObject.AddComponent<WhistleAudio>();
        gameObject.AddComponent<CataclysmIntegration>();
        gameObject.AddComponent<MountedCombat>();
        gameObject.AddComponent<MountedLootCollector>();
        gameObject.AddComponent<MountedCameraController>();
        gameObject.AddComponent<BloodMoonManager>();
        gameObject.AddComponent<CompanionTeleport>();
        gameObject.AddComponent<TameMateGuidebook>();
        CompatibilityAudit.LogInstalledMods();
        // PortablePals (Pal Stones): conserva los ZDO de TameMate entre guardados.
        PortablePalsIntegration.RegisterKeys();
        // API Bridge.
        PelroliaBridge.Init(harmony);
        Logger.LogInfo(ModLanguage.Text("TameMate 0.7.45 cargado. Companion & Riding Overhaul activo."));
    }
    // Awake has already run DifficultyManager.Init by this point, so the preset is applied to an
    // initialised manager.
    void Start() { DifficultyManager.ApplyDifficultyPreset(DifficultyManager.Current,false); }
    // The null-conditional covers an Awake that threw before the Harmony instance was created.
    void OnDestroy() { harmony?.UnpatchSelf(); Instance = null; }
}
#pragma warning restore 1591
/// <summary>
/// Soporte para PortablePals (Pal Stones): registra en su API las decenas de claves
/// ZDO que TameMate guarda en el companion para que sobrevivan exactamente entre
/// guardados. Opcional: solo se ejecuta si PortablePals está instalado.
/// </summary>
internal static class PortablePalsIntegration {
    /// <summary>
    /// Set before any lookup, so a second call returns at once even if the first found no API and
    /// registered nothing.
    /// </summary>
    private static bool registered;
    internal static void RegisterKeys() {
        if (registered) return; registered = true;
        // Resolved by name through reflection, so the mod needs no compile-time reference. A null
        // result means the API is absent and registration ends silently.
        Type api = AccessTools.TypeByName("PortablePals.API");
        if (api == null) return;
        // Only an overload taking exactly one string parameter matches. Any other signature
        // returns null and ends registration.
        var m = AccessTools.Method(api, "AddZDOToSavedValues", new[] { typeof(string) });
        if (m == null) return;
        string[] keys = {
            // Progresión y mando.
            "tm_level", "tm_xp", "tm_points",
            "tm_owner", "tm_group", "tm_order", "tm_stance", "tm_target", "tm_home",
            "tm_recover_until", "tm_patrol_leg", "tm_formation", "tm_follow_distance", "tm_command_active",
            // Estadísticas y evolución.
            "tm_stat_health", "tm_stat_stamina", "tm_stat_damage", "tm_stat_defense",
            "tm_stat_speed", "tm_stat_food", "tm_tier_override",
            "TM_IsUndead", "tm_buff_necro_fury", "tm_buff_spectral_veil",
            // Inventario.
            "items", "addedDefaultItems", "tm_saddlebags",
            // Equipment slots.
            "tm_eq_right", "tm_eq_left", "tm_eq_helm", "tm_eq_chest", "tm_eq_legs", "tm_eq_shoulder"
        };
        // n counts only successful calls. The method is static, so Invoke gets a null target. Each
        // key is tried on its own, so one throwing key is logged and skipped while the rest still
        // register. If two keys fail, the final log reports the list length minus two.
        int n = 0;
        foreach (string k in keys) {
            try { m.Invoke(null, new object[] { k }); n++; }
            catch (Exception e) { Plugin.Log.LogWarning(ModLanguage.Text("No se pudo registrar la clave ZDO '") + k + "' en PortablePals: " + e.Message); }
        }
        Plugin.Log.LogInfo(string.Format(ModLanguage.Text("PortablePals detectado: {0} claves ZDO de TameMate registradas para conservación en Pal Stones."), n));
    }
}

}
