using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TameMate.Host;
using TameMate.Lineages;
using Xunit;

namespace TameMate.Tests
{
    // Jobs with other mods, part 2: RegresoAlCadaver, CofreFijo, Seasonality's season keys,
    // PortablePals, BossAdd, SeasonalSLSBridge (skins), RideOnTroll and the Monstrum creatures.
    // A mod's job is played in a host of its own whose plug-ins folder holds the three TameMate assemblies and
    // that mod's stand-in (stubs/); the shared in-process host has none of them.
    public class OtherModsPart2Tests
    {
        private static string Play(string mod, out string config, params string[] lines)
        {
            config = HostProcess.NewFolder("config");
            string plugins = mod == null ? null : HostProcess.Plugins("TameMate.SoldaVia.dll", "TameMate.dll", "TameMate.Lineages.dll", mod + ".dll");
            return HostProcess.Play(string.Join("\n", lines) + "\nquit\n", config, plugins);
        }

        private static string Play(string mod, params string[] lines) => Play(mod, out _, lines);

        [Fact]
        public void RegresoAlCadaverReturnRescuesTheCompanionsAtTheCorpse()
        {
            // The wolf (10/80) stayed by the respawn point, 40 m from where the player died; F9 takes
            // the player back, and Lineages' routine brings the wolf, heals it by a quarter and shields it.
            string o = Play("RegresoAlCadaver", new[] { "spawn Wolf 1 0 3 as W", "console tame", "hit W 70", "teleport 40 0", "kill P", "tick 11",
                "key F9", "tick 1", "zdo W", "hit W 10" }.Concat(Enumerable.Repeat("tick 50\nlook Raven\nuse", 11)).ToArray());
            Assert.Contains("[PelroliaBridge] Mod 'RegresoAlCadaver' conectado con éxito", o);
            Assert.Contains("✦ RESCATE SAGRADO DE PELROLIA ✦</color>\n<color=#87CEFA>1 compañero(s) protegido(s) con Escudo Divino (15s)", o);
            Assert.Matches(@"zdo Wolf\(W\) \S+ owner=\S+ at \((3[6-9]|4[0-4])\.", o);
            Assert.Contains("hit Wolf(W) 10 slash: health 30/80", o);
            Assert.Contains("<color=#FFD700>Pelrolia — Rescate Sagrado:</color> Tus compañeros han sido reagrupados", o);
        }

        [Fact]
        public void CofreFijoSendEmptiesTheSaddlebagsIntoTheirChests()
        {
            // U is taken from CofreFijo's refill; its send key J moves the wolf's wood into the chest
            // that keeps wood, while the resin (no chest keeps it) stays in the bag.
            string o = Play("CofreFijo", out string config, "spawn piece_chest_wood 1 3 0 as C", "give Wood 2", "put C Wood 1",
                "spawn Wolf 1 0 3 as W", "console tame", "put W Wood 1", "give Resin 3", "put W Resin 3", "key J", "tick 1", "inv C", "inv W");
            Assert.Contains("[PelroliaBridge] Mod 'CofreFijo' conectado y armonizado con éxito", o);
            Assert.Contains("TeclaRellenar = None", File.ReadAllText(Path.Combine(config, "velratec.cofrefijo.cfg")));
            Assert.Contains("[Center] Alforjas de compañeros: 1 objeto(s) guardado(s) en cofres.", o);
            Assert.Contains("1 item(s)\n  Wood (Wood) x2", o);
            Assert.Contains("1 item(s)\n  Resin (Resin) x3", o);
        }

        [Fact]
        public void SeasonKeysChangeXpHitsAndTheHover()
        {
            // Spring gives 1.25 times the XP, Winter adds 10 % frost to a tame's hit and Autumn 5 % slash
            // and its hover line; with no season key nothing changes.
            string o = Play(null, "spawn Boar 1 0 3 as B", "console tame", "spawn Greydwarf 1 3 3 as G", "look B", "tick 1",
                "hit G 10 from B", "console setkey Season_Winter", "tick 3", "hit G 10 from B",
                "console removekey Season_Winter", "console setkey Season_Fall", "tick 3", "hit G 10 from B", "look B",
                "console removekey Season_Fall", "console setkey Season_Spring", "tick 3", "console tm xp 100", "console tm status",
                "console removekey Season_Spring", "tick 3", "console tm xp 100", "console tm status");
            Assert.Contains("from Boar(B): health 30/40", o);
            Assert.Contains("from Boar(B): health 19/40", o);
            Assert.Contains("from Boar(B): health 8.5/40", o);
            Assert.Contains("<color=#FFD070>🍂 Otoño:</color> Cosecha (recolección montada +50% radio)", o);
            int[] xp = Regex.Matches(o, @"Boar: nivel=\d+, xp=(\d+)").Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();
            Assert.Equal(2, xp.Length);
            Assert.Equal(xp[0], (int)Math.Round((xp[1] - xp[0]) * 1.25));
        }

        [Fact]
        public void PortablePalsKeepsTheKeysTheCompanionsWrite()
        {
            // The 33 keys, with the buffs under the names CompanionState writes.
            string o = Play("PortablePals", "tick 1");
            Assert.Contains("PortablePals detectado: 33 claves ZDO de TameMate registradas para conservación en Pal Stones.", o);
            Assert.Contains("keep the stored value tm_buff_necro_fury\n", o);
            Assert.Contains("keep the stored value tm_buff_spectral_veil\n", o);
            Assert.DoesNotContain("keep the stored value tm_necro_fury", o);
        }

        [Fact]
        public void BossAddOrphanCorpseBurstIsPurgedSoTheTeleportLands()
        {
            // BossAdd 1.2.4 leaves its Bonemass corpse burst's ZDO behind; the zone cannot finish
            // loading, and the adapter purges it on the third look so the teleport lands.
            string o = Play("BossAdd", "spawn Bonemass 1 0 10 as BM", "tick 1", "kill BM", "tick 4", "teleport 20 0");
            Assert.Contains("0.8.1 BossAdd compatibility active", o);
            Assert.Contains("> teleport 20 0\n[Warning:TameMate Lineages Compatibility] [TameMate BossAddAdapter] Recuperado sector (0, 0): purgados 1 ZDO(s) huérfanos estancados de vfx_corpse_destruction_large.", o);
            Assert.Contains("the player is at (20.0, 32.0, 0.0)", o);
        }

        [Fact]
        public void SeasonalSkinsStayOnTamedCompanions()
        {
            // The bridge skins wild creatures only; TameMate keeps the skin on its tames until the season ends.
            string o = Play("SeasonalSLSBridge", "console setkey Season_Winter", "spawn Wolf 1 0 4 as W", "tick 1", "console tame", "tick 2",
                "console removekey Season_Winter", "tick 1");
            Assert.Contains("Bridge visual eligibility extended to companions; seasonal gameplay eligibility unchanged.", o);
            int worn = o.IndexOf("Wolf wears the Winter skin"), tamed = o.IndexOf("Wolf is now tame"), lost = o.IndexOf("Wolf lost its seasonal skin");
            Assert.True(worn >= 0 && worn < tamed && o.IndexOf("> console removekey") < lost, o);
        }

        [Fact]
        public void TrollsAreRiddenThroughRideOnTroll()
        {
            // RideOnTroll: the troll is that mod's to tame, and `tm mount` hands it the ride.
            string o = Play("RideOnTroll", "spawn Troll 1 0 4 as T", "tick 1", "console tame", "look T", "tick 1", "console tm mount");
            Assert.Contains("RideOnTroll detectado: la orden Montar de TameMate usará su controlador nativo para los trolls.", o);
            Assert.Contains("Montura externa activada para <color=#A0FFA0>[Feral]</color> Troll mediante RideOnTroll.\nMontando compañero.", o);
        }

        [Fact]
        public void MonstrumBossesWaitForTheRealmAndItsBeastsAreRidden()
        {
            // Monstrum Fire and Ice: Gorr waits for Fader and shows its own requirements; a tamed arctic
            // wolf is ridden with the observed quadruped seat.
            string o = Play(null, "spawn BossGorr_TW 1 0 4 as M", "tick 1", "key LeftShift hold", "look M", "key LeftShift release",
                "console setkey defeated_fader", "tick 1", "look M", "spawn ArcticWolf_TW 1 3 3 as A", "console tame", "look A", "tick 1",
                "console tm mount", "tick 1");
            Assert.Contains("0.7.41 Monstrum Fire and Ice taming active", o);
            Assert.Contains("[DOMA BLOQUEADA]</color> <color=#FFDD88><color=#FF5555>Voluntad inquebrantable:</color> Debes derrotar al jefe de este reino", o);
            Assert.Contains("Doma: requisito base de progresión 81 | FUE 55 | AGI 30 | INT 26 | CUE 51 | VIG 42", o);
            Assert.Contains("> look M\n[host] hover BossGorr_TW(M): <color=#A0FFA0>[Feral]</color> Gorr\n<color=#FFD700>[Tier 1 · Feral]</color> Gorr ( $hud_wild, $hud_tamefrightened )\n<color=#FFAA00>⚔️ Doma por Combate", o);
            Assert.Contains("Montando compañero.", o);
            Assert.Contains("0.7.45 diagnostic r2: creature=ArcticWolf_TW(Clone)", o);
        }

        [Fact]
        public void CorpseRescueTakesOwnFollowersAndHealsTheBadlyHurt()
        {
            // Rules: an owned companion on Follow, or a direct follower with no place order, is
            // rescued; another player's, a boss, or one holding a Guard order is not. Below 35 % health
            // a quarter of the maximum is healed.
            bool Rescue(bool boss, bool following, long owner, int order, bool command) =>
                PriorityFixesIntegration.EvaluateCompanionRescueEligibility(false, true, boss, false, true, true, following, false, false, owner, order, command, 7L);
            Assert.True(Rescue(false, false, 7L, PriorityFixesIntegration.OrderFollow, true));
            Assert.True(Rescue(false, true, 0L, PriorityFixesIntegration.OrderStay, false));
            Assert.False(Rescue(false, true, 8L, PriorityFixesIntegration.OrderFollow, false));
            Assert.False(Rescue(true, true, 7L, PriorityFixesIntegration.OrderFollow, false));
            Assert.False(Rescue(false, true, 7L, PriorityFixesIntegration.OrderGuard, true));
            Assert.True(PriorityFixesIntegration.ShouldApplyEmergencyHealing(69f, 200f, out float heal));
            Assert.Equal(50f, heal);
            Assert.False(PriorityFixesIntegration.ShouldApplyEmergencyHealing(70f, 200f, out _));
        }

        [Fact]
        public void MonstrumNamesAreKnownAndFedTheirRealmsDiet()
        {
            // Monstrum taming's table: its prefabs are supported by hash; diets follow the name, the
            // skeletal hound before the fire one.
            Assert.True(MonstrumTaming.IsMonstrum("BossGorr_TW".GetStableHashCode()));
            Assert.False(MonstrumTaming.IsMonstrum("Wolf".GetStableHashCode()));
            string Diet(string name) { MonstrumTaming.AssignDietPrefix(null, ref name); return name; }
            Assert.Equal("undead", Diet("SurtrBones_TW"));
            Assert.Equal("fire", Diet("SurtrHound_TW"));
            Assert.Equal("deer", Diet("ArcticMammoth_TW"));
            Assert.Equal("giant", Diet("BossGorr_TW"));
            Assert.Equal("ArcticWolf_TW", Diet("ArcticWolf_TW"));
        }
    }

    // Without the other mods (the shared host): nothing of theirs is installed, their keys do nothing,
    // and with no season key the seasons change nothing.
    [Collection("Host")]
    public class WithoutOtherModsPart2Tests
    {
        private readonly HostSession host;

        public WithoutOtherModsPart2Tests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void NothingOfTheAbsentModsIsInstalled()
        {
            string log = host.StartLog;
            foreach (string line in new[] { "[PelroliaBridge] Mod", "PortablePals detectado", "BossAdd compatibility active", "Bridge visual eligibility", "RideOnTroll detectado", "Seasonality detectado" })
                Assert.DoesNotContain(line, log);
            Assert.Contains("0.7.41 Monstrum Fire and Ice taming active", log);
            string o = host.Run("key F9") + host.Run("key J") + host.Run("tick 1");
            Assert.DoesNotContain("RESCATE", o);
            Assert.DoesNotContain("Alforjas de compañeros", o);
            Type season = typeof(TameMate.Plugin).Assembly.GetType("TameMate.SeasonBridge");
            float Loot() => (float)season.GetProperty("LootRadiusMultiplier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Equal(1f, Loot());
            // Autumn (Seasonality's key, here by the game's cheat) widens the mounted pickup radius by half.
            host.Run("console setkey Season_Fall");
            host.Run("tick 3");
            Assert.Equal(1.5f, Loot());
            host.Run("console removekey Season_Fall");
            host.Run("tick 3");
            Assert.Equal(1f, Loot());
        }
    }
}
