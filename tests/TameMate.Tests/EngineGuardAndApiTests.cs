/*
 * Drives a shared game host to check that the engine survives broken state, and checks that names
 * looked up by string exist. EngineGuardTests builds each broken state directly in the world: a
 * scene object that lost its ZDO, a floating object with no network view, and a missing zone
 * system and game. It then runs the host and reads only the log text written after a mark it took
 * first. It also registers an RPG capability provider and compares the F10 codex screen before and
 * after. CallerApiTests resolves every row of a lookup table the way its caller does, checks any
 * delegate or field type the row gives, and reports all failures in one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TameMate.Host;
using TameMate.Lineages;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Engine guards (no verb makes their broken state, so the test makes it in the world) and a Lineages registry.
    [Collection("Host")]
    public class EngineGuardTests
    {
        /// <summary>
        /// Comes from the Host collection fixture, so every test in that collection drives the same
        /// running game and sees what earlier tests left behind. That is why each test here
        /// restores or destroys whatever it changes.
        /// </summary>
        private readonly HostSession host;

        /// <summary>
        /// xUnit hands in the collection's one fixture. The constructor runs once per test, but the
        /// session it reads is the same object every time.
        /// </summary>
        public EngineGuardTests(HostFixture fixture) { host = fixture.Session; }

        /// <summary>
        /// Returns only the transcript written after mark. If 1,200 characters were logged before a
        /// test, Since(1200) holds just that test's output, so a line logged by an earlier test
        /// cannot satisfy an assertion here.
        /// </summary>
        private string Since(int mark) => host.Transcript.Substring(mark);

        /// <summary>
        /// The three blocks run in order in one session, and each cleans up its own objects so the
        /// next starts from a working world.
        /// </summary>
        [Fact]
        public void TheGuardsKeepTheGameRunningThroughBrokenState()
        {
            // Taken once before all three blocks, so every later Since(mark) covers the
            // stale-view, floating and missing-system checks together.
            int mark = host.Transcript.Length;
            // A view destroyed after losing its ZDO stays in the scene: the next frame's RemoveObjects fails on it,
            // 002's finalizer purges the stale entry, keeps the world record and says so.
            GameObject stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), new Vector3(0f, 0f, 40f), Quaternion.identity);
            // The prefab's network view; its ZDO is read before the reset below leaves the view
            // without one.
            ZNetView view = stone.GetComponent<ZNetView>();
            // Held so the test can still ask the scene for the instance and destroy the world
            // record after the view has let go of it.
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            // Unity destroys the object at the end of the frame, not here, so the broken entry
            // first shows up on the tick below.
            UnityEngine.Object.Destroy(stone);
            // One tick runs a frame. The guard must turn the failure into log lines, so no
            // exception text may reach the command's output.
            Assert.DoesNotContain("Exception", host.Run("tick"));
            // Null shows the stale registration was dropped from the scene.
            Assert.Null(ZNetScene.instance.FindInstance(zdo));
            // The message names the ZDO by its uid, which ties it to this object and not to some
            // other stale one.
            Assert.Contains("TameMate 0.7.37: recovered stale scene registration; ZDO=" + zdo.m_uid, Since(mark));
            // The count must read 1, for the one view broken above; a second stale object left in
            // the shared scene would change the number and fail this check.
            Assert.Contains("TameMate 0.7.37: recovered 1 invalid scene reference(s) after RemoveObjects failed.", Since(mark));
            // The guard keeps the world record, so the test removes it itself to leave the shared
            // world as it found it.
            ZDOMan.instance.DestroyZDO(zdo);

            // A floating object without a network view: Lineages defers the terrain check and warns once.
            var floater = new GameObject("TM_FloatProbe");
            // The bare object has no ZNetView, which is the state the Lineages guard defers on.
            Floating floating = floater.AddComponent<Floating>();
            // TerrainCheck is not public, so Harmony's AccessTools finds it by name and reflection
            // calls it.
            MethodInfo terrain = AccessTools.Method(typeof(Floating), "TerrainCheck");
            // Called twice on purpose: the second call checks that the warning is not repeated.
            terrain.Invoke(floating, null);
            terrain.Invoke(floating, null);
            // Single rather than Contains proves that the warning appears exactly once for the two
            // calls.
            Assert.Single(Regex.Matches(Since(mark), "Floating.TerrainCheck deferred: object='TM_FloatProbe'"));
            // Removed so the probe does not linger in the shared scene.
            UnityEngine.Object.Destroy(floater);

            // No zone system: a ground-checking tail skips its update; no game: a new portal is not registered.
            FieldInfo zones = AccessTools.Field(typeof(ZoneSystem), "s_instance");
            // Game.instance is reached as a property; SetValue below needs it to have a setter, of
            // any visibility.
            PropertyInfo game = AccessTools.Property(typeof(Game), "instance");
            // Both originals are kept before anything is nulled, so the finally block restores
            // exactly these objects.
            object zoneSystem = zones.GetValue(null), running = game.GetValue(null);
            // Created before the try, so finally can always destroy its object.
            var tail = new GameObject("TM_TailProbe").AddComponent<Tail>();
            // Stays null if creation never runs or throws, so finally only destroys a portal that
            // exists.
            ZDO portal = null;
            try
            {
                // From here until finally, code that reaches for the zone system or the game finds
                // null.
                zones.SetValue(null, null);
                game.SetValue(null, null);
                // No assertion follows: this step passes only if the call returns without throwing
                // while no zone system exists.
                tail.CustomLateUpdate(0.1f);
                // The prefab name is turned into its stable hash, the form CreateNewZDO takes for
                // a prefab, and the ZDO is placed where the stone was.
                portal = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 0f, 40f), "portal_wood".GetStableHashCode());
                // Checks the guard on portal registration: with no game, the new ZDO must not
                // appear among the portals.
                Assert.DoesNotContain(portal, ZDOMan.instance.GetPortals());
            }
            finally
            {
                // Restored in finally, so a failed assertion above still leaves the shared game
                // with its zone system and game for later tests.
                zones.SetValue(null, zoneSystem);
                game.SetValue(null, running);
                UnityEngine.Object.Destroy(tail.gameObject);
                // Only the portal made above is destroyed; a null here means creation never ran or
                // threw.
                if (portal != null) ZDOMan.instance.DestroyZDO(portal);
            }
        }

        // A provider that gives the player full companion affinity.
        private sealed class AffinityProvider : IRpgCapabilityProvider
        {
            /// <summary>
            /// The finally block of the codex test passes this same id to UnregisterProvider. The
            /// two strings must stay equal, or the provider would stay registered for later tests.
            /// </summary>
            public string ProviderId => "tests.affinity";
            public string DisplayName => "Tests";
            public string Version => "1";
            public bool IsAvailable => true;
            public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.CreatureScaling;
            /// <summary>
            /// Adds one valid CompanionAffinity measurement on the permanent-progression layer,
            /// tagged with this provider's id. The equipment and temporary collectors add nothing,
            /// so any change the codex shows comes from this single measurement.
            /// </summary>
            public void CollectPermanentCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination)
                => destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.CompanionAffinity, InformationLayer.PermanentProgression, 5f, 1f, "Rank", ProviderId, "Rank"));
            public void CollectEquipmentCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination) { }
            public void CollectTemporaryCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination) { }
        }

        /// <summary>
        /// Opens the codex, shows the Identidad tab, captures the whole screen text and closes the
        /// codex again. Each call therefore starts and ends with the codex shut, and both captures
        /// in the test come from the same tab.
        /// </summary>
        private string Codex()
        {
            // Only the screen capture is returned; the output of these key and click commands is
            // ignored.
            host.Run("key F10");
            host.Run("click Identidad"); // the codex keeps the tab it was last closed on
            string screen = host.Run("screen");
            // Escape closes the codex, so the next key press in the shared session does not land
            // inside it.
            host.Run("key Escape");
            return screen;
        }

        // A capability provider registered by another mod counts in the F10 codex's classification.
        [Fact]
        public void AProviderRegisteredWithTheRpgRegistryShapesTheCharacterCodex()
        {
            // Captured before registering, so it shows the classification with no outside
            // provider.
            string before = Codex();
            // Registration sits outside the try: if it throws, there is nothing to unregister.
            RpgCapabilityRegistry.RegisterProvider(new AffinityProvider());
            // The finally keeps the provider out of the shared registry for later tests, even when
            // an assertion fails.
            try
            {
                // Same tab and same steps as before, now with the provider counted.
                string after = Codex();
                // Expects the title line that the codex shows once the affinity measurement is
                // counted.
                Assert.Contains("Reconocido como [Domador de Manadas]", after);
                // Compares only the first 'Procedencia de Atributos:' line of each capture,
                // because '.' stops at a newline. If neither screen had that line, both matches
                // would be empty and equal, and this check would fail.
                Assert.NotEqual(Regex.Match(before, "Procedencia de Atributos:.*").Value, Regex.Match(after, "Procedencia de Atributos:.*").Value);
                // This screen is taken after Codex pressed Escape, so that text must be gone,
                // showing the codex really closed.
                Assert.DoesNotContain("Códice del Personaje", host.Run("screen"));
            }
            finally { RpgCapabilityRegistry.UnregisterProvider("tests.affinity"); }
        }
    }

    // The names and signatures that 002 and 003 reach in the core (and in 002 and 003) by string. Each row is one
    // lookup as the code makes it: where, the type's name, "<how> <member> [binding flags]", then the parameter types
    // the code gives (a name for a type the test cannot see; "&" for by-ref), a delegate type the code binds the member
    // to, or for a field the type the code casts its value to. PriorityFixesIntegration.cs:727 and MonstrumTaming.cs:100
    // are listed as they read once mended in another branch.
    public class CallerApiTests
    {
        /// <summary>
        /// Every visibility of static members, value 8 + 16 + 32 = 56. Appended to a row string it
        /// prints as 'Static, Public, NonPublic', and Miss parses that text back into the same
        /// flags.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Every visibility of instance members, value 4 + 16 + 32 = 52, used by the one row that
        /// looks up an instance method.
        /// </summary>
        private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Short names that keep the rows readable; RefS is string passed by reference, as for a
        /// ref or out string parameter.
        /// </summary>
        private static readonly Type Ch = typeof(Character), Pl = typeof(Player), S = typeof(string), RefS = typeof(string).MakeByRefType();
        /// <summary>
        /// A type the test project cannot reference at compile time, so rows give it by name and
        /// Find resolves it. One row checks only that the type exists.
        /// </summary>
        private const string Tier = "TameMate.CreatureTier";

        /// <summary>
        /// Packs one row as location, type name, lookup text and shape list. Shape items are Types
        /// or type-name strings, and params turns no items into an empty array, never null.
        /// </summary>
        private static object[] R(string at, string type, string member, params object[] shape) => new object[] { at, type, member, shape };

        /// <summary>
        /// The first word of the lookup text is the way the member is found. 'Method()' and
        /// 'GetMethod()' demand no parameters, while a plain 'Method' row with no shape accepts any
        /// overload of that name. The same member can appear in several rows with different shapes,
        /// because each lookup site is checked on its own.
        /// </summary>
        private static readonly object[][] Lookups =
        {
            // 002 SoldaVia -> core
            R("002 BloodMoonSpawns.cs:29", "TameMate.BloodMoonManager", "Getter IsActive", typeof(Func<bool>)),
            R("002 BloodMoonSpawns.cs:30", "TameMate.TameMateConfig", "Field BloodMoonSpawnMultiplier", typeof(ConfigEntry<float>)),
            R("002 BjornMount0739.cs:1", "TameMate.TameMateConfig", "Field BloodMoonDamageMultiplier", typeof(ConfigEntry<float>)),
            R("002 ChatCommand.cs:44", "TameMate.DifficultyManager", "GetProperty Current"),
            R("002 CompanionAttachmentScale.cs:16", "TameMate.CompanionEquipment", "Method ApplyColossalWeaponScale"),
            R("002 CompanionAttachmentScale.cs:34", "TameMate.CompanionEquipment", "Method AttachVisual"),
            R("002 Core.cs:40", "TameMate.SupremeTierEngine", "Method GetTier", Ch),
            R("002 Core.cs:42", "TameMate.CompanionState", "Method Owner", typeof(Func<Character, long>)),
            R("002 Core.cs:46", "TameMate.EvolutionItems", "Method ApplyEvolution"),
            R("002 Core.cs:48", "TameMate.EvolutionItems", "Method TryEvolveWithItem", typeof(Func<Player, Character, ItemDrop.ItemData, bool>)),
            R("002 Core.cs:144", "TameMate.BossPassiveEngine", "Method ResolveBossKey", typeof(Func<string, string>)),
            R("002 Core.cs:144", "TameMate.BossPassiveEngine", "Method GetBossName", typeof(Func<string, string>)),
            R("002 Core.cs:144", "TameMate.BossPassiveEngine", "Method GetPrimaryTrophyPrefab", typeof(Func<string, string>)),
            R("002 Core.cs:144", "TameMate.BossPassiveEngine", "Method GetActiveRank", typeof(Func<Player, string, int>)),
            R("002 Core.cs:144", "TameMate.BossPassiveEngine", "Method CountBossTrophies", typeof(Func<Player, string, int>)),
            R("002 Core.cs:144", "TameMate.BossPassiveEngine", "Method GetTrophiesNeededForNextRank", typeof(Func<int, int>)),
            R("002 Core.cs:144", "TameMate.BossPassiveEngine", "Method TryOfferTrophyForUpgrade", typeof(Func<Player, string, bool>)),
            R("002 CreatureStamina.cs:38", "TameMate.SupremeTierEngine", "Method GetTier"),
            R("002 CreatureStamina.cs:55", "TameMate.SupremeTierEngine", "Method GetTierHealthMultiplier", Tier),
            R("002 CreatureStamina.cs:55", "TameMate.SupremeTierEngine", "Method GetTierDamageMultiplier", Tier),
            R("002 CreatureStamina.cs:55", "TameMate.SupremeTierEngine", "Method GetTierDamageReduction", Tier),
            R("002 CreatureStamina.cs:55", "TameMate.SupremeTierEngine", "Method GetTierSpeedMultiplier", Tier),
            R("002 CreatureStamina.cs:46", "TameMate.ExternalMountBridge", "Method Supports", typeof(Func<Character, bool>)),
            R("002 DungeonTravelCompatibility.cs:79", "TameMate.CompanionTeleport", "Method TransitCompanions"),
            R("002 DungeonTravelCompatibility.cs:94", "TameMate.CompanionMotor", "Method TeleportToOwner"),
            R("002 DungeonTravelCompatibility.cs:107", "TameMate.CompanionTeleport", "Method WaitForAreaAndTransit"),
            R("002 DungeonTravelCompatibility.cs:131", "TameMate.TameMateGuidebook", "Method GetChapterSpanish"),
            R("002 EquipmentGates.cs:18", "TameMate.CompanionEquipment", "Method TryEquip"),
            R("002 EquipmentGates.cs:41", "TameMate.CompanionEquipment", "Method AutoEquipFromInventory"),
            R("002 EquipmentGates.cs:41", "TameMate.CompanionEquipment", "Method RefreshVisualEquipment"),
            R("002 EquipmentGates.cs:49", "TameMate.CompanionEquipment", "Method GetEquipmentHoverSummary"),
            R("002 EquipmentGates.cs:77", "TameMate.CompanionEquipment", "Method GetEquippedRightPrefab"),
            R("002 EquipmentGates.cs:77", "TameMate.CompanionEquipment", "Method GetEquippedLeftPrefab"),
            R("002 EquipmentGates.cs:77", "TameMate.CompanionEquipment", "Method GetEquippedHelmetPrefab"),
            R("002 EquipmentGates.cs:77", "TameMate.CompanionEquipment", "Method GetEquippedChestPrefab"),
            R("002 EquipmentGates.cs:77", "TameMate.CompanionEquipment", "Method GetEquippedLegsPrefab"),
            R("002 EquipmentGates.cs:77", "TameMate.CompanionEquipment", "Method GetEquippedShoulderPrefab"),
            R("002 Feature.cs:429", "TameMate.BossPassiveEngine", "Field AllBossKeys", typeof(string[])),
            R("002 Feature.cs:432", "TameMate.BossPassiveEngine", "Method GetBonusDescription", typeof(Func<string, int, string>)),
            R("002 PortalCompanions0737.cs:18", "TameMate.TameMateConfig", "Field PortalTeleportCompanions"),
            R("002 PortalCompanions0737.cs:19", "TameMate.TameMateConfig", "Field PortalTeleportRange"),
            R("002 PortalCompanions0737.cs:20", "TameMate.CompanionMotor", "Method ClearAnchorImmediate"),
            R("002 PortalCompanions0737.cs:21", "TameMate.CompanionTeleport", "Method FindSafeTransitPosition", typeof(Func<Character, Vector3, Quaternion, int, int, Vector3>)),
            R("002 PortalCompanions0737.cs:22", "TameMate.VirtualMount", "Method Mount", typeof(Func<Character, bool>)),
            R("002 QuadrupedDriving0737.cs:82", "TameMate.VirtualMount", "Method TryAttach"),
            R("002 RevisionRuntime.cs:89", "TameMate.UniversalTamingEngine", "Method GetCreatureTrophy", typeof(Func<Character, string>)),
            R("002 RevisionRuntime.cs:91", "TameMate.BossPassiveEngine", "Method GetTrophyPrefabs", typeof(Func<string, string[]>)),
            R("002 RevisionRuntime.cs:93", "TameMate.BossPassiveEngine", "Method IsBossDefeatedInWorld", typeof(Func<string, bool>)),
            R("002 RevisionRuntime.cs:95", "TameMate.EpicMMOBridge", "Getter PlayerLevel", typeof(Func<int>)),
            R("002 RevisionRuntime.cs:97", "TameMate.EpicMMOBridge", "Getter IsInstalled", typeof(Func<bool>)),
            R("002 RevisionRuntime.cs:99", "TameMate.BiomeLordsPolicy", "Method IsBlocked", typeof(Func<Character, bool>)),
            R("002 RevisionRuntime.cs:101", "TameMate.DifficultyManager", "Getter TamingRequirementScale", typeof(Func<float>)),
            R("002 RevisionRuntime.cs:102", "TameMate.TamingRequirements", "Method GetRequirements"),
            R("002 SpecialTierFeature.cs:42", "TameMate.UndeadSystem", "Method IsUndead", typeof(Func<Character, bool>)),
            R("002 SpecialTierFeature.cs:43", "TameMate.UndeadSystem", "Method SetUndead", typeof(Action<Character, bool>)),
            R("002 SpecialTierFeature.cs:44", "TameMate.CompanionState", "Method SetTierOverride", typeof(Action<Character, int>)),
            R("002 SpecialTierFeature.cs:45", "TameMate.SupremeTierEngine", "Method InvalidateTier", typeof(Action<Character>)),
            R("002 SpecialTierFeature.cs:46", "TameMate.SupremeTierEngine", "Method InvalidateAllTiers", typeof(Action)),
            R("002 SpecialTierFeature.cs:47", "TameMate.DifficultyManager", "Getter WildTierStatScale", typeof(Func<float>)),
            R("002 SpecialTierFeature.cs:48", "TameMate.CataclysmIntegration", "Getter ActiveEvent", typeof(Func<string>)),
            R("002 SpecialTierFeature.cs:50", "TameMate.SkillsEngine", "Method RaiseNecroticLore", typeof(Action<Player, float>)),
            R("002 SpecialTierFeature.cs:253", "TameMate.SupremeTierEngine", "Method GetTierHealthMultiplier", Ch, typeof(Func<Character, float>)),
            R("002 SpecialTierFeature.cs:254", "TameMate.SupremeTierEngine", "Method GetTierDamageMultiplier", Ch, typeof(Func<Character, float>)),
            R("002 SpecialTierFeature.cs:255", "TameMate.SupremeTierEngine", "Method GetTierDamageReduction", Ch, typeof(Func<Character, float>)),
            R("002 SpecialTierFeature.cs:256", "TameMate.SupremeTierEngine", "Method GetTierSpeedMultiplier", Ch, typeof(Func<Character, float>)),
            // 003 Lineages -> core, SoldaVia and its own types
            R("003 Survival.cs:80", "TameMate.SupremeTierEngine", "Method GetTier", Ch),
            R("003 Survival.cs:81", "TameMate.CompanionState", "Method Level", Ch, typeof(Func<Character, int>)),
            R("003 Survival.cs:84", "TameMate.DifficultyManager", "Property Current"),
            R("003 Survival.cs:88", "TameMate.SupremeTierEngine", "Method ApplyTierCombatModifiers", Ch, Ch, typeof(HitData)),
            R("003 Survival.cs:89", "TameMate.SupremeTierEngine", "Method EnsureTierHealthAndScale", Ch, typeof(bool)),
            R("003 Survival.cs:89", "TameMate.CompanionState", "Method AddXp", Ch, typeof(int)),
            R("003 Survival.cs:97", "TameMate.SoldaVia.GlobalBalance", "Method AppendGuide", S),
            R("003 MasteriesSystem.cs:116", "TameMate.TameMateRavenAdvice", "Method TriggerAdvice", S, S, S, S),
            R("003 MasteriesGameplayPatches.cs:74", "TameMate.TameMateGuidebook", "Field currentChapter"),
            R("003 MasteriesGameplayPatches.cs:78", "TameMate.TameMateGuidebook", "Field scrollPos"),
            R("003 MasteriesGameplayPatches.cs:79", "TameMate.TameMateGuidebook", "Field currentLanguage"),
            R("003 MasteriesGameplayPatches.cs:80", "TameMate.TameMateGuidebook", "Field sectionHeaderStyle"),
            R("003 MasteriesGameplayPatches.cs:81", "TameMate.TameMateGuidebook", "Field bodyStyle"),
            R("003 MasteriesGameplayPatches.cs:82", "TameMate.TameMateGuidebook", "Field buttonStyle"),
            R("003 MasteriesGameplayPatches.cs:1221", "TameMate.SoldaVia.ModLanguage", "Declared Text"),
            R("003 MasteriesGameplayPatches.cs:1259", "TameMate.TameMateGuidebook", "Declared get_FullGuideSpanishText"),
            R("003 MasteriesGameplayPatches.cs:1268", "TameMate.TameMateGuidebook", "Declared get_FullGuideEnglishText"),
            R("003 MasteriesGameplayPatches.cs:1302", "TameMate.TameMateGuidebook", "Declared OnGUI"),
            R("003 MasteriesGameplayPatches.cs:1347", "TameMate.TameMateGuidebook", "Declared DrawInteractiveIndex"),
            R("003 MasteriesGameplayPatches.cs:1434", "TameMate.TameMateGuidebook", "Declared GetChapterSpanish"),
            R("003 MasteriesGameplayPatches.cs:1517", "TameMate.TameMateGuidebook", "Declared GetChapterEnglish"),
            R("003 ContextualAdviceEngine.cs:45", "TameMate.CompanionSaddlebags", "Method Open", Pl, Ch),
            R("003 DeepNorthAscension.cs:38", "TameMate.SupremeTierEngine", "Method ComputeBiomeAscensionLevel", typeof(Heightmap.Biome)),
            R("003 DeepNorthAscension.cs:46", "TameMate.SupremeTierEngine", "Method IsBossDead", S, S),
            R("003 DeepNorthAscension.cs:47", "TameMate.SupremeTierEngine", "Method() RefreshBiomeAscensionCache"),
            R("003 DeepNorthAscension.cs:88", "TameMate.BossPassiveEngine", "Method IsBossDefeatedInWorld", S),
            R("003 TamingRules0740.cs:52", "TameMate.UndeadSystem", "Method IsUndead", Ch, typeof(Func<Character, bool>)),
            R("003 TamingRules0740.cs:53", "TameMate.BiomeLordsPolicy", "Method IsBlocked", Ch, typeof(Func<Character, bool>)),
            R("003 TamingRules0740.cs:54", "TameMate.TamingRequirements", "Method CanTame", Pl, Ch, RefS, typeof(RequirementCheck)),
            R("003 TamingRules0740.cs:59", "TameMate.SoldaVia.RevisionRuntime", "Field requirementScale", typeof(Func<float>)),
            R("003 TamingRules0740.cs:66", "TameMate.TameMateConfig", "Field UniversalTamingEnabled", typeof(ConfigEntry<bool>)),
            R("003 TamingRules0740.cs:71", "TameMate.UniversalTamingEngine", "Method CompleteCombatTaming", Ch, Pl, typeof(Action<Character, Player>)),
            R("003 TamingRules0740.cs:72", "TameMate.UniversalTamingEngine", "Method NotifyOrEnsureCombatTracker", Ch, typeof(Action<Character>)),
            R("003 TamingRules0740.cs:86", "TameMate.TamingRequirements", "Method IsPeacefulTameOnly", Ch),
            R("003 TamingRules0740.cs:86", "TameMate.UniversalTamingEngine", "Method TrySubdueOrTrackDamage", Ch, Pl, typeof(HitData)),
            R("003 TamingRules0740.cs:86", "TameMate.CombatTamingTracker", "Method CompleteTaming", Pl),
            R("003 TamingRules0740.cs:97", "TameMate.CombatTamingTracker", "Method Update"),
            R("003 TamingRules0740.cs:98", "TameMate.TameHoverPatch", "Method Postfix", typeof(Tameable), RefS),
            R("003 TamingRules0740.cs:113", "TameMate.AnimalAIChestFeedingPatch", "Method Postfix", typeof(AnimalAI), typeof(float)),
            R("003 TamingRules0740.cs:120", "TameMate.VirtualMount", "Method Mount", Ch),
            R("003 TamingRules0740.cs:122", "TameMate.VirtualMount", "Method TryAttach", typeof(Tameable)),
            R("003 TamingRules0740.cs:130", "TameMate.SoldaVia.SpecialTiers", "Method EffectiveRequirement", typeof(int), Ch, typeof(int)),
            R("003 TamingRules0740.cs:135", "TameMate.SoldaVia.SpecialTierPolicy", "Method Requirement", typeof(int), typeof(int), typeof(bool), typeof(bool)),
            R("003 TamingRules0740.cs:140", "TameMate.SoldaVia.RevisionRuntime", "Method Configure", typeof(Type)),
            R("003 TamingRules0740.cs:529", "TameMate.CompanionMotor", "Field ai"),
            R("003 TamingRules0740.cs:531", "TameMate.CompanionMotor", "Field ActiveMotors", typeof(System.Collections.IDictionary)),
            R("003 TamingRules0740.cs:544", "TameMate.CompanionState", "Field OwnerKey", typeof(int)),
            R("003 TamingRules0740.cs:544", "TameMate.CompanionState", "Field OrderKey", typeof(int)),
            R("003 TamingRules0740.cs:544", "TameMate.CompanionState", "Field CommandActiveKey", typeof(int)),
            R("003 MonstrumTaming.cs:100", "TameMate.TamingRequirements", "Method CheckBossConquest", Pl, Ch, S, S, RefS),
            R("003 MonstrumTaming.cs:101", "TameMate.UniversalTamingEngine", "Method AssignDiet", typeof(MonsterAI), S),
            R("003 MonstrumTaming.cs:102", "TameMate.SoldaVia.QuadrupedControls0737", "Method Supported", typeof(int)),
            R("003 MonstrumTaming.cs:103", "TameMate.SoldaVia.BjornMount0739", "Method Observes", typeof(int)),
            R("003 MonstrumTaming.cs:104", "TameMate.SoldaVia.BjornMount0739", "Method AdjustSeat", typeof(Tameable), Ch),
            R("003 CataclysmicHudFormatter.cs:120", "TameMate.SupremeTierEngine", "Method InvalidateTier", Ch, typeof(Action<Character>)),
            R("003 CataclysmicHudFormatter.cs:138", "TameMate.SupremeTierEngine", "Method GetTierBadge", Ch),
            R("003 CataclysmicHudFormatter.cs:145", "TameMate.SupremeTierEngine", "Method GetTierAttributesSummary", Ch),
            R("003 CataclysmicHudFormatter.cs:155", "TameMate.UndeadSystem", "Method ApplyUndeadVisuals", Ch, typeof(Action<Character>)),
            R("003 CataclysmicHudFormatter.cs:158", "TameMate.UndeadSystem", "Method SetUndead", Ch, typeof(bool)),
            R("003 CataclysmicHudFormatter.cs:172", "TameMate.CompanionState", "Method SetTierOverride", Ch, typeof(int)),
            R("003 CataclysmicHudFormatter.cs:183", "TameMate.TierVisualAura", "Method Ensure", Ch),
            R("003 CataclysmicHudFormatter.cs:184", "TameMate.TierVisualAura", "Method() RefreshVisuals"),
            R("003 CataclysmicHudFormatter.cs:191", "TameMate.TameHoverPatch", "Field s_lastHoveredId"),
            R("003 CataclysmicHudFormatter.cs:192", "TameMate.TameHoverPatch", "Field s_nextHoverComputeTime"),
            R("003 CataclysmicHudFormatter.cs:193", "TameMate.TameHoverPatch", "Field s_lastUntamedHoveredId"),
            R("003 CataclysmicHudFormatter.cs:194", "TameMate.TameHoverPatch", "Field s_nextUntamedHoverComputeTime"),
            R("003 CataclysmicHudFormatter.cs:201", "TameMate.ProgressionPatches", "Field s_cachedHoverNameId"),
            R("003 CataclysmicHudFormatter.cs:202", "TameMate.ProgressionPatches", "Field s_hoverNameCacheExpiry"),
            R("003 CataclysmicHudFormatter.cs:209", "TameMate.SeasonBridge", "GetProperty CurrentSeason " + Static),
            R("003 CataclysmicHudFormatter.cs:222", "TameMate.EpicMMOBridge", "GetProperty IsInstalled " + Static),
            R("003 CataclysmicHudFormatter.cs:225", "TameMate.EpicMMOBridge", "GetProperty PlayerLevel " + Static),
            R("003 CataclysmicHudFormatter.cs:228", "TameMate.EpicMMOBridge", "GetProperty CompanionPhysicalDamageBonus " + Static),
            R("003 CataclysmicHudFormatter.cs:235", "TameMate.ExternalMountBridge", "Method Supports", Ch, typeof(Func<Character, bool>)),
            R("003 CataclysmicHudFormatter.cs:242", "TameMate.CommandWheel", "GetProperty IsOpen " + Static),
            R("003 CataclysmicHudFormatter.cs:255", "TameMate.SoldaVia.SpecialTiers", "Method NormalizeHealth", Ch),
            R("003 CataclysmicHudFormatter.cs:261", "TameMate.SoldaVia.SpecialTiers", "Method AfterTame", Ch, typeof(bool)),
            R("003 DifficultyCodexPatches.cs:63", "TameMate.DifficultyManager", "Method SetDifficulty", "TameMate.GameDifficulty", typeof(bool)),
            R("003 DifficultyCodexPatches.cs:72", "TameMate.DifficultyManager", "Method ApplyDifficultyPreset", "TameMate.GameDifficulty", typeof(bool)),
            R("003 DifficultyCodexPatches.cs:81", "TameMate.DifficultyManager", "Getter Current"),
            R("003 DifficultyCodexPatches.cs:95", "TameMate.TameMateGuidebook", "Method Close"),
            R("003 DifficultyCodexPatches.cs:96", "TameMate.TameMateGuidebook", "Method Update"),
            R("003 DifficultyCodexPatches.cs:124", "TameMate.SoldaVia.GlobalBalance", "Method MayWriteExternal"),
            R("003 DifficultyCodexPatches.cs:134", "TameMate.DifficultyManager", "Method() SyncZoneSystemWithCurrentDifficulty"),
            R("003 CommandWheelSaddlebagsIntegration.cs:23", "TameMate.TameInteractPatch", "Method Prefix"),
            R("003 LineageCore.cs:219", "TameMate.SupremeTierEngine", "GetMethod GetTierDamageReduction " + Static, Ch, typeof(Func<Character, float>)),
            R("003 CataclysmicHarmonizationRitual.cs:58", "TameMate.SupremeTierEngine", "GetMethod GetTierHealthMultiplier " + Static, Tier),
            R("003 CataclysmicHarmonizationRitual.cs:59", "TameMate.SupremeTierEngine", "GetMethod GetTierDamageMultiplier " + Static, Tier),
            R("003 CataclysmicHarmonizationRitual.cs:60", "TameMate.SupremeTierEngine", "GetMethod GetTierDamageReduction " + Static, Tier),
            R("003 CataclysmicHarmonizationRitual.cs:61", "TameMate.SupremeTierEngine", "GetMethod GetTierSpeedMultiplier " + Static, Tier),
            R("003 UndeadMitigationCap.cs:51", "TameMate.CompanionEquipment", "Method GetTotalEquippedArmor", Ch, typeof(Func<Character, float>)),
            R("003 UndeadMitigationCap.cs:57", "TameMate.EpicMMOBridge", "Property CompanionDefenseBonus", typeof(Func<float>)),
            R("003 EvolutionAscensionEngine.cs:1064", "TameMate.SupremeTierEngine", "GetMethod GetTier " + Static, Ch),
            R("003 EvolutionAscensionEngine.cs:1066", "TameMate.SupremeTierEngine", "GetMethod GetTierBadge " + Static, Ch, typeof(Func<Character, string>)),
            R("003 EvolutionAscensionEngine.cs:1080", "TameMate.SupremeTierEngine", "GetMethod EnsureTierHealthAndScale " + Static, Ch, typeof(bool), typeof(Action<Character, bool>)),
            R("003 EvolutionAscensionEngine.cs:1082", "TameMate.CompanionState", "GetMethod Owner " + Static, Ch, typeof(Func<Character, long>)),
            R("003 EvolutionAscensionEngine.cs:1083", "TameMate.CompanionState", "GetMethod Points " + Static, Ch, typeof(Func<Character, int>)),
            R("003 EvolutionAscensionEngine.cs:1084", "TameMate.CompanionState", "GetMethod SetTierOverride " + Static, Ch, typeof(int), typeof(Action<Character, int>)),
            R("003 EvolutionAscensionEngine.cs:1087", "TameMate.CompanionState", "GetMethod Stat " + Static, Ch, "TameMate.CompanionStat"),
            R("003 EvolutionAscensionEngine.cs:1109", "TameMate.WhistleAudio", "GetMethod Emit " + Static, "TameMate.WhistleKind"),
            R("003 EvolutionAscensionEngine.cs:1109", "TameMate.WhistleKind", "Enum Confirm"),
            R("003 EvolutionAscensionEngine.cs:1116", "TameMate.TierVisualAura", "GetMethod Ensure " + Static, Ch),
            R("003 EvolutionAscensionEngine.cs:1117", "TameMate.TierVisualAura", "GetMethod() RefreshVisuals " + Instance),
            R("003 CompanionSaddlebagsSync.cs:151", "TameMate.ProgressionPatches", "Method DeathPostfix", Ch),
            R("003 CompanionSaddlebagsSync.cs:1664", "TameMate.WhistleAudio", "Method Emit"),
            R("003 CompanionSaddlebagsSync.cs:1668", "TameMate.WhistleKind", "Enum Regroup"),
            R("003 CompanionSaddlebagsSync.cs:1675", "TameMate.CompanionEquipment", "Method RefreshVisualEquipment", Ch),
            R("003 CompanionSaddlebagsSync.cs:1681", "TameMate.CompanionSaddlebags", "Method ForceLoad", typeof(Container), Ch),
            R("003 CompanionSaddlebagsSync.cs:1682", "TameMate.CompanionSaddlebags", "Method IsContainerLoaded", typeof(Container)),
            R("003 CompanionSaddlebagsSync.cs:1683", "TameMate.CompanionSaddlebags", "Method Ensure", Ch),
            R("003 CompanionSaddlebagsSync.cs:1684", "TameMate.CompanionSaddlebags", "Method GetInventory", Ch, typeof(bool)),
            R("003 CompanionSaddlebagsSync.cs:1686", "TameMate.CompanionSaddlebags", "Method SaveNow", Ch),
            R("003 CompanionSaddlebagsSync.cs:1687", "TameMate.CompanionSaddlebags", "Method TransferToReanimated", Ch, Ch),
            R("003 CompanionSaddlebagsSync.cs:1688", "TameMate.CompanionSaddlebags", "Method DropOnDeath", Ch),
            R("003 CompanionSaddlebagsSync.cs:1693", "TameMate.SaddlebagContainerSavePatch", "Method Prefix", typeof(Container)),
            R("003 CompanionSaddlebagsSync.cs:1694", "TameMate.SaddlebagContainerSavePatch", "Method Postfix", typeof(Container)),
            R("003 RemoteTracker.cs:103", "TameMate.SupremeTierEngine", "GetMethod GetTierBadge " + Static, Ch),
            R("003 ReanimationSync.cs:99", "TameMate.BloodMoonManager", "GetProperty IsActive " + Static),
            R("003 ReanimationSync.cs:303", "TameMate.UndeadSystem", "Method TryReanimateDefeated", Ch, typeof(bool), typeof(long), typeof(int)),
            R("003 ReanimationSync.cs:361", "TameMate.SoldaVia.RiderCollisionGuard0739", "Method Restore"),
            R("003 ReanimationSync.cs:386", "TameMate.SoldaVia.RiderCollisionGuard0739", "Field creature", Ch),
            R("003 ReanimationSync.cs:397", "TameMate.SoldaVia.RiderCollisionGuard0739", "Field pairs", typeof(System.Collections.IList)),
            R("003 ReanimationSync.cs:407", "TameMate.SoldaVia.RiderCollisionGuard0739", "Field rider"),
            R("003 ReanimationSync.cs:413", "TameMate.SoldaVia.RiderCollisionGuard0739", "Field probe"),
            R("003 MountedSpecialAttack.cs:99", "TameMate.SkillsEngine", "Method GetRidingStaminaDiscount", Pl, typeof(Func<Player, float>)),
            R("003 MountedSpecialAttack.cs:117", "TameMate.MountedCombat", "Field <AimMode>k__BackingField"),
            R("003 MountedSpecialAttack.cs:118", "TameMate.MountedCombat", "Method Update"),
            R("003 DifficultyCodexGui.cs:869", "TameMate.TameMateConfig", "GetField DifficultyPreset " + Static),
            R("003 DifficultyCoordinator.cs:93", "TameMate.DifficultyManager", "GetProperty PlayerDamageDealtMultiplier " + Static),
            R("003 DifficultyCoordinator.cs:98", "TameMate.DifficultyManager", "GetProperty PlayerDamageTakenMultiplier " + Static),
            R("003 ChestFoodQuery.cs:27", "TameMate.FeedingRegistry", "Field Containers", typeof(List<Container>)),
            R("003 ChestFoodQuery.cs:28", "TameMate.TameMateConfig", "Field ChestFeedingRange", typeof(ConfigEntry<float>)),
            R("003 ChestFoodQuery.cs:29", "TameMate.TameMateConfig", "Field WildChestFeeding", typeof(ConfigEntry<bool>)),
            R("003 ChestFoodQuery.cs:30", "TameMate.TameMateConfig", "Field TameChestFeeding", typeof(ConfigEntry<bool>)),
            R("003 ChestFoodQuery.cs:31", "TameMate.TameMateConfig", "Field OnlyFoodChests", typeof(ConfigEntry<bool>)),
            R("003 CataclysmicLineages.cs:441", "TameMate.SupremeTierEngine", "GetMethod GetTierHealthMultiplier " + Static, Ch, typeof(Func<Character, float>)),
            R("003 CompanionEquipmentData.cs:1069", "TameMate.CompanionEquipment", "Method InvalidateArmorCache", Ch),
            R("003 CompanionEquipmentData.cs:1070", "TameMate.CompanionEquipment", "Method ApplyColossalWeaponScale", Ch, typeof(VisEquipment)),
            R("003 CompanionEquipmentData.cs:1071", "TameMate.CompanionEquipment", "Method AttachVisual", Ch, S, S),
            R("003 CompanionEquipmentData.cs:1072", "TameMate.CompanionEquipment", "Method ClearAttachedVisuals", Ch),
            R("003 CompanionEquipmentData.cs:1085", "TameMate.WhistleKind", "Enum Equip"),
            R("003 CompanionEquipmentData.cs:1086", "TameMate.WhistleKind", "Enum Unequip"),
            R("003 CompanionEquipmentData.cs:1095", "TameMate.TameHoverPatch", "Method InvalidateCache"),
            R("003 CompanionEquipmentData.cs:1098", "TameMate.CompanionEquipment", "Method TryEquip", Pl, Ch, typeof(ItemDrop.ItemData), typeof(bool)),
            R("003 CompanionEquipmentData.cs:1099", "TameMate.CompanionEquipment", "Method TryUnequipAll", Pl, Ch),
            R("003 CompanionEquipmentData.cs:1100", "TameMate.CompanionEquipment", "Method DropEquippedOnDeath", Ch),
            R("003 CompanionEquipmentData.cs:1101", "TameMate.CompanionEquipment", "Method GetRequiredLevel", typeof(ItemDrop.ItemData)),
            R("003 CompanionEquipmentData.cs:1102", "TameMate.CompanionEquipment", "Method AutoEquipFromInventory", Ch),
            R("003 PriorityFixesIntegration.cs:467", Tier, "Type"),
            R("003 PriorityFixesIntegration.cs:499", "TameMate.CompanionState", "Method Owner", Ch, typeof(Func<Character, long>)),
            R("003 PriorityFixesIntegration.cs:503", "TameMate.CompanionState", "Method Order", Ch),
            R("003 PriorityFixesIntegration.cs:508", "TameMate.CompanionState", "Method CommandActive", Ch, typeof(Func<Character, bool>)),
            R("003 PriorityFixesIntegration.cs:520", "TameMate.CompanionMotor", "Method() ClearAnchorImmediate"),
            R("003 PriorityFixesIntegration.cs:521", "TameMate.CompanionMotor", "Method() HasCommittedTarget"),
            R("003 PriorityFixesIntegration.cs:526", "TameMate.TameMateConfig", "Field MutationChance"),
            R("003 PriorityFixesIntegration.cs:546", "TameMate.SkillsEngine", "Method GetBreedingMutationBonus", Pl, typeof(Func<Player, float>)),
            R("003 PriorityFixesIntegration.cs:550", "TameMate.SkillsEngine", "Method RaisePackMastery", Pl, typeof(float), typeof(Action<Player, float>)),
            R("003 PriorityFixesIntegration.cs:557", "TameMate.BloodMoonManager", "Property IsActive", typeof(Func<bool>)),
            R("003 PriorityFixesIntegration.cs:564", "TameMate.CataclysmIntegration", "Property ActiveEvent"),
            R("003 PriorityFixesIntegration.cs:626", "TameMate.SupremeTierEngine", "Method GetTier", Ch),
            R("003 PriorityFixesIntegration.cs:630", "TameMate.SupremeTierEngine", "Method GetTierHealthMultiplier", Ch, typeof(Func<Character, float>)),
            R("003 PriorityFixesIntegration.cs:634", "TameMate.SupremeTierEngine", "Method InvalidateTier", Ch, typeof(Action<Character>)),
            R("003 PriorityFixesIntegration.cs:638", "TameMate.SupremeTierEngine", "Method GetBiomeAscensionLevel", typeof(Heightmap.Biome), typeof(Func<Heightmap.Biome, int>)),
            R("003 PriorityFixesIntegration.cs:643", "TameMate.SupremeTierEngine", "Method GetBiomeAt", typeof(Vector3)),
            R("003 PriorityFixesIntegration.cs:651", "TameMate.SupremeTierEngine", "Method ComputeTier", Ch, typeof(Heightmap.Biome).MakeByRefType()),
            R("003 PriorityFixesIntegration.cs:712", "TameMate.BreedingMutationEngine+BreedingMutationPatch", "Method Postfix", typeof(Procreation)),
            R("003 PriorityFixesIntegration.cs:726", "TameMate.PelroliaBridge", "Field s_companionGodShieldUntil"),
            R("003 PriorityFixesIntegration.cs:727", "TameMate.TameMateRavenAdvice", "Method TriggerAdvice", S, S, S, S),
            R("003 PriorityFixesIntegration.cs:728", "TameMate.PelroliaBridge", "Method RescueCompanionsAtCorpseRoutine", Pl),
            R("003 PassiveResourceGeneration.cs:160", "TameMate.CompanionSaddlebags", "Method Ensure", Ch),
            R("003 PassiveResourceGeneration.cs:161", "TameMate.CompanionSaddlebags", "Method SaveNow", Ch),
            R("003 NativeAdapters.cs:354", "TameMate.Lineages.TamingRules0740", "Method PeacefulTarget", typeof(Func<Character, bool>)),
            R("003 NativeAdapters.cs:355", "TameMate.Lineages.TamingRules0740", "Field Blocked", typeof(Func<Character, bool>)),
            R("003 NativeAdapters.cs:356", "TameMate.Lineages.TamingRules0740", "Field Enabled", typeof(Func<bool>)),
            R("003 NativeAdapters.cs:357", "TameMate.Lineages.TamingRules0740", "Field Tier", typeof(Func<Character, int>)),
            R("003 NativeAdapters.cs:358", "TameMate.Lineages.TamingRules0740", "Field Difficulty", typeof(Func<int>)),
            R("003 NativeAdapters.cs:359", "TameMate.Lineages.TamingRules0740", "Field CanTame", typeof(Delegate)),
            R("003 NativeAdapters.cs:361", "TameMate.Lineages.TamingPolicy0740", "Method Threshold", typeof(Func<int, bool, float>)),
            R("003 NativeAdapters.cs:362", "TameMate.Lineages.TamingPolicy0740", "Method Duration", typeof(Func<int, bool, float>)),
            R("003 NativeAdapters.cs:366", "TameMate.Lineages.TamingRules0740", "Method BeforeComplete"),
            R("003 NativeAdapters.cs:367", "TameMate.Lineages.TamingRules0740", "Method AfterDamage"),
            R("003 NativeAdapters.cs:368", "TameMate.UniversalTamingEngine", "Method CompleteCombatTaming", typeof(Action<Character, Player>)),
            R("003 NativeAdapters.cs:370", "TameMate.MasteriesSystem, TameMate.Lineages", "Method RegisterTamedCreature", typeof(Action<Character, Player>)),
            R("003 NativeAdapters.cs:372", "TameMate.SoldaVia.RevisionRuntime", "Method Attempt"),
            R("003 NativeAdapters.cs:373", "TameMate.SoldaVia.RevisionRuntime", "Method Accept", typeof(Func<Character, ZDO, bool>)),
            R("003 NativeAdapters.cs:375", "TameMate.SkillsEngine", "Method RaisePackMastery", typeof(Action<Player, float>)),
            R("003 NativeAdapters.cs:376", "TameMate.EpicMMOBridge", "Method AwardTamingExp", typeof(Action<Player, Character>)),
            R("003 NativeAdapters.cs:377", "TameMate.WhistleAudio", "Method Emit"),
        };

        /// <summary>
        /// Resolves a type name to a Type, or to null. A comma means the part before it is searched
        /// in the Lineages assembly, whatever follows the comma. Otherwise the prefix picks the
        /// assembly: TameMate.SoldaVia. goes to the one holding Feature, TameMate.Lineages. to the
        /// one holding LineagesPlugin, and anything else to the core plugin's.
        /// </summary>
        private static Type Find(string name)
        {
            // A trailing '&' asks for the by-ref form. For example, 'TameMate.GameDifficulty&'
            // resolves GameDifficulty and then makes its by-ref type.
            if (name.EndsWith("&")) return Find(name.TrimEnd('&')).MakeByRefType();
            int comma = name.IndexOf(',');
            Assembly asm = comma >= 0 ? typeof(LineagesPlugin).Assembly
                : name.StartsWith("TameMate.SoldaVia.") ? typeof(TameMate.SoldaVia.Feature).Assembly
                : name.StartsWith("TameMate.Lineages.") ? typeof(LineagesPlugin).Assembly : typeof(TameMate.Plugin).Assembly;
            // Assembly.GetType returns null for an unknown name rather than throwing, so a bad row
            // ends up as 'no type' in Miss. For 'TameMate.MasteriesSystem, TameMate.Lineages' the
            // comma is at index 24, so only 'TameMate.MasteriesSystem' is searched.
            return asm.GetType(comma >= 0 ? name.Substring(0, comma) : name);
        }

        // Looks a row up as its code does; returns why it fails, or null.
        private static string Miss(string typeName, string member, object[] shape)
        {
            // Each step returns a short reason at the first failure, so the report tells apart a
            // missing type, parameter type, member or binding.
            Type type = Find(typeName);
            if (type == null) return "no type";
            // Split into at most three parts, so flag text with spaces and commas stays whole.
            // 'GetMethod Ensure Static, Public, NonPublic' gives 'GetMethod', 'Ensure' and
            // 'Static, Public, NonPublic'.
            string[] how = member.Split(new[] { ' ' }, 3);
            // Type items pass through unchanged; string items, such as the Tier name or
            // 'TameMate.GameDifficulty', go through Find.
            Type[] args = shape.Select(a => a as Type ?? Find((string)a)).ToArray();
            if (args.Contains(null)) return "no parameter type";
            // A delegate type (or, for a field, any type) is what the code binds or casts to; the rest are parameters.
            Type bind = args.FirstOrDefault(a => how[0] == "Field" || a != typeof(Delegate) && typeof(Delegate).IsAssignableFrom(a));
            // Everything except the bound type forms the parameter list, kept in row order.
            Type[] given = args.Where(a => a != bind).ToArray();
            // On a plain row, no parameters means a match by name only, so null goes to the
            // lookup. A '()' row keeps the empty array, which matches only a parameterless member.
            // A plain row whose only item is a delegate type therefore also matches by name alone.
            if (given.Length == 0 && !how[0].EndsWith("()")) given = null;
            // Rows without a third part use Default; every GetMethod and GetField row in the table
            // carries its own flags.
            BindingFlags flags = how.Length > 2 ? (BindingFlags)Enum.Parse(typeof(BindingFlags), how[2]) : BindingFlags.Default;
            MemberInfo found;
            switch (how[0])
            {
                // Reaching here means Find resolved the type, and that is all a Type row checks.
                case "Type": return null;
                // AccessTools.Method matches by name alone when given a null list; with a list, it
                // needs exactly those parameter types.
                case "Method": case "Method()": found = AccessTools.Method(type, how[1], given); break;
                // Looks only at methods the type itself declares, not inherited ones, matched by
                // name alone.
                case "Declared": found = AccessTools.DeclaredMethod(type, how[1]); break;
                // Makes the same reflection call the caller makes, with the same flags. A null
                // list uses the name-and-flags overload; otherwise the overload that also matches
                // the exact parameter types is used.
                case "GetMethod": case "GetMethod()": found = given == null ? type.GetMethod(how[1], flags) : type.GetMethod(how[1], flags, null, given, null); break;
                // AccessTools.Field finds a field of any visibility, static or instance.
                case "Field": found = AccessTools.Field(type, how[1]); break;
                case "GetField": found = type.GetField(how[1], flags); break;
                // Getter rows return the property's get method, so a later bind checks it like any
                // other method.
                case "Getter": found = AccessTools.PropertyGetter(type, how[1]); break;
                case "Property": found = AccessTools.Property(type, how[1]); break;
                // Without flags, Type.GetProperty finds only public properties, which is what a
                // caller passing no flags would get.
                case "GetProperty": found = how.Length > 2 ? type.GetProperty(how[1], flags) : type.GetProperty(how[1]); break;
                // Passes when the named value is among the enum's names; no member lookup follows.
                case "Enum": return Enum.GetNames(type).Contains(how[1]) ? null : "no value";
                // An unknown lookup word is reported rather than skipped, so a typo in a row fails
                // the fact.
                default: return "bad row";
            }
            // For rows with no delegate or field type, existence is the whole check.
            if (found == null) return "not found";
            if (bind == null) return null;
            // The field's declared type must be assignable to the given type. A ConfigEntry<float>
            // field passes for ConfigEntry<float>, and any delegate field passes for Delegate.
            if (found is FieldInfo field) return bind.IsAssignableFrom(field.FieldType) ? null : "field is " + field.FieldType;
            // A Property or GetProperty row that names a delegate is checked through its getter,
            // private getters included. Getter and method rows already hold MethodInfos.
            MethodInfo method = found as MethodInfo ?? ((PropertyInfo)found).GetGetMethod(true);
            // Passing false makes CreateDelegate return null instead of throwing when the
            // signature does not fit. A static method taking Character and returning float binds
            // to Func<Character, float>; if it returned int, the row would read 'does not bind to
            // Func`2'.
            return Delegate.CreateDelegate(bind, method, false) != null ? null : "does not bind to " + bind.Name;
        }

        /// <summary>
        /// Sits outside the Host collection and takes no fixture: it needs no running game, only
        /// the loaded assemblies.
        /// </summary>
        [Fact]
        public void EveryNameTheOtherPartsLookUpResolves()
        {
            // Runs every row, keeps only those with a reason, and formats each as location, type,
            // lookup text and then the reason.
            string[] missing = Lookups.Select(r => new { r, why = Miss((string)r[1], (string)r[2], (object[])r[3]) })
                .Where(x => x.why != null).Select(x => x.r[0] + " " + x.r[1] + " " + x.r[2] + ": " + x.why).ToArray();
            // One assertion with all failures joined by newlines, so a single run lists every
            // broken lookup instead of stopping at the first.
            Assert.True(missing.Length == 0, string.Join("\n", missing));
        }
    }
}
