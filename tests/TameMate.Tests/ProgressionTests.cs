/*
 * Checks progression on the shared host: the readiness percentage on F8, in the console and on the
 * altar and vegvisir hovers; boss deaths, their announcements and the global keys they set; and
 * how a defeated boss raises its biome's creature tier and wild damage. Tests that set
 * defeated-boss keys remove them in finally blocks, because the world and its keys stay for every
 * later test in the collection. The last test calls DeepNorthAscension and DifficultyManager
 * directly with stub key checks, without the world.
 */
using TameMate.Host;
using TameMate.Lineages;
using Xunit;

namespace TameMate.Tests
{
    // World events and progression: the readiness report, boss-defeat announcements,
    // biome ascension. Every boss key set here is removed again.
    [Collection("Host")]
    public class ProgressionTests
    {
        /// <summary>
        /// Config verb prefix with the quoted section and key; appending true or false switches the
        /// altar readiness hover.
        /// </summary>
        private const string Hover = "config \"10 - Progression & Readiness\" \"Altar inspection\" ";
        private readonly HostSession host;

        public ProgressionTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void ReadinessShowsOnF8TheConsoleTheAltarAndTheVegvisir()
        {
            host.Run("pos 0 0");
            // \d+ keeps the check independent of the current percentage.
            Assert.Matches(@"\[TameMate\] Preparación Praderas vs Eikthyr: \d+% \(", host.Run("key F8"));
            Assert.Contains("[TAMEMATE] REPORTE DE PREPARACIÓN DE BIOMA Y PROGRESIÓN", host.Run("console tm readiness"));
            host.Run("spawn offeraltar_eikthyr 1 -3 3 as RA");
            host.Run("spawn Vegvisit_Eikthyr 1 3 3 as RV");
            foreach (string id in new[] { "RA", "RV" })
            {
                string hover = host.Run("look " + id);
                Assert.Matches(@"\[TameMate\] Preparación para Eikthyr: \d+% \(", hover);
                Assert.Contains("[F8] o 'tm readiness' para ver recomendaciones.", hover);
            }
            // With "Altar inspection" off the altar keeps the game's own text.
            host.Run(Hover + "false");
            string plain = host.Run("look RA");
            // The setting is turned back on right after the look, before any assert, so a failure
            // cannot leave it off for later tests.
            host.Run(Hover + "true");
            Assert.Contains("Offering bowl", plain);
            Assert.DoesNotContain("Preparación para", plain);
        }

        [Fact]
        public void ABossDeathIsAnnouncedAndSetsItsKey()
        {
            try
            {
                host.Run("pos 0 0");
                host.Run("spawn Boar 1 -4 4 as DB");
                // An ordinary creature's death must not produce a boss message.
                Assert.DoesNotContain("ha caído", host.Run("kill DB"));
                host.Run("spawn Eikthyr 1 -4 2 as DE");
                Assert.Contains("⚡ ¡Eikthyr ha caído! Las Praderas despiertan con mayor ferocidad...", host.Run("kill DE"));
                host.Run("spawn TM_OceanBoss 1 0 20 as DO");
                Assert.Contains("🌊 ¡JÖRMUNGANDR HA SIDO DERROTADO!", host.Run("kill DO"));
                string keys = host.Run("console listkeys");
                Assert.Contains("defeated_eikthyr", keys);
                Assert.Contains("defeated_oceanboss", keys);
            }
            finally
            {
                host.Run("console removekey defeated_eikthyr");
                host.Run("console removekey defeated_oceanboss");
                // Ticks after removing the keys let the world settle on "no boss defeated" before
                // the next test.
                host.Run("tick 5");
            }
        }

        [Fact]
        public void DefeatedBossesAscendTheirBiome()
        {
            try
            {
                host.Run("pos 0 0");
                host.Run("spawn Greyling 4 -4 4 as AG1");
                // Before any boss, this spawn shows as Tier 2 Alpha; after Eikthyr the same spawn
                // must show as Tier 3 Apex.
                Assert.Contains("[Tier 2 · Alpha]", host.Run("look AG1"));
                host.Run("kill AG1");
                host.Run("spawn Boar 1 -4 4 as AB1");
                host.Run("spawn Boar 1 -4 6 as AT1");
                // Baseline: 5 damage from one wild boar to another leaves 5 of 10 health.
                Assert.Contains("health 5/10", host.Run("hit AT1 5 from AB1"));
                host.Run("spawn Eikthyr 1 -4 2 as AE");
                host.Run("kill AE");
                host.Run("tick 5");
                // Meadows at ascension 1: a 3-star Greyling steps up, and wild hits grow by the Normal step (x1.15).
                host.Run("spawn Greyling 4 -4 4 as AG2");
                Assert.Contains("[Tier 3 · Apex]", host.Run("look AG2"));
                host.Run("kill AG2");
                host.Run("spawn Boar 1 -4 4 as AB2");
                host.Run("spawn Boar 1 -4 6 as AT2");
                // After ascension the same 5 grows by 1.15 to 5.75, and 10 - 5.75 = 4.25 is shown
                // as 4.3.
                Assert.Contains("health 4.3/10", host.Run("hit AT2 5 from AB2"));
                Assert.Contains("100% (BIOMA ASCENDIDO (Superado))", host.Run("key F8"));
                foreach (string b in new[] { "AB1", "AT1", "AB2", "AT2" }) host.Run("kill " + b);
                // Deep North: Lineages counts the Frozen King's plain key, which the core alone does not.
                host.Run("biome DeepNorth");
                // Before the Frozen King's key is set, the Deep North is not ascended.
                Assert.DoesNotContain("BIOMA ASCENDIDO", host.Run("key F8"));
                host.Run("console setkey defeated_frozenking");
                host.Run("tick 5");
                Assert.Contains("BIOMA ASCENDIDO", host.Run("key F8"));
            }
            finally
            {
                // Clears both boss keys and moves back to the origin even if an assert failed.
                host.Run("console removekey defeated_eikthyr");
                host.Run("console removekey defeated_frozenking");
                host.Run("pos 0 0");
                host.Run("tick 5");
            }
        }

        [Fact]
        public void DeepNorthAscensionCountsEachBossOnceUpToThree()
        {
            // The stub receives a key and a boss name. With every check false, the level is 0.
            Assert.Equal(0, DeepNorthAscension.ComputeDeepNorthAscension((key, boss) => false));
            // Either Frozen King key counts once.
            Assert.Equal(1, DeepNorthAscension.ComputeDeepNorthAscension((key, boss) => boss == "FrozenKing"));
            // With every check true the level is 2, so the Frozen King counts once however many of
            // its keys are set.
            Assert.Equal(2, DeepNorthAscension.ComputeDeepNorthAscension((key, boss) => true));
            // A hook returning 5 still gives 3. The hook is static, so it is reset in finally.
            DeepNorthAscension.CustomAscensionHook = check => 5;
            try { Assert.Equal(3, DeepNorthAscension.ComputeDeepNorthAscension((key, boss) => true)); }
            finally { DeepNorthAscension.CustomAscensionHook = null; }
            // Other biomes keep the core's level; no level means no damage growth.
            int level = 2;
            // For the Meadows the postfix leaves the level passed in by ref unchanged.
            DeepNorthAscension.ComputeBiomeAscensionLevel_Postfix(Heightmap.Biome.Meadows, ref level);
            Assert.Equal(2, level);
            // At level 0 the wild damage multiplier is exactly 1.
            Assert.Equal(1f, DifficultyManager.GetAscendedBiomeDamageMultiplier(0));
        }
    }
}
