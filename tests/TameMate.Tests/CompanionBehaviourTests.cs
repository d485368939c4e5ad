using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TameMate.Host;
using TameMate.SoldaVia;
using TameMate.Survival;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Companions carry out orders, recover instead of dying, get the survival
    // health floor, leave their belongings once, travel with the player, and a
    // tamed boss gets no enemy HUD.
    [Collection("Host")]
    public class CompanionBehaviourTests
    {
        private readonly HostSession host;

        public CompanionBehaviourTests(HostFixture fixture) { host = fixture.Session; }

        private Vector3 At(string id) => host.Find(id).transform.position;

        private float ToPlayer(string id) => Vector3.Distance(At(id), host.Player.transform.position);

        private static ConfigEntryBase Setting(string guid, string section, string key)
            => Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];

        [Fact]
        public void OrdersAreCarriedOutAndAFightReturnsToTheLastOrder()
        {
            // With a Neck (it bites): Stay holds the point, Follow keeps up and is brought back
            // past 35 m, an attack on the owner is answered and Follow comes back, an Attack order
            // fights and returns to Follow, and E toggles the game's own follow in step.
            // The companions other tests leave would share the formation: they go first.
            HostFixture.RemoveCompanions(host);
            host.Run("pos 0 0");
            host.Run("spawn Neck 1 0 3 as ON");
            host.Run("console tame");
            host.Run("look ON");
            host.Run("tick 1");
            host.Run("console tm order stay");
            host.Run("pos 30 0");
            host.Run("tick 10");
            Assert.True(Vector3.Distance(At("ON"), new Vector3(0f, 32f, 0f)) < 3f, "stays at " + At("ON"));
            host.Run("pos 0 0");
            host.Run("look ON");
            host.Run("tick 1");
            host.Run("console tm order follow");
            host.Run("pos 20 0");
            host.Run("tick 10");
            // Its place in the formation depends on how many companions follow.
            Assert.True(ToPlayer("ON") < 15f && At("ON").x > 8f, "follows: " + At("ON"));
            host.Run("pos 80 0");
            host.Run("tick 2");
            Assert.True(ToPlayer("ON") < 15f, "brought back: " + ToPlayer("ON"));

            // Wild creatures other tests left around would be fought as well: they go too.
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (!c.IsPlayer() && !c.IsTamed() && Vector3.Distance(c.transform.position, host.Player.transform.position) < 60f) ZNetScene.instance.Destroy(c.gameObject);
            host.Run("spawn Greyling 1 6 6 as OG");
            host.Run("hit P 5 from OG");
            host.Run("tick 20");
            Assert.Contains("is gone", host.Run("zdo OG"));
            string zdo = host.Run("zdo ON");
            Assert.Contains("tm_order = 1", zdo);
            Assert.Contains("TM_071_DefenseReturnOrder = 0", zdo);

            host.Run("spawn Greyling 1 4 4 as OG2");
            host.Run("look ON");
            host.Run("tick 1");
            host.Run("console tm order attack");
            // 40 s: a creature the night spawner brings may be fought first.
            host.Run("tick 40");
            Assert.Contains("is gone", host.Run("zdo OG2"));
            string after = host.Run("zdo ON");
            Assert.True(after.Contains("tm_order = 1"), after + string.Join(", ", Character.GetAllCharacters().Select(c => c.name + " " + c.transform.position)));

            // E: the game's follow takes the player (the order's own anchor was no player), then stays.
            host.Run("look ON");
            host.Run("use");
            Assert.Contains("follow = Player", host.Run("zdo ON"));
            host.Run("use");
            Assert.Contains("tm_order = 0", host.Run("zdo ON"));
            HostFixture.Remove(host, "ON");
            host.Run("pos 0 0");
        }

        [Fact]
        public void AProtectedTameIsKnockedOutThenHealed()
        {
            // With "Recovery instead of death" on, a deadly hit leaves 1 HP and a recovery time,
            // further hits do nothing, and the tame is healed when the time is up.
            ConfigEntryBase protect = Setting("solrerex.tamemate", "4 - Care", "Recovery instead of death");
            object was = protect.BoxedValue;
            host.Run("pos 0 0");
            host.Run("config \"4 - Care\" \"Recovery instead of death\" true");
            host.Run("spawn Boar 1 0 3 as KB");
            host.Run("console tame");
            host.Run("spawn Greyling 1 4 4 as KG");
            Assert.Contains("health 1/", host.Run("hit KB 9999 from KG"));
            Assert.Contains("tm_recover_until = ", host.Run("zdo KB"));
            Assert.Contains("health 1/", host.Run("hit KB 50 from KG"));
            HostFixture.Remove(host, "KG");
            host.Run("tick 61");
            string zdo = host.Run("zdo KB");
            Assert.Contains("tm_recover_until = 0", zdo);
            Character kb = host.Find("KB").GetComponent<Character>();
            Assert.Equal(kb.GetMaxHealth(), kb.GetHealth());
            protect.BoxedValue = was;
            HostFixture.Remove(host, "KB");
        }

        [Fact]
        public void AFragileCompanionGetsAHealthFloorKeptOnLevelUp()
        {
            // A Neck (5 HP, 6 damage bite) gets the floor min(4·5, 3·6) = 18 when tamed; a level
            // up recalculates it with +0.5 % a level and heals it fully.
            Assert.Contains("0.7.42 companion survival active", host.StartLog);
            host.Run("pos 0 0");
            host.Run("spawn Neck 1 0 3 as SN");
            Assert.Contains("max_health = 5", host.Run("zdo SN"));
            host.Run("console tame");
            Assert.Contains("max_health = 18\n", host.Run("zdo SN").Replace("\r", ""));
            host.Run("hit SN 4 from P");
            host.Run("look SN");
            host.Run("tick 1");
            host.Run("console tm xp 5000");
            Character sn = host.Find("SN").GetComponent<Character>();
            int level = int.Parse(host.Run("zdo SN").Split('\n').First(l => l.Contains("tm_level = ")).Split('=')[1].Trim());
            Assert.True(level > 1);
            Assert.Equal(18f * (1f + (level - 1) * 0.005f), sn.GetMaxHealth(), 2);
            Assert.Equal(sn.GetMaxHealth(), sn.GetHealth());
            HostFixture.Remove(host, "SN");
        }

        [Fact]
        public void ADeadCompanionsBagIsDroppedOnceOrBuried()
        {
            // The bag's items fall where the tame died, delivered once; with graves on, a
            // tombstone holds them instead.
            ConfigEntryBase protect = Setting("solrerex.tamemate", "4 - Care", "Recovery instead of death");
            ConfigEntryBase graves = Setting("solrerex.tamemate.lineages", "Companion.Graves", "EnableCompanionGraves");
            object wasProtect = protect.BoxedValue, wasGraves = graves.BoxedValue;
            protect.BoxedValue = false;
            graves.BoxedValue = false;
            host.Run("pos 0 0");
            host.Run("spawn Boar 1 0 4 as DB");
            host.Run("console tame");
            host.Run("give Wood 5");
            host.Run("put DB Wood 5");
            Vector3 died = At("DB");
            Assert.Contains("Definitive delivery verified once", host.Run("kill DB"));
            ItemDrop wood = ItemDrop.GetAllInstances().Single(d => d != null && d.m_itemData.m_shared.m_name == "$item_wood" && Vector3.Distance(d.transform.position, died) < 1.5f);
            Assert.Equal(5, wood.m_itemData.m_stack);
            ZNetScene.instance.Destroy(wood.gameObject);

            graves.BoxedValue = true;
            host.Run("spawn Boar 1 0 4 as DB2");
            host.Run("console tame");
            host.Run("give Resin 3");
            host.Run("put DB2 Resin 3");
            Func<int> looseResin = () => ItemDrop.GetAllInstances().Count(d => d != null && d.m_itemData.m_shared.m_name == "$item_resin");
            int resin = looseResin();
            Assert.Contains("[CompanionGraveRecovery] Successfully created TombStone", host.Run("kill DB2"));
            Assert.Contains("(Resin) x3", host.Run("inv Player_tombstone"));
            Assert.Equal(resin, looseResin());
            HostFixture.Remove(host, "Player_tombstone");
            foreach (ItemDrop loot in ItemDrop.GetAllInstances().Where(d => d != null && Vector3.Distance(d.transform.position, died) < 2f).ToList())
                ZNetScene.instance.Destroy(loot.gameObject);
            protect.BoxedValue = wasProtect;
            graves.BoxedValue = wasGraves;
        }

        [Fact]
        public void CompanionsGoThroughAPortalOnceAndWaitOutsideDungeons()
        {
            // A staying tame crosses a portal pair with the player once (002's runner) and keeps
            // its Stay order; at a dungeon entrance it waits outside (the tip says so) until Regroup
            // on the wheel rescues it.
            host.Run("pos 0 0");
            host.Run("spawn Boar 1 0 3 as TB");
            host.Run("console tame");
            host.Run("look TB");
            host.Run("tick 1");
            host.Run("console tm order stay");
            host.Run("spawn portal_wood 1 2 0 as PA");
            host.Run("spawn portal_wood 1 300 0 as PZ");
            host.Run("tick 2");
            host.Run("enter PA");
            Assert.Contains("Portal: domas trasladadas: ", host.Run("tick 5"));
            Assert.True(host.Player.transform.position.x > 290f);
            Assert.True(ToPlayer("TB") < 6f, "crossed: " + ToPlayer("TB"));
            Assert.Contains("tm_order = 0", host.Run("zdo TB"));

            host.Run("spawn dungeon_entrance 1 0 3 as TD");
            host.Run("look TD");
            // The tip is queued, or dropped with its own warning when the long session's queue is full.
            string entered = host.Run("use") + host.Run("tick 5");
            Assert.True(host.Player.transform.position.y > 1500f);
            Assert.True(At("TB").y < 1500f);
            string tip = AdvicePolicy.Key("tamemate_dungeon_wait_0732");
            IList pending = (IList)AccessTools.Field(typeof(AdviceFeature), "pending").GetValue(AccessTools.Field(typeof(AdviceFeature), "instance").GetValue(null));
            Assert.True(host.Player.HaveSeenTutorial(tip) || pending.Cast<object>().Any(a => Traverse.Create(a).Field("Key").GetValue<string>() == tip)
                || entered.Contains("tip not accepted: tamemate_dungeon_wait_0732"));
            host.Run("key U");
            Assert.Contains("compañero(s) rescatados", host.Run("key Alpha7"));
            Assert.True(At("TB").y > 1500f);
            HostFixture.Remove(host, "TB", "PA", "PZ", "TD");
            // Out again, Regroup brings the other tests' companions back out of the dungeon too.
            host.Run("pos 0 0");
            host.Run("key U");
            host.Run("key Alpha7");
        }

        [Fact]
        public void ATamedBossGetsNoEnemyHudOrBossBar()
        {
            // A wild boss shows the boss bar; once tamed it has neither the enemy HUD nor the bar.
            host.Run("pos 0 0");
            host.Run("spawn Eikthyr 1 0 6 as TE");
            host.Run("tick 1");
            Character boss = host.Find("TE").GetComponent<Character>();
            IDictionary huds = (IDictionary)AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance);
            Assert.True(huds.Contains(boss));
            Assert.True(EnemyHud.instance.ShowingBossHud());
            host.Run("console tame");
            host.Run("tick 1");
            Assert.True(boss.IsTamed());
            Assert.False(huds.Contains(boss));
            Assert.NotSame(boss, EnemyHud.instance.GetActiveBoss());
            HostFixture.Remove(host, "TE");
        }

        [Fact]
        public void SurvivalFloorAndSofteningFollowTheirBounds()
        {
            // Rules: the floor is min(240, 4·native, 3·bite) but never below native; only
            // species under 200 HP with a bite get it; +0.5 % a level up to 49 levels; special tiers
            // keep 1. Wild growth against companions is halved and capped, never raised.
            Assert.Equal(18f, SurvivalPolicy0741.FunctionalBase(5f, 6f));
            Assert.Equal(240f, SurvivalPolicy0741.FunctionalBase(100f, 150f));
            Assert.Equal(250f, SurvivalPolicy0741.FunctionalBase(250f, 10f));
            Assert.Equal(5f, SurvivalPolicy0741.FunctionalBase(5f, 0f));
            Assert.Equal(3.6f * 1.04f, SurvivalPolicy0741.HealthScale(5f, 18f, 9, false), 4);
            Assert.Equal(3.6f * 1.245f, SurvivalPolicy0741.HealthScale(5f, 18f, 200, false), 4);
            Assert.Equal(1f, SurvivalPolicy0741.HealthScale(5f, 18f, 9, true));
            Assert.Equal(0.5714f, SurvivalPolicy0741.IncomingFactor(1, 3, 2.5f, 1f), 3);
            Assert.Equal(1f, SurvivalPolicy0741.IncomingFactor(1, 0, 0.8f, 1f));
            Assert.True(SurvivalPolicy0741.IncomingFactor(3, 5, 4f, 3f) < SurvivalPolicy0741.IncomingFactor(3, 5, 4f, 1f));
        }

        [Fact]
        public void PortalAndDungeonTravelRulesPickWhoMoves()
        {
            // Rules: a portal takes own companions in range, an unowned one only if it follows or
            // is the mount (which skips the range), nobody ridden by someone else, and only on the
            // surface; the trip starts once the player has arrived. Dungeon heights and entrances
            // block automatic transit; a staying tame is never pulled back.
            Assert.True(PortalPolicy0737.Eligible(true, false, false, 7L, 7L, false, false, false, 10f, 20f));
            Assert.False(PortalPolicy0737.Eligible(true, false, false, 7L, 7L, false, false, false, 30f, 20f));
            Assert.False(PortalPolicy0737.Eligible(true, false, false, 8L, 7L, true, false, false, 10f, 20f));
            Assert.False(PortalPolicy0737.Eligible(true, false, false, 0L, 7L, false, false, false, 10f, 20f));
            Assert.True(PortalPolicy0737.Eligible(true, false, false, 0L, 7L, false, true, false, 90f, 20f));
            Assert.False(PortalPolicy0737.Eligible(true, false, false, 7L, 7L, false, false, true, 10f, 20f));
            Assert.True(PortalPolicy0737.Surface(1500f, 30f));
            Assert.False(PortalPolicy0737.Surface(30f, 1500.1f));
            Assert.False(PortalPolicy0737.Ready(true, true, 1f));
            Assert.False(PortalPolicy0737.Ready(false, true, 33f));
            Type dungeon = typeof(PortalPolicy0737).Assembly.GetType("TameMate.SoldaVia.DungeonTravelPolicy");
            Func<string, object[], bool> call = (name, args) => (bool)dungeon.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
            Assert.False(call("BlockTransit", new object[] { 30f, 40f, false }));
            Assert.True(call("BlockTransit", new object[] { 30f, 40f, true }));
            Assert.True(call("BlockTransit", new object[] { 30f, 5030f, false }));
            Assert.True(call("BlockRecovery", new object[] { 30f, 40f, true }));
            Assert.False(call("BlockRecovery", new object[] { 30f, 40f, false }));
        }

        [Fact]
        public void AStayingTameWalksBackOnlyPastTheLooseEdge()
        {
            // Rule: an idle staying tame starts back past arrive + 1, a walking one stops inside
            // arrive, a new point counts at once.
            Assert.False(StayPositionPolicy.ShouldReturn(3.9f, 1f, false, false));
            Assert.True(StayPositionPolicy.ShouldReturn(4.1f, 1f, false, false));
            Assert.True(StayPositionPolicy.ShouldReturn(1.1f, 1f, true, false));
            Assert.True(StayPositionPolicy.ShouldReturn(1.1f, 1f, false, true));
            Assert.False(StayPositionPolicy.ShouldReturn(0.9f, 1f, true, false));
        }
    }
}
