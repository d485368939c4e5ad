using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using TameMate.Host;
using TameMate.Lineages;
using TameMate.SoldaVia;
using UnityEngine;
using Xunit;
using Store = TameMate.Lineages.PriorityFixesIntegration.InMemoryEvolutionaryStateStore;

namespace TameMate.Tests
{
    // Creature tiers, their stored identity, the special tiers and the tier aura.
    [Collection("Host")]
    public class TierTests
    {
        private readonly HostSession host;

        public TierTests(HostFixture fixture) { host = fixture.Session; }

        // The core's own API (internal), as the code calls it.
        private static object Core(string type, string method, params object[] args) =>
            AccessTools.Method(typeof(Plugin).Assembly.GetType("TameMate." + type), method).Invoke(null, args);

        private Character C(string id) => host.Find(id).GetComponent<Character>();

        // Takes the test's creatures out of the shared world (no death, so nothing rises again).

        [Fact]
        public void ATierScalesTheCreatureAndItsDamageStaysWithinTheBudget()
        {
            // A 2-star Greyling is Alpha in the Meadows; a 0-star one stays Feral.
            host.Run("pos -60 -60");
            host.Run("spawn Greyling 3 0 4 as TA");
            host.Run("spawn Greyling 1 3 4 as TF");
            host.Run("tick 1");
            Assert.Contains("[Alpha]</color> Greyling", host.Run("look TA"));
            string zdo = host.Run("zdo TA");
            Assert.Contains("tm_tier_hp_init = 1", zdo);
            // 20 × 3 levels × Alpha 1.35, whose bonus the wild budget keeps at 60%: 1.21.
            Assert.Contains("max_health = 72.6", zdo);
            Character alpha = C("TA"), feral = C("TF");
            Assert.Equal(1.22f, alpha.GetVisual().transform.localScale.x, 2);
            Assert.True(alpha.GetRunSpeedFactor() > feral.GetRunSpeedFactor());
            Assert.False(alpha.GetComponent<MonsterAI>().m_fleeIfHurtWhenTargetCantBeReached);
            Assert.True(feral.GetComponent<MonsterAI>().m_fleeIfHurtWhenTargetCantBeReached);
            // Wild damage to the player: the Alpha hits harder than the Feral, but by less than its
            // own tier multiplier (1.15 in the wild).
            Player p = host.Player;
            float Hit(string from) { float before = p.GetHealth(); host.Run("hit P 5 from " + from); return before - p.GetHealth(); }
            float byFeral = Hit("TF"), byAlpha = Hit("TA");
            p.SetHealth(p.GetMaxHealth());
            Assert.InRange(byAlpha / byFeral, 1.01f, 1.14f);
            HostFixture.Remove(host, "TA", "TF");
            host.Run("pos 0 0");
        }

        [Fact]
        public void ACompanionKeepsTheTierOfItsOriginBiome()
        {
            // A wolf tamed in the Meadows stays Feral in the Black Forest, where a wild wolf
            // is Alpha; its origin and natural tier are stored and sealed.
            host.Run("pos 100 100");
            host.Run("spawn Wolf 1 0 3 as TW");
            host.Run("tick 1");
            host.Run("console tame");
            host.Run("teleport 300 100");
            host.Run("tick 46");
            Assert.Contains("[Feral]</color> Wolf", host.Run("look TW"));
            string zdo = host.Run("zdo TW");
            foreach (string key in new[] { "tm_origin_biome", "tm_natural_tier", "tm_natural_sealed", "tm_spawn_lvl_init" })
                Assert.Contains(key + " = 1", zdo.Replace("#" + key.GetStableHashCode(), key));
            host.Run("spawn Wolf 1 0 -4 as TB");
            host.Run("tick 1");
            Assert.Contains("[Alpha]</color> Wolf", host.Run("look TB"));
            HostFixture.Remove(host, "TB", "TW");
            // The mutation of a newborn reads the tier health multiplier through this binding.
            Assert.NotNull(PriorityFixesIntegration.RuntimeBindings.GetHealthMultiplierFunc);
            host.Run("pos 0 0");
        }

        [Fact]
        public void AnUndeadCreatureIsNotTamedByFoodAndKeepsItsProfileWhenTamed()
        {
            // An undead boar (made so by the core's own UndeadSystem.SetUndead) eats, but
            // makes no taming progress; tamed, its tier profile is stored with its base tier (undead
            // combines with any tier) and the Raven has a tip.
            host.Run("pos -60 60");
            host.Run("spawn Boar 1 0 3 as TU");
            host.Run("tick 1");
            Core("UndeadSystem", "SetUndead", C("TU"), true);
            host.Run("give Raspberry 2");
            host.Run("drop Raspberry 2");
            host.Run("tick 20");
            string zdo = host.Run("zdo TU");
            Assert.Contains("TameLastFeeding", zdo);
            Assert.DoesNotContain("TameTimeLeft", zdo);
            host.Run("console tame");
            zdo = host.Run("zdo TU");
            foreach (string key in new[] { "TM_070_BaseTier = 1\n", "TM_070_CataclysmEvent = ", "TM_070_SpecialProfile = 111", "tm_tier_override = 1\n" })
                Assert.Contains(key, zdo);
            Assert.Contains("[Undead • Feral]", host.Run("look TU"));
            HostFixture.Remove(host, "TU");
            var pending = Traverse.Create(typeof(AdviceFeature)).Field("instance").Field("pending").GetValue<System.Collections.IEnumerable>();
            Assert.Contains(pending.Cast<object>(), a => Traverse.Create(a).Field("Key").GetValue<string>() == "tamemate_special_companion_070");
            host.Run("pos 0 0");
        }

        [Fact]
        public void TheTierAuraLightsAndTheUndeadGetTheirEyes()
        {
            // A tiered creature carries the aura child with its light; an undead one the eyes.
            host.Run("pos 60 -60");
            host.Run("spawn Greyling 3 0 4 as TV");
            host.Run("spawn Boar 1 3 4 as TD");
            host.Run("tick 1");
            Transform aura = host.Find("TV").transform.Find("TM_TierAura");
            Assert.NotNull(aura);
            Assert.NotNull(aura.Find("FlameAuraLight").GetComponent<Light>());
            // Lineages refreshes a companion's undead look through UndeadSystem.ApplyUndeadVisuals.
            Assert.NotNull(AccessTools.Field(typeof(CataclysmicHudFormatter), "s_applyUndeadVisuals").GetValue(null));
            Core("UndeadSystem", "SetUndead", C("TD"), true);
            host.Run("console tame");
            host.Run("look TD");
            Assert.NotNull(host.Find("TD").GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.gameObject.name == "TM_UndeadEyes"));
            HostFixture.Remove(host, "TV", "TD");
            host.Run("pos 0 0");
        }

        [Fact]
        public void TheNaturalTierIsResolvedOnceAndSealed()
        {
            int Resolve(Store s, bool tamed, int level, Heightmap.Biome at, int raw) =>
                PriorityFixesIntegration.ResolveAndPersistEvolutionaryTier(s, tamed, level, at, raw, out _);
            // The first biome seen is the origin; Biome.None never pins it; a non-owner writes nothing.
            var s1 = new Store(true, true);
            Assert.Equal(Heightmap.Biome.Swamp, PriorityFixesIntegration.ResolveAndPersistOriginBiome(s1, Heightmap.Biome.Swamp));
            Assert.Equal(Heightmap.Biome.Swamp, PriorityFixesIntegration.ResolveAndPersistOriginBiome(s1, Heightmap.Biome.Plains));
            var s2 = new Store(true, true);
            PriorityFixesIntegration.ResolveAndPersistOriginBiome(s2, Heightmap.Biome.None);
            Assert.Equal(0, s2.GetInt(PriorityFixesIntegration.OriginBiomeHash, 0));
            var guest = new Store(true, false);
            Assert.Equal(3, Resolve(guest, false, 2, Heightmap.Biome.Meadows, 3));
            Assert.Equal(0, guest.GetInt(PriorityFixesIntegration.NaturalTierHash, 0));
            // A wild level-1 creature is not sealed yet, so a later computation replaces its tier;
            // with stars it is sealed and keeps it.
            var w = new Store(true, true);
            Assert.Equal(1, Resolve(w, false, 1, Heightmap.Biome.Meadows, 1));
            Assert.Equal(2, Resolve(w, false, 3, Heightmap.Biome.Meadows, 2));
            Assert.Equal(2, Resolve(w, false, 3, Heightmap.Biome.Plains, 5));
            // The undead flag and an override come before the natural tier; 9 is never stored.
            w.SetInt(PriorityFixesIntegration.IsUndeadHash, 1);
            Assert.Equal(11, Resolve(w, false, 3, Heightmap.Biome.Meadows, 2));
            var o = new Store(true, true);
            o.SetInt(PriorityFixesIntegration.TierOverrideHash, 15);
            Assert.Equal(11, Resolve(o, false, 1, Heightmap.Biome.Meadows, 1));
            var cat = new Store(true, true);
            Assert.Equal(9, Resolve(cat, false, 3, Heightmap.Biome.Swamp, 9));
            Assert.InRange(cat.GetInt(PriorityFixesIntegration.NaturalTierHash, 0), 1, 8);
        }

        [Fact]
        public void NewbornsInheritTheParentsIdentity()
        {
            // The parent's stored natural tier beats its saved tier and the fallback; its origin
            // beats the fallback biome; a newborn owned elsewhere is left alone.
            var parent = new Store(true, true);
            parent.SetInt(PriorityFixesIntegration.NaturalTierHash, 4);
            parent.SetInt(PriorityFixesIntegration.SavedTierHash, 7);
            parent.SetInt(PriorityFixesIntegration.OriginBiomeHash, (int)Heightmap.Biome.Swamp);
            var child = new Store(true, true);
            PriorityFixesIntegration.InheritOffspringEvolutionaryIdentity(parent, 2, Heightmap.Biome.Meadows, child);
            Assert.Equal(4, child.GetInt(PriorityFixesIntegration.NaturalTierHash, 0));
            Assert.Equal((int)Heightmap.Biome.Swamp, child.GetInt(PriorityFixesIntegration.OriginBiomeHash, 0));
            Assert.Equal(1, child.GetInt(PriorityFixesIntegration.NaturalTierSealedHash, 0));
            var orphan = new Store(true, true);
            PriorityFixesIntegration.InheritOffspringEvolutionaryIdentity(null, 0, Heightmap.Biome.None, orphan);
            Assert.Equal(1, orphan.GetInt(PriorityFixesIntegration.NaturalTierHash, 0));
            Assert.Equal(0, orphan.GetInt(PriorityFixesIntegration.OriginBiomeHash, 0));
            var remote = new Store(true, false);
            PriorityFixesIntegration.InheritOffspringEvolutionaryIdentity(parent, 2, Heightmap.Biome.Meadows, remote);
            Assert.Equal(0, remote.GetInt(PriorityFixesIntegration.NaturalTierHash, 0));
        }

        [Fact]
        public void TheEliteRuleNeedsStarsAndAscensionTogether()
        {
            // The transpiler turns `stars || ascended` into `and` where the two outcomes are
            // adjacent elite tiers (4/5); the Feral/Alpha pair (2/3) keeps `or`.
            List<CodeInstruction> Window(OpCode a, OpCode b) => new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldloc_3), new CodeInstruction(OpCodes.Or), new CodeInstruction(OpCodes.Brtrue_S),
                new CodeInstruction(a), new CodeInstruction(OpCodes.Ret), new CodeInstruction(b), new CodeInstruction(OpCodes.Ret),
            };
            Assert.Equal(OpCodes.And, PriorityFixesIntegration.ComputeTier_Transpiler(Window(OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5)).ElementAt(1).opcode);
            Assert.Equal(OpCodes.Or, PriorityFixesIntegration.ComputeTier_Transpiler(Window(OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3)).ElementAt(1).opcode);
        }
    }
}
