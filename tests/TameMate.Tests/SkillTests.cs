using System;
using System.Linq;
using HarmonyLib;
using TameMate.Host;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // The custom skills and what raises them, souls-like combat, fish,
    // gore, equipping while running and wielding while swimming.
    [Collection("Host")]
    public class SkillTests
    {
        private readonly HostSession host;

        public SkillTests(HostFixture fixture) { host = fixture.Session; }

        // The core's own API (internal), as the code calls it.
        private static object Core(string type, string method, params object[] args) =>
            AccessTools.Method(typeof(Plugin).Assembly.GetType("TameMate." + type), method).Invoke(null, args);

        private static Skills.SkillType Skill(string name) =>
            (Skills.SkillType)AccessTools.Property(typeof(Plugin).Assembly.GetType("TameMate.SkillsEngine"), name).GetValue(null);


        private Inventory Inv => host.Player.GetInventory();

        // A skill's progress (level, then the progress towards the next), to see that XP was given.
        private float Xp(string name)
        {
            Skills.Skill s = host.Player.GetSkills().GetSkillList().FirstOrDefault(k => k.m_info.m_skill == Skill(name));
            return s == null ? 0f : s.m_level * 1000f + s.m_accumulator;
        }

        [Fact]
        public void TwelveSkillsAreRegisteredAndListed()
        {
            // Registered through Jotunn at start, each with its own type; the readiness report lists them.
            Assert.Contains("TameMate SkillsEngine: 12 habilidades registradas con éxito vía Jotunn.", host.StartLog);
            string[] names = { "PackMastery", "VisceralArts", "NecroticLore", "ApexInstinct", "PrimalResilience", "CulinaryArts",
                "HomesteadMastery", "Crafting", "Sailing", "Strength", "Vitality", "Hunting" };
            Assert.Equal(12, names.Select(Skill).Where(t => t != Skills.SkillType.None).Distinct().Count());
            string report = host.Run("console tm readiness");
            Assert.Contains("HABILIDADES NATIVAS NÓRDICAS (12 Árboles)", report);
            foreach (string s in new[] { "Vínculo de Manada", "Artes Culinarias", "Maestría del Hogar", "Caza Ancestral" }) Assert.Contains(s, report);
        }

        [Fact]
        public void ADishIsCountedOnceAndItsFoodLastsLongerAndGivesMore()
        {
            // Placing the raw meat counts the dish for the cook; taking it out does not count it again.
            host.Run("pos 0 0");
            Player p = host.Player;
            p.m_customData.Remove("TM_CookedDishes");
            host.Run("tick 1");
            float culinary = Xp("CulinaryArts");
            host.Run("spawn piece_cookingstation 1 0 2 as CK");
            host.Run("give RawMeat");
            host.Run("look CK");
            host.Run("useitem RawMeat");
            Assert.Equal("1", p.m_customData["TM_CookedDishes"]);
            host.Run("tick 30");
            host.Run("look CK");
            Assert.Contains("done", host.Run("use"));
            host.Run("tick 1");
            Assert.Equal("1", p.m_customData["TM_CookedDishes"]);
            // Cooking raised the skill; the eaten meat gives more than its 30 health and lasts beyond 1200 s.
            Assert.True(Xp("CulinaryArts") > culinary);
            host.Run("useitem CookedMeat");
            Player.Food food = p.GetFoods().Single(f => f.m_name == "CookedMeat");
            Assert.True(food.m_health > 33f && food.m_time > 1200f + 4.5f, food.m_health + " " + food.m_time);
            // The food timer runs slower by the cooked-dish multiplier (1 dish: 1.002), here over a 10 s update.
            float before = food.m_time;
            AccessTools.Method(typeof(Player), "UpdateFood").Invoke(p, new object[] { 10f, false });
            Assert.Equal(10f / 1.002f, before - food.m_time, 2);
            p.GetFoods().Clear();
            p.m_customData.Remove("TM_CookedDishes");
            HostFixture.Remove(host, "CK");
        }

        [Fact]
        public void LifeSkillsRiseFromCraftingHuntingBeingHitAndSailing()
        {
            host.Run("pos 0 0");
            host.Run("tick 1");
            Player p = host.Player;
            float crafting = Xp("Crafting"), hunting = Xp("Hunting"), vitality = Xp("Vitality"), sailing = Xp("Sailing");
            foreach (string g in new[] { "give Wood 5", "give Resin 5", "give Dandelion 2", "give TrophyBoar" }) host.Run(g);
            Assert.Contains("done", host.Run("craft Demister"));
            Assert.True(Xp("Crafting") > crafting);
            Inv.RemoveItem("$item_demister", 1);
            // Hunting: extra meat from a boar killed nearby.
            int meat = Inv.CountItems("$item_rawmeat"), scraps = Inv.CountItems("$item_leatherscraps"), trophies = Inv.CountItems("$item_trophyboar");
            host.Run("spawn Boar 1 0 1 as HB");
            host.Run("hit HB 9999 from P");
            Assert.True(Xp("Hunting") > hunting);
            host.Run("tick 1");
            int gotMeat = Inv.CountItems("$item_rawmeat") - meat;
            Assert.True(gotMeat >= 2, "meat " + gotMeat);
            Inv.RemoveItem("$item_rawmeat", gotMeat);
            Inv.RemoveItem("$item_leatherscraps", Inv.CountItems("$item_leatherscraps") - scraps);
            Inv.RemoveItem("$item_trophyboar", Inv.CountItems("$item_trophyboar") - trophies);
            // Vitality and strength: more health (the game sets it each second) and more carry weight.
            host.Run("spawn Greyling 1 0 6 as HG");
            host.Run("hit P 5 from HG");
            Assert.True(Xp("Vitality") > vitality);
            host.Run("tick 1");
            Assert.True(p.GetMaxHealth() >= 40f, "max health " + p.GetMaxHealth());
            Assert.True(p.GetMaxCarryWeight() >= 325f);
            p.SetHealth(p.GetMaxHealth());
            HostFixture.Remove(host, "HG");
            // Sailing: at the helm, two presses forward set the sail (half speed).
            host.Run("spawn Karve 1 0 1 as HS");
            host.Run("look HS");
            Assert.Contains("done", host.Run("use"));
            host.Run("key W");
            host.Run("tick");
            host.Run("key W");
            host.Run("tick 4");
            p.StopDoodadControl();
            Assert.True(Xp("Sailing") > sailing);
            HostFixture.Remove(host, "HS");
            host.Run("pos 0 0");
        }

        [Fact]
        public void HomesteadMasteryGrowsAtHomeWithCheaperToolsAndLongerRest()
        {
            // The bed makes this the homestead; a harvest there gives XP.
            host.Run("pos 0 0");
            host.Run("tick 1");
            Player p = host.Player;
            float homestead = Xp("HomesteadMastery");
            int mushrooms = Inv.CountItems("$item_mushroom");
            host.Run("spawn bed 1 -2 0 as HBd");
            host.Run("look HBd");
            Assert.Contains("Spawn point set", host.Run("use"));
            host.Run("spawn Pickable_Mushroom 1 0 1 as HM");
            host.Run("look HM");
            host.Run("use");
            Assert.True(Xp("HomesteadMastery") > homestead);
            host.Run("tick 1");
            Inv.RemoveItem("$item_mushroom", Inv.CountItems("$item_mushroom") - mushrooms);
            // A tool's swing costs less than its 10 stamina at home.
            host.Run("give Hammer");
            host.Run("useitem Hammer");
            p.AddStamina(1000f);
            float stamina = p.GetStamina();
            host.Run("key Mouse0");
            Assert.InRange(stamina - p.GetStamina(), 0.1f, 8.5f);
            // Rest lasts its base (300 s, less 60 s without comfort) plus at least 180 s.
            SE_Rested rested = ScriptableObject.CreateInstance<SE_Rested>();
            rested.Setup(p);
            Assert.True(rested.m_ttl >= 420f, "rested " + rested.m_ttl);
            Inv.RemoveItem("$item_hammer", 1);
            host.Run("tick 1");
            Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
            HostFixture.Remove(host, "HBd");
        }

        [Fact]
        public void ParryRipostePackStrikePostureBreakAndBossWeakness()
        {
            // A block raised just before the hit is a parry; the next hit is a riposte.
            host.Run("pos -60 60");
            Player p = host.Player;
            host.Run("give AxeStone");
            host.Run("useitem AxeStone");
            host.Run("spawn Greyling 1 0 3 as SG");
            host.Run("key Mouse1 hold");
            Assert.Contains("¡PARADA PERFECTA!", host.Run("hit P 10 from SG"));
            host.Run("key Mouse1 release");
            Assert.Contains("¡CONTRAGOLPE VISCERAL!", host.Run("hit SG 1 from P"));
            p.SetHealth(p.GetMaxHealth());
            // Pack strike: the player's hits right after a companion's; the fourth builds a posture break.
            host.Run("spawn Boar 1 2 2 as SB");
            host.Run("console tame");
            host.Run("spawn Troll 1 0 5 as ST");
            host.Run("hit ST 5 from SB");
            Assert.Contains("🐾 ¡Ataque Combinado de Manada!", host.Run("hit ST 1 from P"));
            host.Run("hit ST 1 from P");
            host.Run("hit ST 1 from P");
            Assert.Contains("💥 ¡RUPTURA DE POSTURA!", host.Run("hit ST 1 from P"));
            // A boss: its weakness is exploited and the damage floor grants Apex Instinct XP.
            host.Run("tick 1");
            float apex = Xp("ApexInstinct");
            host.Run("spawn Eikthyr 1 4 4 as SE");
            Assert.Contains("¡DEBILIDAD ELEMENTAL EXPLOTADA!", host.Run("hit SE 10 pierce from P"));
            Assert.True(Xp("ApexInstinct") > apex);
            Inv.RemoveItem("$item_axestone", 1);
            HostFixture.Remove(host, "SG", "SB", "ST", "SE");
            host.Run("pos 0 0");
        }

        [Fact]
        public void FishShowTheirTierGiveMoreWhereRarerAndDropFishWhenKilled()
        {
            // A Meadows fish is Feral (one fish), a Black Forest fish Alpha (one more).
            host.Run("pos 0 0");
            int fish = Inv.CountItems("$animal_fish1"), blood = Inv.CountItems("$tm071_text_788");
            host.Run("spawn Fish1 1 0 2 as F1");
            Assert.Contains("[Feral]</color> Perch", host.Run("look F1"));
            host.Run("use");
            Assert.Equal(fish + 1, Inv.CountItems("$animal_fish1"));
            host.Run("spawn Fish1 1 0 1 as F2");
            host.Run("hit F2 20 from P");
            host.Run("tick 1");
            Assert.Equal(fish + 2, Inv.CountItems("$animal_fish1"));
            host.Run("pos 250 0");
            host.Run("spawn Fish1 1 0 2 as F3");
            Assert.Contains("[Alpha]</color> Perch", host.Run("look F3"));
            host.Run("use");
            Assert.Equal(fish + 4, Inv.CountItems("$animal_fish1"));
            Inv.RemoveItem("$animal_fish1", 4);
            Inv.RemoveItem("$tm071_text_788", Inv.CountItems("$tm071_text_788") - blood);
            host.Run("pos 0 0");
        }

        [Fact]
        public void ADefeatedCreatureLeavesBloodForTwoAndAHalfSeconds()
        {
            host.Run("pos 0 0");
            host.Run("tick 1");
            host.Run("spawn Greyling 3 0 4 as GG");
            host.Run("kill GG");
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("vfx_blood_large"));
            host.Run("tick 3");
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("vfx_blood_large"));
        }

        [Fact]
        public void ArmourGoesOnWhileRunningAndTheAxeStaysInHandWhileSwimming()
        {
            // The chest's 1 s equip is not cancelled by running.
            host.Run("pos 0 0");
            Player p = host.Player;
            host.Run("give ArmorLeatherChest");
            host.Run("useitem ArmorLeatherChest");
            host.Run("key LeftShift hold");
            host.Run("key W hold");
            host.Run("tick 1.5");
            host.Run("key W release");
            host.Run("key LeftShift release");
            ItemDrop.ItemData chest = Inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_armorleatherchest");
            Assert.True(p.IsItemEquiped(chest));
            // Swimming in the Ocean the axe stays in hand; with the setting off it is put away.
            host.Run("give AxeStone");
            host.Run("useitem AxeStone");
            ItemDrop.ItemData axe = Inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_axestone");
            host.Run("pos -250 0");
            host.Run("tick 1");
            Assert.True(p.IsSwimming() && p.IsItemEquiped(axe));
            host.Run("config Fase1_Compactacion WieldWhileSwimming false");
            host.Run("tick 1");
            Assert.False(p.IsItemEquiped(axe));
            host.Run("config Fase1_Compactacion WieldWhileSwimming true");
            host.Run("pos 0 0");
            p.UnequipItem(chest);
            Inv.RemoveItem(chest);
            Inv.RemoveItem(axe);
        }

        [Fact]
        public void SkillRaisesWithinThreeQuartersOfASecondAreBankedAndSentWithTheNext()
        {
            // Rule (SkillsEngine.RaiseSkill): an unregistered skill (0) takes nothing; the second raise
            // inside the 0.75 s window is banked and goes out with the next raise after it.
            host.Run("tick 1");
            Player p = host.Player;
            float xp = Xp("NecroticLore");
            Core("SkillsEngine", "RaiseSkill", p, Skills.SkillType.None, 5f);
            Core("SkillsEngine", "RaiseSkill", p, Skill("NecroticLore"), 0.25f);
            float first = Xp("NecroticLore");
            Assert.True(first > xp);
            Core("SkillsEngine", "RaiseSkill", p, Skill("NecroticLore"), 0.25f);
            Assert.Equal(first, Xp("NecroticLore"));
            host.Run("tick 1");
            Core("SkillsEngine", "RaiseSkill", p, Skill("NecroticLore"), 0.25f);
            Assert.Equal(first + 0.5f, Xp("NecroticLore"), 3);
        }

        [Fact]
        public void EveryFifthDishIsAnnouncedAndTheFoodBonusStopsAtHalf()
        {
            // Rules (CompactQolEngine): the count is the player's own; every 5th dish is announced
            // (a Center message the routine policy lets through); 0.2 % a dish, capped at +50 %.
            Player p = host.Player;
            p.m_customData["TM_CookedDishes"] = "3";
            int mark = host.Transcript.Length;
            Core("CompactQolEngine", "OnDishCooked", p);
            Assert.DoesNotContain("Maestría Culinaria", host.Transcript.Substring(mark));
            Core("CompactQolEngine", "OnDishCooked", p);
            Assert.Contains("🍳 ¡Maestría Culinaria! 5 platos cocinados (+1% duración de comida).", host.Transcript.Substring(mark));
            Assert.Equal(1.01f, (float)Core("CompactQolEngine", "GetCulinaryFoodMultiplier", p), 4);
            p.m_customData["TM_CookedDishes"] = "1000";
            Assert.Equal(1.5f, (float)Core("CompactQolEngine", "GetCulinaryFoodMultiplier", p), 4);
            p.m_customData.Remove("TM_CookedDishes");
        }

        [Fact]
        public void TheHomesteadIsWithinSixtyMetresOfTheBed()
        {
            // Rule (SkillsEngine.IsAtHomestead): no bed, no homestead (the player is not in a shelter).
            host.Run("pos 0 0");
            Player p = host.Player;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            bool AtHome() => (bool)Core("SkillsEngine", "IsAtHomestead", p);
            Assert.False(AtHome());
            profile.SetCustomSpawnPoint(p.transform.position + new Vector3(59f, 0f, 0f));
            Assert.True(AtHome());
            profile.SetCustomSpawnPoint(p.transform.position + new Vector3(61f, 0f, 0f));
            Assert.False(AtHome());
            profile.ClearCustomSpawnPoint();
        }

        [Fact]
        public void AParryPaysOneRiposteWithinItsWindow()
        {
            // Rule (SoulsCombatEngine): a recorded parry is used by the next hit; a parry older
            // than the 3.5 s window (at skill 0) pays nothing.
            host.Run("pos -60 -120");
            host.Run("spawn Troll 1 0 4 as RT");
            Character troll = host.Find("RT").GetComponent<Character>();
            Core("SoulsCombatEngine", "OnPlayerParry", troll);
            Assert.Contains("¡CONTRAGOLPE VISCERAL!", host.Run("hit RT 1 from P"));
            Assert.DoesNotContain("¡CONTRAGOLPE VISCERAL!", host.Run("hit RT 1 from P"));
            Core("SoulsCombatEngine", "OnPlayerParry", troll);
            host.Run("tick 4");
            Assert.DoesNotContain("¡CONTRAGOLPE VISCERAL!", host.Run("hit RT 1 from P"));
            HostFixture.Remove(host, "RT");
            host.Run("pos 0 0");
        }
    }
}
