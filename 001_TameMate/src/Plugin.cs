/*
 * BepInEx entry point. It declares a hard dependency on Jotunn and a set of soft dependencies, so
 * those plugins load first when installed, and requires every client to run the same version down
 * to the patch level. Awake binds the configuration, initialises the static engines, applies the
 * Harmony patches one type at a time, registers the console command and adds the runtime
 * MonoBehaviours to the plugin's GameObject. Start applies the current difficulty preset once
 * every Awake has run, and OnDestroy removes the patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace TameMate
{
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [BepInDependency("solrerex.worldcataclysms", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("marc.valheim.crimsonblood", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("WackyMole.EpicMMOSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("WackyMole-WackyEpicMMOSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RustyMods.Seasonality", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RustyMods-Seasonality", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightMods.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TheLionCid.SeasonalSLSBridge", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Therzie.Warfare", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Therzie.Armory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Therzie.Monstrum", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TaegukGaming.BiomeLords", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Skarif.RideOnTroll", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.MyLittleUI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("marlthon.OdinShip", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("vapok.mods.shieldmebruh", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MilkyTeam.EliteCreaturesPack", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("xtav1m.BetterTames", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Ygg.BetterRiding", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("velratec.cofrefijo", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("velratec.regresoalcadaver", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("velratec.mesadetrabajo", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("velratec.crafteoportandas", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // The GUID is also the Harmony ID, so UnpatchSelf removes only patches made under this ID.
        public const string Guid = "solrerex.tamemate";
        public const string Name = "TameMate";
        public const string Version = "0.7.1";

        // Static handles set in Awake so other classes can reach the plugin and its logger;
        // Instance is cleared in OnDestroy.
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Configuration is bound before anything else, because components added below, such as
            // MountedLootCollector, read TameMateConfig entries.
            TameMateConfig.Bind(Config);
            CompactQolEngine.Init(Config);
            DifficultyManager.Init();
            SkillsEngine.Init();
            EvolutionItems.Init();
            BiomeProgressionGate.Init();
            OceanBossEngine.Init();

            // Patches each type separately rather than all at once, so an exception in one patch
            // class is logged and the other types are still patched. GetTypes also returns nested
            // types, which is how the private patch classes are reached.
            harmony = new Harmony(Guid);
            int patchedClasses = 0;
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                try
                {
                    List<MethodInfo> patched = harmony.CreateClassProcessor(type).Patch();
                    // Counts only types where at least one method was patched; types without
                    // Harmony attributes return no methods.
                    if (patched != null && patched.Count > 0)
                    {
                        patchedClasses++;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(string.Format("Error aplicando parche Harmony en {0}: {1}", type.FullName, ex));
                }
            }
            Logger.LogInfo(string.Format("TameMate: {0} clases de parches Harmony aplicadas correctamente.", patchedClasses));

            CommandManager.Instance.AddConsoleCommand(new TameMateCommand());

            // These components live on the plugin's own GameObject, so their Update loops run for
            // as long as the plugin exists.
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
            PortablePalsIntegration.RegisterKeys();
            // The bridge gets the same Harmony instance, so any patches it makes through it carry
            // the plugin GUID and are removed by UnpatchSelf.
            PelroliaBridge.Init(harmony);

            Logger.LogInfo("TameMate " + Version + " cargado. Companion & Riding Overhaul activo.");
        }

        private void Start()
        {
            // Start runs after every Awake, so the preset is applied only once configuration and
            // initialisation have finished.
            DifficultyManager.ApplyDifficultyPreset(DifficultyManager.Current, false);
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake never created the Harmony instance.
            harmony?.UnpatchSelf();
            Instance = null;
        }
    }
}
