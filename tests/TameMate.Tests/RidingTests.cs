using System;
using System.Globalization;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TameMate.Host;
using TameMate.Lineages;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Riding: the virtual saddle, steering, handling, mounted combat, gathering, distance
    // rewards, flying, hits on the rider and the collision guard. Each test rides in its own spot
    // of the map and ends by killing its mount, which lets the player go.
    [Collection("Host")]
    public class RidingTests
    {
        private readonly HostSession host;

        public RidingTests(HostFixture fixture) { host = fixture.Session; }

        private Character Mount(string id) => host.Find(id).GetComponent<Character>();
        private Sadle Saddle(string id) => host.Find(id).GetComponent<Tameable>().m_saddle;

        // RIDE: a tamed creature 3 m ahead, aimed at and mounted with `tm mount`.
        private void Ride(string prefab, string id, int x, int z)
        {
            host.Run($"pos {x} {z}");
            host.Run($"spawn {prefab} 1 0 3 as {id}");
            host.Run("console tame");
            host.Run("look " + id);
            host.Run("tick 1");
            Assert.Contains("Montando compañero.", host.Run("console tm mount"));
            host.Run("tick 1");
        }

        private string Leave(string id)
        {
            string o = host.Run("kill " + id) + host.Run("tick 1");
            if (host.Player.IsAttached()) host.Player.AttachStop(); // a knocked-out mount (recovery on) still carries the rider
            host.Run("pos 0 0");
            return o;
        }

        [Fact]
        public void AnyCompanionIsRiddenOnItsFittedSeat()
        {
            // `tm mount` makes the virtual saddle, fitted to a boar's back (sv); the player
            // sits on it; after getting off, the wheel's "Montar" (U, 6) mounts again.
            Ride("Boar", "RS", 170, 170);
            try
            {
                Sadle saddle = Saddle("RS");
                Assert.Equal("TameMate_VirtualMount", saddle.gameObject.name);
                Assert.Equal(new Vector3(0f, 0.82f, -0.08f), saddle.transform.localPosition);
                Assert.Same(saddle, host.Player.GetDoodadController());
                Assert.Contains("user = " + GameStart.PlayerID, host.Run("zdo RS"));
                host.Player.AttachStop();
                Assert.False(host.Player.IsAttached());
                host.Run("look RS");
                host.Run("tick 1");
                host.Run("key U");
                host.Run("key Alpha6");
                Assert.Same(saddle, host.Player.GetDoodadController());
            }
            finally { Leave("RS"); }
        }

        [Fact]
        public void TheMountGoesWhereTheRiderSteersAndNowhereElse()
        {
            // Ridden, the boar picks no target (a Greyling stands by) and stays put; W moves
            // it (and its rider) forward.
            Ride("Boar", "RT", 170, 130);
            try
            {
                host.Run("spawn Greyling 1 3 4 as RTG");
                Vector3 start = Mount("RT").transform.position;
                host.Run("tick 2");
                Assert.Null(Mount("RT").GetBaseAI().GetTargetCreature());
                Assert.True(Vector3.Distance(start, Mount("RT").transform.position) < 0.01f);
                host.Run("key W hold");
                host.Run("tick 3");
                host.Run("key W release");
                Vector3 end = host.Find("RT").GetComponent<ZNetView>().GetZDO().GetPosition();
                Assert.True(end.z - start.z > 5f, "moved to " + end);
                Assert.True(Vector3.Distance(host.Player.transform.position, Saddle("RT").m_attachPoint.position) < 0.01f);
                host.Run("kill RTG");
            }
            finally { Leave("RT"); }
        }

        [Fact]
        public void HandlingFollowsTheSizeClassAndTheCameraIsPulledBack()
        {
            // A boar is light: acceleration x1.22 while ridden; the camera goes back to at
            // least 10 m, and both return when the ride ends.
            float camera = GameCamera.instance.m_maxDistance;
            Ride("Boar", "RH", 130, 170);
            float baseAcceleration = ZNetScene.instance.GetPrefab("Boar").GetComponent<Character>().m_acceleration;
            try
            {
                host.Run("tick 0.3");
                Assert.Equal(baseAcceleration * 1.22f, Mount("RH").m_acceleration, 3);
                Assert.True(GameCamera.instance.m_maxDistance >= 10f && camera < 10f);
            }
            finally { Leave("RH"); }
            Assert.Equal(camera, GameCamera.instance.m_maxDistance);
        }

        [Fact]
        public void MountedCombatIsPaidOnceFromTheSaddle()
        {
            // Z aims; Space jumps once and pays once (Lineages' jump); empty, it says
            // $msg_nostamina. A bear: left click attacks, C and Alt+C are its second and third attacks.
            Ride("Boar", "RC", 130, 130);
            try
            {
                Assert.Contains("TameMate: apuntado de montura activado", host.Run("key Z"));
                Assert.Contains("desactivado", host.Run("key Z"));
                Character boar = Mount("RC");
                float cost = boar.m_jumpStaminaUsage * Mathf.Clamp01(1f - host.Player.GetSkillFactor(Skills.SkillType.Ride) * 0.4f);
                float before = Saddle("RC").GetStamina();
                host.Run("key Space");
                Assert.Equal(before - cost, Saddle("RC").GetStamina(), 2);
                string said = string.Empty;
                for (int i = 0; i < 12 && !said.Contains("$msg_nostamina"); i++) { host.Run("tick 0.4"); said = host.Run("key Space"); }
                Assert.Contains("$msg_nostamina", said);
            }
            finally { Leave("RC"); }

            Ride("Bjorn", "RJ", 130, 130);
            try
            {
                // The saddle's maximum is SoldaVia's, the 140 the hover promised.
                Assert.Contains("⚡</color> 140 / 140", host.Run("look RJ"));
                float full = Saddle("RJ").GetStamina();
                host.Run("key Mouse0");
                Assert.True(Saddle("RJ").GetStamina() < full);
                host.Run("tick 1");
                Assert.Contains("[TopLeft] <color=#A0FFA0>[Feral]</color> Bjorn: Bjorn_attack2", host.Run("key C"));
                host.Run("tick 1");
                host.Run("key LeftAlt hold");
                Assert.Contains("Bjorn: Bjorn_attack3", host.Run("key C"));
                host.Run("key LeftAlt release");
            }
            finally { Leave("RJ"); }
        }

        [Fact]
        public void TheCoreAloneJumpsFromItsOwnSetting()
        {
            // Core alone: Space jumps and pays "Jump stamina cost" less the riding discount
            // (not the wolf's own cost); with "Mounted jump" off Space does nothing.
            string o = HostProcess.Play(string.Join("\n", "spawn Wolf 1 0 3 as W", "console tame", "look W", "tick 1",
                "console tm mount", "tick 1", "config \"3 - Riding\" \"Jump stamina cost\" 18", "key Space", "zdo W",
                "config \"3 - Riding\" \"Mounted jump\" false", "key Space", "zdo W", "quit"),
                HostProcess.NewFolder("config"), HostProcess.Plugins("TameMate.dll", "TameMate.SoldaVia.dll"));
            var stamina = System.Text.RegularExpressions.Regex.Matches(o, @"stamina = ([\d.]+)");
            Assert.Equal(2, stamina.Count);
            float paid = 100f - float.Parse(stamina[0].Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(paid, 18f * 0.6f, 18f);
            Assert.Equal(stamina[0].Value, stamina[1].Value);
        }

        [Fact]
        public void GatheringWhileMountedFillsTheBagWhenThePlayerIsFull()
        {
            // Right click strikes the tree in front; its wood is picked up; with the player
            // full, dropped wood goes into the mount's saddlebags.
            Ride("Boar", "RG", 170, 90);
            Inventory inv = host.Player.GetInventory();
            int wood = inv.CountItems("$item_wood"), stone = inv.CountItems("$item_stone");
            try
            {
                host.Run("spawn Beech1 1 2 2 as RGT");
                host.Run("key Mouse1");
                host.Run("tick 1");
                Assert.Contains("is gone", host.Run("zdo RGT"));
                Assert.True(inv.CountItems("$item_wood") > wood);
                host.Run("give Stone 2000");
                string id = System.Text.RegularExpressions.Regex.Match(host.Run("drop Wood 1"), @"id=(\d+)").Groups[1].Value;
                ZDOID dropped = host.Find(id).GetComponent<ZNetView>().GetZDO().m_uid;
                host.Run("tick 1");
                Assert.Contains("Wood (Wood) x1", host.Run("inv RG"));
                // The drop leaves the world with its stored record, so it cannot come back.
                Assert.Null(ZDOMan.instance.GetZDO(dropped));
            }
            finally
            {
                inv.RemoveItem("$item_stone", inv.CountItems("$item_stone") - stone);
                inv.RemoveItem("$item_wood", inv.CountItems("$item_wood") - wood);
                Leave("RG");
            }
        }

        [Fact]
        public void RidingAHundredMetresEarnsCompanionExperience()
        {
            // 130 m ridden give one reward: 8 XP (times the experience setting).
            var xp = (ConfigEntry<float>)Chainloader.PluginInfos["solrerex.tamemate"].Instance.Config[new ConfigDefinition("2 - Progression", "Experience multiplier")];
            Ride("Boar", "RX", 150, -90);
            try
            {
                host.Run("key W hold");
                host.Run("tick 60");
                host.Run("key W release");
                Assert.True(Mount("RX").transform.position.z > 10f);
                Assert.Contains("tm_xp = " + Mathf.RoundToInt(8 * xp.Value), host.Run("zdo RX"));
            }
            finally { Leave("RX"); }
        }

        [Fact]
        public void AFlyingMountGoesUpAndDown()
        {
            // Space held climbs, LeftControl held descends (the Controls RPC carries y).
            Ride("Hatchling", "RF", 90, 170);
            try
            {
                float y0 = Mount("RF").transform.position.y;
                host.Run("key Space hold");
                host.Run("tick 1");
                host.Run("key Space release");
                float y1 = Mount("RF").transform.position.y;
                host.Run("key LeftControl hold");
                host.Run("tick 0.5");
                host.Run("key LeftControl release");
                Assert.True(y1 > y0 + 0.5f && Mount("RF").transform.position.y < y1, y0 + " " + y1);
            }
            finally { Leave("RF"); }
        }

        [Fact]
        public void TheMountTakesTheRidersHits()
        {
            // A Greyling's hit on the rider lands on the mount (once per 0.35 s); the
            // rider's own hit on the mount does nothing.
            Ride("Boar", "RD", 130, 90);
            try
            {
                host.Run("spawn Greyling 1 3 3 as RDG");
                Character boar = Mount("RD");
                float player = host.Player.GetHealth(), mount = boar.GetHealth();
                host.Run("hit P 4 from RDG");
                host.Run("hit P 4 from RDG");
                Assert.Equal(player, host.Player.GetHealth());
                Assert.Equal(mount - 4f, boar.GetHealth(), 2);
                host.Run("hit RD 3 from P");
                Assert.Equal(mount - 4f, boar.GetHealth(), 2);
                host.Run("kill RDG");
            }
            finally { Leave("RD"); }
        }

        [Fact]
        public void TheMountsDeathEndsTheRideCleanly()
        {
            // The contact guard starts with the ride; the mount's death throws nothing and
            // lets the rider go.
            host.Run("pos 90 130");
            host.Run("spawn Boar 1 0 3 as RK");
            host.Run("console tame");
            host.Run("look RK");
            host.Run("tick 1");
            host.Run("console tm mount");
            Assert.Contains("rider/body contact guard attached", host.Run("tick 1"));
            string death = Leave("RK");
            Assert.DoesNotContain("Exception", death);
            Assert.False(host.Player.IsAttached());
            Assert.Contains("RiderCollisionGuard mount death crash protection", host.StartLog);
        }

        [Fact]
        public void TheSaddleOfTheAimedCreatureWinsAndAnotherPlayersMountIsRefused()
        {
            // Rules: with two tames overlapping, the hovered creature's saddle in reach is
            // preferred; out of reach, or the same creature, the hover stays. A mount bound to
            // another player refuses its saddle.
            Ride("Boar", "RO", 90, 90);
            host.Player.AttachStop();
            host.Run("spawn Boar 1 1 3 as RO2");
            host.Run("console tame");
            try
            {
                Character a = Mount("RO"), b = Mount("RO2");
                Sadle saddle = Saddle("RO");
                Assert.Same(saddle.gameObject, CataclysmicHudFormatter.TryDisambiguateOverlappingMount(host.Player, b.gameObject, a));
                Assert.Same(b.gameObject, CataclysmicHudFormatter.TryDisambiguateOverlappingMount(host.Player, b.gameObject, b));
                host.Run("pos 90 80");
                Assert.Same(b.gameObject, CataclysmicHudFormatter.TryDisambiguateOverlappingMount(host.Player, b.gameObject, a));
                host.Run("pos 90 90");

                host.Find("RO").GetComponent<ZNetView>().GetZDO().Set("tm_owner".GetStableHashCode(), 777L);
                int mark = host.Transcript.Length;
                Assert.False(saddle.Interact(host.Player, false, false));
                Assert.Contains("TameMate: esta criatura está vinculada a otro jugador", host.Transcript.Substring(mark));
                Assert.False(host.Player.IsAttached());
            }
            finally { host.Run("kill RO2"); Leave("RO"); }
        }
    }
}
