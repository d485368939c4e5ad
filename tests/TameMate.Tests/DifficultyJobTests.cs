using System.IO;
using System.Linq;
using TameMate.Host;
using Xunit;

namespace TameMate.Tests
{
    // The difficulty jobs without Lineages (it takes the set path over and mutes the other mods' files): a host of
    // their own with the core and SoldaVia, the cfgs of four other mods in its config folder and none of
    // WorldCataclysms.
    public sealed class CoreOnlyDifficultyRun
    {
        public static readonly string[] ModCfgs = { "marc.valheim.crimsonblood", "MidnightsFX.StarLevelSystem", "WackyMole.EpicMMOSystem", "TaegukGaming.BiomeLords" };
        public string Config { get; } = HostProcess.NewFolder("config");
        public string Output { get; }

        public CoreOnlyDifficultyRun()
        {
            foreach (string mod in ModCfgs)
                File.WriteAllText(Path.Combine(Config, mod + ".cfg"), "[General]\nEnableWoundBodyMarks = true\nMaxLevel = 99\nRateExp = 9\nChargesPerTrophy = 99\nOther = 7\n");
            Output = HostProcess.Play(string.Join("\n",
                "console tm difficulty hard", "console listkeys", "chat /dificultad facil",
                "key F11", "tick 1", "click Supreme", "tick 1", "console listkeys",
                "config \"0 - Global Difficulty\" \"Difficulty preset\" Normal", "console tm difficulty", "quit"),
                Config, HostProcess.Plugins("TameMate.dll", "TameMate.SoldaVia.dll"));
        }
    }

    public class CoreDifficultyTests : IClassFixture<CoreOnlyDifficultyRun>
    {
        private readonly CoreOnlyDifficultyRun run;

        public CoreDifficultyTests(CoreOnlyDifficultyRun run) { this.run = run; }

        [Fact]
        public void ThePresetFollowsTheCommandChatButtonsAndSetting()
        {
            string o = run.Output;
            Assert.Contains("[TameMate] Dificultad global aplicada: Normal", o.Substring(0, o.IndexOf("world ready")));
            Assert.Contains("Dificultad global cambiada a: 🟠 Difícil", o);
            Assert.Contains("Keys: playerdamage 80, enemydamage 165", o);
            Assert.Contains("⚔ Dificultad Global: 🟢 Fácil", o);
            Assert.Contains("⚔ Dificultad Global: 🔴 Supreme", o);
            Assert.Contains("Keys: playerdamage 65, enemydamage 215", o);
            Assert.Contains("Dificultad actual: 🟡 Normal", o);
            string cfg = File.ReadAllText(Path.Combine(run.Config, "solrerex.tamemate.cfg"));
            Assert.Contains("Difficulty preset = Normal", cfg);
            Assert.Contains("Taming minutes = 15", cfg);
        }

        [Fact]
        public void ThePresetIsWrittenIntoTheOtherModsFilesThatExist()
        {
            string Cfg(string mod) => File.ReadAllText(Path.Combine(run.Config, mod + ".cfg"));
            // The last preset is Normal: 5 stars.
            Assert.Contains("EnableWoundBodyMarks = false", Cfg("marc.valheim.crimsonblood"));
            Assert.Contains("MaxLevel = 5", Cfg("MidnightsFX.StarLevelSystem"));
            Assert.DoesNotContain("RateExp = 9", Cfg("WackyMole.EpicMMOSystem"));
            Assert.DoesNotContain("ChargesPerTrophy = 99", Cfg("TaegukGaming.BiomeLords"));
            Assert.All(CoreOnlyDifficultyRun.ModCfgs, m => Assert.Contains("Other = 7", Cfg(m)));
            Assert.False(File.Exists(Path.Combine(run.Config, "mitsu.worldcataclysms.cfg")));
        }
    }

    // The difficulty jobs with the three plug-ins, as the host starts them.
    [Collection("Host")]
    public class DifficultyJobTests
    {
        private readonly HostSession host;

        public DifficultyJobTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void TheCodexDraftsAppliesAndKeepsTheWorldProfile()
        {
            // The command applies the base preset and opens the codex; a draft is dropped by Cancel
            // and written by Apply.
            Assert.Contains("Códice de dificultad F11 abierto con preset Dificil", host.Run("console tm difficulty hard"));
            Assert.Contains("📜 CÓDICE DE DIFICULTAD Y EXPERIENCIA v0.8.4", host.Run("screen"));
            host.Run("click +");
            host.Run("click Cancelar");
            Assert.Contains("playerdamage 80,", host.Run("console listkeys"));
            host.Run("console tm difficulty hard");
            host.Run("click +");
            Assert.Contains("🛡 TameMate: Dificultad 'Difícil' aplicada con éxito.", host.Run("click Aplicar Cambios"));
            Assert.Contains("playerdamage 85,", host.Run("console listkeys"));
            string profile = Path.Combine(host.ConfigDir, "TameMate", "difficulty_worlds", "world_" + ZNet.instance.GetWorldUID() + ".json");
            Assert.Contains("Dificil", File.ReadAllText(profile));

            // A new start on the same config folder: the core's setting was synced, and the world's
            // profile is applied when the world loads.
            string again = HostProcess.Play("quit", host.ConfigDir);
            Assert.Contains("[TameMate] Dificultad global aplicada: Dificil", again);
            Assert.Contains("Combat rates applied: Player x0.85", again);

            // On Difícil a wild creature's max health is 1.25 times its own and it starts at
            // full health (a level-3 one too, whose tier sets its health); a tame's is not raised.
            host.Run("spawn Greyling 1 3 3 as DG");
            host.Run("spawn Greyling 3 -3 3 as DG3");
            Character g = host.Find("DG").GetComponent<Character>();
            Assert.Equal(g.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_maxHealth) * 1.25f, g.GetMaxHealth(), 3);
            foreach (Character wild in new[] { g, host.Find("DG3").GetComponent<Character>() })
            {
                host.Run("hit " + host.IdOf(wild.gameObject) + " 1");
                Assert.InRange(wild.GetHealth(), wild.GetMaxHealth() - 1f, wild.GetMaxHealth() - 0.9f); // its tier may take a little off the hit
            }
            HostFixture.Remove(host, "DG3");
            g.SetTamed(true);
            Assert.Equal(g.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_maxHealth), g.GetMaxHealth(), 3);

            host.Run("console tm difficulty normal");
            host.Run("click Restablecer Todo");
            host.Run("click Aplicar Cambios");
        }

        [Fact]
        public void AClientThatIsNotAdminMayNotChangeTheDifficulty()
        {
            ZNet.instance.SetServer(false, true, false);
            ZNet.instance.SetAdmin(false);
            try
            {
                Assert.False(DifficultyManager.HasAuthority());
                string keys = host.Run("console listkeys");
                host.Run("console tm difficulty supreme");
                Assert.Contains("[👁️ Cliente Remoto - Solo Lectura]", host.Run("screen"));
                Assert.DoesNotContain("aplicada con éxito", host.Run("click Aplicar Cambios"));
                Assert.Equal(keys, host.Run("console listkeys"));
                Assert.DoesNotContain("Difficulty preset = Supreme", File.ReadAllText(Path.Combine(host.ConfigDir, "solrerex.tamemate.cfg")));
            }
            finally
            {
                ZNet.instance.SetServer(true, false, false);
                ZNet.instance.SetAdmin(true);
                host.Run("click Cerrar Códice");
            }
        }

        [Fact]
        public void WithoutStarLevelSystemNothingRepairsItsSettings()
        {
            // The repair runs only with that mod loaded.
            Assert.DoesNotContain("SLS", host.StartLog.Split('\n').Where(l => l.Contains("repair")).FirstOrDefault() ?? "");
        }
    }
}
