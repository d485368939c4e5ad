using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TameMate.Host;
using Xunit;

namespace TameMate.Tests
{
    // The stand-ins of EpicMMO, StarLevelSystem, EpicLoot and WorldCataclysms in the plug-ins folder of a host of its
    // own, with the three plug-ins, and StarLevelSystem's LevelSettings.yaml holding boss caps under a commented-out
    // header, a summoner Greydwarf and no stars for the creatures played.
    public sealed class StandInModsRun
    {
        private static readonly string Bosses = string.Concat(new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing",
            "SeekerQueen", "Fader", "FrozenKing", "Monstrum_FrozenKing", "Lord_DeepNorth" }.Select(b => "  " + b + ":\n    CreatureMaxLevelOverride: 3\n"));
        public static readonly string Yaml = "# CreatureConfiguration:\n" + Bosses +
            "DefaultLevelupGenerators:\n- MinLevel: 1\n  MaxLevel: 6\n  LevelUpChance: 0.2\n" +
            "BiomeConfiguration:\n  Meadows:\n    BiomeMaxLevelOverride: 3\n" +
            "CreatureConfiguration:\n  Greydwarf:\n    CreatureMaxLevelOverride: 0\n    Modifiers: Summoner\n" +
            "  Skeleton:\n    CreatureMaxLevelOverride: 0\n  Boar:\n    CreatureMaxLevelOverride: 0\n";
        public string Config { get; } = HostProcess.NewFolder("config");
        public string Output { get; }

        public StandInModsRun()
        {
            Directory.CreateDirectory(Path.Combine(Config, "StarLevelSystem"));
            File.WriteAllText(Path.Combine(Config, "StarLevelSystem", "LevelSettings.yaml"), Yaml);
            Output = HostProcess.Play(string.Join("\n",
                "console epicmmo add Strength 5", "spawn Greydwarf 1 4 4 as G", "tick 21", "spawn Boar 1 0 3 as B",
                "console tame", "tick 21", "zdo B", "console epicmmo", "tick 1", "look B",
                "console cataclysm Blizzard", "tick 5", "look B", "spawn Greydwarf 1 0 -10 as W", "look W", "hit P 5 from W",
                "console cataclysm stop", "tick 2", "hit P 5 from W",
                "give ArmorLeatherChest", "useitem ArmorLeatherChest", "tick 1.5", "console enchant Rare",
                "key F10", "tick 1", "click Atributos", "screen", "click Proveedores", "screen", "key Escape", "quit"),
                Config, WithStandIns(HostProcess.Plugins("TameMate.SoldaVia.dll", "TameMate.dll", "TameMate.Lineages.dll"),
                    "EpicMMOSystem", "StarLevelSystem", "EpicLoot", "WorldCataclysms"));
        }

        /// <summary>Adds the stand-in mods' assemblies (kept in standins/ beside the tests) to a plug-ins folder.</summary>
        public static string WithStandIns(string plugins, params string[] mods)
        {
            foreach (string mod in mods) File.Copy(Path.Combine(AppContext.BaseDirectory, "standins", mod + ".dll"), Path.Combine(plugins, mod + ".dll"));
            return plugins;
        }

        /// <summary>What was printed from the line "> verb" on up to the next such line.</summary>
        public string After(string verb, int nth = 0)
        {
            int at = -1;
            for (int i = 0; i <= nth; i++) at = Output.IndexOf("> " + verb + "\n", at + 1, StringComparison.Ordinal);
            int end = Output.IndexOf("\n> ", at + 1, StringComparison.Ordinal);
            return Output.Substring(at, end - at);
        }
    }

    // The difficulty presets without Lineages (it keeps the other mods' settings to itself): the core and SoldaVia
    // with the stand-ins of EpicMMO, StarLevelSystem and WorldCataclysms.
    public sealed class CoreWithStandInsRun
    {
        public string Config { get; } = HostProcess.NewFolder("config");
        public string Output { get; }

        public CoreWithStandInsRun()
        {
            Output = HostProcess.Play("console tm difficulty hard\nquit\n", Config, StandInModsRun.WithStandIns(
                HostProcess.Plugins("TameMate.SoldaVia.dll", "TameMate.dll"), "EpicMMOSystem", "StarLevelSystem", "WorldCataclysms"));
        }

        public string Cfg(string guid) => File.ReadAllText(Path.Combine(Config, guid + ".cfg"));
    }

    // Each job with the mod's stand-in (the hosts above) and without it (the shared host has none).
    [Collection("Host")]
    public class OtherModsPart1Tests : IClassFixture<StandInModsRun>, IClassFixture<CoreWithStandInsRun>
    {
        private readonly HostSession host;
        private readonly StandInModsRun run;
        private readonly CoreWithStandInsRun core;

        public OtherModsPart1Tests(HostFixture fixture, StandInModsRun run, CoreWithStandInsRun core)
        {
            host = fixture.Session;
            this.run = run;
            this.core = core;
        }

        private static float Health(string hit, int group = 1) => float.Parse(Regex.Match(hit, @"health ([\d.]+)/([\d.]+)").Groups[group].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void ThePresetIsPushedIntoTheModsLiveSettings()
        {
            // Difícil's values reach the loaded mods' entries, saved to their files; WorldCataclysms'
            // Blizzard damage is set only there (its file on disk gets the structure damage alone).
            Assert.Contains("PlayerDamage = 7", core.Cfg("mitsu.worldcataclysms"));
            Assert.Contains("CreatureDamage = 7", core.Cfg("mitsu.worldcataclysms"));
            Assert.Contains("MaxLevel = 8", core.Cfg("MidnightsFX.StarLevelSystem"));
            Assert.Contains("RateExp = 1.1", core.Cfg("WackyMole.EpicMMOSystem"));
        }

        [Fact]
        public void StarLevelSystemsMisplacedBossCapsAreRepairedAtStart()
        {
            // SLS could not load the file; its own check, backup and edit take the repaired text.
            Assert.Contains("[Error:StarLevelSystem] Could not load", run.Output);
            Assert.Contains("0.7.50 SLS misplaced boss rules repaired through native validation/backup/edit.", run.Output);
            string dir = Path.Combine(run.Config, "StarLevelSystem");
            Assert.Equal(StandInModsRun.Yaml, File.ReadAllText(Path.Combine(dir, "LevelSettings.yaml.bak")));
            string yaml = File.ReadAllText(Path.Combine(dir, "LevelSettings.yaml"));
            Assert.Contains("#   Eikthyr:", yaml);
            Assert.Matches(@"\nCreatureConfiguration:\n(  \S.*\n|    .*\n|\n)*  Eikthyr:\n    CreatureMaxLevelOverride: 3", yaml);
        }

        [Fact]
        public void AWorldCataclysmShowsOnTamesAndStrengthensWildHits()
        {
            // The Blizzard shows on the tame's hover; a wild creature's hit does more in it than in calm.
            Assert.DoesNotContain("Ventisca", run.After("look B"));
            Assert.Contains("Ventisca: frío y movimiento reducido", run.After("look B", 1));
            float inEvent = Health(run.After("hit P 5 from W"), 2) - Health(run.After("hit P 5 from W")); // from full health
            float calm = Health(run.After("hit P 5 from W")) - Health(run.After("hit P 5 from W", 1));
            Assert.True(inEvent > calm * 1.02f, inEvent + " vs " + calm);
            // Without the mod there is no event to start.
            Assert.Contains("Unknown command cataclysm", host.Run("console cataclysm Blizzard"));
        }

        [Fact]
        public void EpicMmoSharesTamingAndKillExperienceAndItsAttributesFeedTheCompanion()
        {
            // Each tame is a milestone for EpicMMO's level, once per creature; Strength shows in the bond
            // and the level in the taming floor.
            string tame = run.After("console tame");
            Assert.Equal(4, Regex.Matches(tame, @"\[TopLeft\] ¡Hito de Doma! \+30 EXP de Cazador").Count);
            Assert.Contains("[Center] Level up! Level 2", tame);
            Assert.Contains("TM_TameExpGiven = 1", run.After("zdo B"));
            Assert.Contains("Level 2, exp 20/200", run.After("console epicmmo"));
            Assert.Contains("Vínculo MMO (Jugador Nv. 2 • Daño +2%)", run.After("look B"));
            Assert.Contains("Doma Bloqueada: Requiere Nivel 5 de EpicMMO, actual: 2)", run.After("look W"));
            // Without the mod a tame gives no experience and no milestone.
            host.Run("pos 700 -700");
            try
            {
                host.Run("spawn Boar 1 0 3 as MMOB");
                Assert.DoesNotContain("Hito de Doma", host.Run("console tame"));
                Assert.DoesNotContain("TM_TameExpGiven", host.Run("zdo MMOB"));
            }
            finally { ZNetScene.instance.Destroy(host.Find("MMOB")); host.Run("pos 0 0"); }
        }

        [Fact]
        public void TheCodexShowsEpicMmoAndEpicLootValues()
        {
            // Strength points count as permanent physical power, the enchanted chest as magic equipment.
            string attributes = run.After("screen");
            Assert.Contains("| Poder Físico\n| 1 %\n| Perm: 1 % | Equip: 0 %", attributes);
            Assert.Contains("| Defensa\n| 5 %\n| Perm: 0 % | Equip: 9 %", attributes);
            string providers = run.After("screen", 1);
            Assert.Contains("|  ACTIVO\n| EpicMMOSystem\n| [Gobernanza de TameMate]\n| Capacidades: Atributos de Progresión\n| Estado en Juego: PhysDmg/Pto: +", providers);
            Assert.Contains("|  ACTIVO\n| EpicLoot\n| [Gobernanza de TameMate]\n| Capacidades: Afijos Mágicos, Escalado de Botín\n| Estado en Juego: Afijos Mágicos y Botín Progresivo Activos", providers);
            // Without the mods both are absent.
            host.Run("key F10");
            host.Run("tick 1");
            host.Run("click Proveedores");
            try
            {
                string none = host.Run("screen");
                Assert.Contains("|  NO PRESENTE\n| EpicMMOSystem", none);
                Assert.Contains("|  NO PRESENTE\n| EpicLoot", none);
            }
            finally { host.Run("key Escape"); }
        }

        [Fact]
        public void TamedSummonersSendNoWavesAndThePresetBoundsStarLevelSystem()
        {
            // The wild summoner calls its wave; once tamed it calls none.
            Assert.Contains("[Info:StarLevelSystem] Greydwarf summons a wave of 2 Skeleton", run.After("tick 21"));
            Assert.DoesNotContain("summons a wave", run.After("tick 21", 1));
            Assert.Contains("Hostile SLS summon waves blocked for tamed creatures; wild summoners unchanged.", run.Output);
            Assert.Contains("SLS biome/conditional/prefab caps bounded by global preset; tamed creatures excluded.", run.Output);
            // The preset's star caps and modifiers go into SLS's settings.
            Assert.Contains("Preset 2: SLS cap 8 stars, bosses 4;", core.Output);
            Assert.Contains("MaxMajorModifiersPerCreature = 2", core.Cfg("MidnightsFX.StarLevelSystem"));
            Assert.Contains("MultiplayerScalingRequiredPlayersNearby = 3", core.Cfg("MidnightsFX.StarLevelSystem"));
            // Without the mod there is nothing to bound or patch.
            Assert.Contains("SLS absent: native creature levels retained.", host.StartLog);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => (m.DeclaringType?.FullName ?? "").StartsWith("StarLevelSystem."));
        }
    }

    // Rules the jobs with other mods rest on.
    public class OtherModsPart1RuleTests
    {
        private static bool Prepare(string yaml, out string repaired, out string reason)
        {
            object[] args = { yaml, null, null };
            bool ok = (bool)AccessTools.Method(typeof(TameMate.Lineages.LineagesPlugin).Assembly.GetType("TameMate.Lineages.SlsLevelSettingsRepair"), "TryPrepare").Invoke(null, args);
            repaired = (string)args[1];
            reason = (string)args[2];
            return ok;
        }

        [Fact]
        public void OnlyACompleteMisplacedBossBlockIsMoved()
        {
            // All ten bosses move under the active section, an existing creature keeps its entry.
            Assert.True(Prepare(StandInModsRun.Yaml, out string repaired, out string reason));
            Assert.StartsWith("# CreatureConfiguration:\n#   Eikthyr:", repaired);
            Assert.Contains("  Greydwarf:\n    CreatureMaxLevelOverride: 0\n    Modifiers: Summoner\n", repaired);
            // No commented-out header: nothing to repair and nothing to report.
            Assert.False(Prepare(StandInModsRun.Yaml.Substring(StandInModsRun.Yaml.IndexOf("Default")), out repaired, out reason));
            Assert.Null(reason);
            // A boss missing from the block, or a cap that differs from the active one, is left for a person.
            Assert.False(Prepare(StandInModsRun.Yaml.Replace("  Fader:\n    CreatureMaxLevelOverride: 3\n", ""), out repaired, out reason));
            Assert.StartsWith("Incomplete misplaced boss-cap block", reason);
            Assert.False(Prepare(StandInModsRun.Yaml + "  Bonemass:\n    CreatureMaxLevelOverride: 5\n", out repaired, out reason));
            Assert.Equal("Conflicting boss cap; neither value was overwritten: Bonemass", reason);
        }
    }
}
