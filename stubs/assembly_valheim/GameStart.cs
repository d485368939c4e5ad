// Stand-in for the game's own start (what the game's scenes and asset files hold): the prefabs of
// creatures, items and pieces (plain GameObjects with the components the game puts on them, no art),
// the English words of their names, and the world scene: server session (ZNet, ZDOMan, ZRoutedRpc),
// ZNetScene, ObjectDB, ZoneSystem, EnvMan, Game, the HUDs, Hugin the Raven, a zone spawn system, a small biome map and the local player.
// Stand-in only: the host calls LoadPrefabs (before the plug-ins load, like the game's assets), then
// StartWorld (the game scene, after the plug-ins' Awake, as when a world is entered).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a small imitation of the game's loaded assets and world scene so that plug-ins can run
/// without the game. LoadPrefabs runs once: it registers the English words, then builds item
/// prefabs, the wisp, creatures, pieces, the player prefab and effects, all into shared static
/// lists keyed by name. Creatures and pieces look up their drops, foods and keys through Item,
/// which makes a plain material item for any name that is not yet a prefab. StartWorld calls
/// LoadPrefabs, then feeds those lists into ZNetScene and ObjectDB, adds the scene managers, HUDs,
/// the raven, a zone spawner and the cheat commands. SpawnPlayer needs StartWorld to have run
/// first, since it uses Game.instance.
/// </summary>
public static class GameStart
{
    public const long SessionID = 1001L;
    public const long PlayerID = 424242L;
    public const string PlayerName = "Player";

    // ---- the data: creatures ----
    // prefab, name token, English name, kind (C = Character, H = Humanoid, B = Humanoid beast without hands),
    // AI (M = MonsterAI, A = AnimalAI), faction, health, height, tameable, boss defeat key ("" = not a boss), flying, eats, drops,
    // attack (slash damage of its melee attack item, "<prefab>_attack", 0 = none), attacks (how many such items:
    // "<prefab>_attack", "<prefab>_attack2", ...)
    private sealed class Creature
    {
        public string Prefab, Token, English, Kind, AI, DefeatKey;
        public Character.Faction Faction;
        public float Health, Height, Attack;
        public int Attacks;
        public bool Tameable, Flying, Procreates;
        public string[] Eats, Drops;
    }

    private static Creature C(string prefab, string token, string english, string kind, string ai, Character.Faction faction, float health, float height,
        bool tameable = false, string defeatKey = "", bool flying = false, bool procreates = false, string eats = "", string drops = "", float attack = 0f, int attacks = 1)
        => new Creature
        {
            Prefab = prefab, Token = token, English = english, Kind = kind, AI = ai, Faction = faction, Health = health, Height = height, Attack = attack, Attacks = attacks,
            Tameable = tameable, DefeatKey = defeatKey, Flying = flying, Procreates = procreates,
            Eats = eats.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), Drops = drops.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
        };

    private static readonly Creature[] s_creatures =
    {
        C("Boar", "$enemy_boar", "Boar", "C", "M", Character.Faction.AnimalsVeg, 10f, 1.0f, tameable: true, procreates: true, eats: "Raspberry Blueberries Mushroom Carrot Turnip", drops: "RawMeat LeatherScraps TrophyBoar"),
        C("Greyling", "$enemy_greyling", "Greyling", "H", "M", Character.Faction.ForestMonsters, 20f, 1.2f, eats: "", drops: "Resin"),
        C("Greydwarf", "$enemy_greydwarf", "Greydwarf", "H", "M", Character.Faction.ForestMonsters, 40f, 1.6f, drops: "Stone Wood TrophyGreydwarf"),
        C("Skeleton", "$enemy_skeleton", "Skeleton", "H", "M", Character.Faction.Undead, 40f, 1.8f, drops: "BoneFragments TrophySkeleton"),
        C("Wolf", "$enemy_wolf", "Wolf", "C", "M", Character.Faction.MountainMonsters, 80f, 1.1f, tameable: true, procreates: true, eats: "RawMeat DeerMeat", drops: "WolfPelt TrophyWolf"),
        C("Bjorn", "$enemy_bjorn", "Bjorn", "B", "M", Character.Faction.ForestMonsters, 600f, 2.4f, drops: "TrophyBjorn", attack: 20f, attacks: 3),
        C("Deer", "$enemy_deer", "Deer", "C", "A", Character.Faction.AnimalsVeg, 10f, 1.6f, drops: "DeerMeat DeerHide TrophyDeer"),
        C("Neck", "$enemy_neck", "Neck", "B", "M", Character.Faction.AnimalsVeg, 5f, 0.6f, drops: "NeckTail TrophyNeck", attack: 6f),
        C("Troll", "$enemy_troll", "Troll", "H", "M", Character.Faction.ForestMonsters, 600f, 4.0f, drops: "TrollHide TrophyTroll"),
        C("Lox", "$enemy_lox", "Lox", "C", "M", Character.Faction.PlainsMonsters, 1000f, 3.0f, tameable: true, procreates: true, eats: "Cloudberry Barley Flax", drops: "LoxMeat LoxPelt"),
        C("Hatchling", "$enemy_thehatchling", "Drake", "C", "M", Character.Faction.MountainMonsters, 100f, 1.2f, tameable: true, flying: true, eats: "RawMeat", drops: "FreezeGland"),
        C("Serpent", "$enemy_serpent", "Sea Serpent", "C", "M", Character.Faction.SeaMonsters, 800f, 2.0f, drops: "SerpentMeat SerpentScale TrophySerpent"),
        C("Eikthyr", "$enemy_eikthyr", "Eikthyr", "C", "M", Character.Faction.Boss, 500f, 2.5f, defeatKey: "defeated_eikthyr", drops: "HardAntler TrophyEikthyr"),
        C("gd_king", "$enemy_gdking", "The Elder", "C", "M", Character.Faction.Boss, 2500f, 8.0f, defeatKey: "defeated_gdking", drops: "CryptKey TrophyTheElder"),
        C("Bonemass", "$enemy_bonemass", "Bonemass", "H", "M", Character.Faction.Boss, 5000f, 5.0f, defeatKey: "defeated_bonemass", drops: "Wishbone TrophyBonemass"),
        C("Dragon", "$enemy_dragon", "Moder", "C", "M", Character.Faction.Boss, 7500f, 6.0f, defeatKey: "defeated_dragon", flying: true, drops: "DragonTear TrophyDragonQueen"),
        C("GoblinKing", "$enemy_goblinking", "Yagluth", "H", "M", Character.Faction.Boss, 10000f, 5.0f, defeatKey: "defeated_goblinking", drops: "YagluthDrop TrophyGoblinKing"),
        C("SeekerQueen", "$enemy_seekerqueen", "The Queen", "C", "M", Character.Faction.Boss, 12500f, 5.0f, defeatKey: "defeated_queen", drops: "QueenDrop TrophySeekerQueen"),
        C("Fader", "$enemy_fader", "Fader", "H", "M", Character.Faction.Boss, 20000f, 8.0f, defeatKey: "defeated_fader", drops: "FaderDrop TrophyFader"),
        // Two creatures of the Monstrum content mod (Therzie.Monstrum), as its assets add them to the game's prefabs.
        C("ArcticWolf_TW", "$enemy_arcticwolf_tw", "Arctic Wolf", "C", "M", Character.Faction.MountainMonsters, 150f, 1.3f, drops: "WolfPelt"),
        C("BossGorr_TW", "$enemy_bossgorr_tw", "Gorr", "H", "M", Character.Faction.Boss, 8000f, 5.0f),
    };

    // ---- the data: items ----
    // prefab, type, max stack, weight, food health, food stamina (0 = not food). The name token is
    // "$item_" + the prefab name in lower case; the English word is the prefab name.
    private static readonly (string prefab, ItemDrop.ItemData.ItemType type, int stack, float weight, float food, float stamina)[] s_items =
    {
        ("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 7f, 20f),
        ("Blueberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 8f, 25f),
        ("Cloudberry", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 13f, 40f),
        ("Mushroom", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f, 15f, 15f),
        ("Carrot", ItemDrop.ItemData.ItemType.Consumable, 50, 0.3f, 10f, 32f),
        ("Turnip", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, 0f, 0f),
        ("Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 0.2f, 8f, 35f),
        ("RawMeat", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f, 0f),
        ("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20, 1f, 30f, 10f),
        ("DeerMeat", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f, 0f),
        ("NeckTail", ItemDrop.ItemData.ItemType.Material, 20, 0.5f, 0f, 0f),
        ("LoxMeat", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f, 0f),
        ("SerpentMeat", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f, 0f),
        ("Barley", ItemDrop.ItemData.ItemType.Material, 50, 0.2f, 0f, 0f),
        ("BarleyFlour", ItemDrop.ItemData.ItemType.Material, 20, 0.5f, 0f, 0f),
        ("Flax", ItemDrop.ItemData.ItemType.Material, 50, 0.2f, 0f, 0f),
        ("Dandelion", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0f, 0f),
        ("Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f, 0f),
        ("FineWood", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f, 0f),
        ("YggdrasilWood", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f, 0f),
        ("Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f, 0f),
        ("Resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, 0f, 0f),
        ("Coal", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f, 0f),
        ("Sap", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f, 0f),
        ("Eitr", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f, 0f),
        ("BlackCore", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("RoyalJelly", ItemDrop.ItemData.ItemType.Material, 50, 0.2f, 0f, 0f),
        ("FlametalNew", ItemDrop.ItemData.ItemType.Material, 30, 1f, 0f, 0f),
        ("SurtlingCore", ItemDrop.ItemData.ItemType.Material, 20, 1f, 0f, 0f),
        ("Chitin", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f, 0f),
        ("FreezeGland", ItemDrop.ItemData.ItemType.Material, 20, 0.5f, 0f, 0f),
        ("BoneFragments", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f, 0f),
        ("Guck", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("Bloodbag", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f, 0f),
        ("Ruby", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0f, 0f),
        ("Amber", ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0f, 0f),
        ("Coins", ItemDrop.ItemData.ItemType.Material, 999, 0.01f, 0f, 0f),
        ("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50, 0.5f, 0f, 0f),
        ("DeerHide", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("WolfPelt", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("TrollHide", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f, 0f),
        ("LoxPelt", ItemDrop.ItemData.ItemType.Material, 50, 2f, 0f, 0f),
        ("SerpentScale", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("HardAntler", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("YagluthDrop", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 0f, 0f),
        ("MeadStaminaMinor", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 0f, 0f),
        ("MeadTasty", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 0f, 0f),
        ("MeadPoisonResist", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 0f, 0f),
        ("MeadFrostResist", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 0f, 0f),
        ("TankardAnniversary", ItemDrop.ItemData.ItemType.Misc, 1, 1f, 0f, 0f),
        ("CryptKey", ItemDrop.ItemData.ItemType.Utility, 1, 1f, 0f, 0f),
        ("Wishbone", ItemDrop.ItemData.ItemType.Utility, 1, 0.3f, 0f, 0f),
        ("Demister", ItemDrop.ItemData.ItemType.Utility, 1, 0.3f, 0f, 0f),
        ("DragonTear", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, 0f, 0f),
        ("QueenDrop", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, 0f, 0f),
        ("FaderDrop", ItemDrop.ItemData.ItemType.Material, 50, 0.3f, 0f, 0f),
        ("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, 0f, 0f),
        ("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 2f, 0f, 0f),
        ("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, 0f, 0f),
        ("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 1, 5f, 0f, 0f),
        ("ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 1, 5f, 0f, 0f),
        ("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 1, 1f, 0f, 0f),
        ("AncientSeed", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("WitheredBone", ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f),
        ("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyNeck", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyGreydwarf", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophySkeleton", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyWolf", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyTroll", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyBjorn", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophySerpent", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyTheElder", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyBonemass", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyDragonQueen", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyGoblinKing", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophySeekerQueen", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
        ("TrophyFader", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0f, 0f),
    };

    // English words of the game's own tokens that the prefabs and the stand-ins show.
    private static readonly (string token, string english)[] s_words =
    {
        ("piece_workbench", "Workbench"), ("piece_cauldron", "Cauldron"), ("piece_cookingstation", "Cooking station"),
        ("piece_chestwood", "Chest"), ("piece_portal", "Portal"), ("piece_itemstand", "Item stand"), ("piece_offerbowl", "Offering bowl"),
        ("piece_guardstone", "Sacrificial stone"), ("piece_door", "Door"), ("piece_sunkencrypt_gate", "Crypt gate"), ("piece_vegvisir", "Vegvisir"),
        ("prop_beech", "Beech"), ("piece_shipcontrols", "Steer"), ("piece_bed", "Bed"), ("piece_bed_setspawn", "Set spawn"), ("msg_spawnpointset", "Spawn point set"), ("item_pickable_mushroom", "Mushroom"), ("ship_karve", "Karve"), ("location_enter", "Enter"), ("location_exit", "Exit"),
        ("animal_fish1", "Perch"), ("inventory_pickup", "Pick up"), ("piece_container_empty", "Empty"), ("piece_container_open", "Open"),
        ("hud_tamedone", "is now tame"), ("hud_tamestay", "stay"), ("hud_tamefollow", "follow"), ("hud_tame", "Tame"), ("hud_pet", "Pet"),
        ("hud_tamehungry", "Hungry"), ("hud_tamehappy", "Happy"), ("hud_tameness", "Tameness"), ("hud_follow", "Follow"), ("hud_stay", "Stay"),
        ("hud_rename", "Rename"), ("hud_saddle", "Saddle"), ("hud_ride", "Ride"), ("msg_crafted", "Crafted"), ("raven_interact", "Talk"),
        ("se_eikthyr_name", "Eikthyr"), ("hud_ready", "Ready"), ("raven_hugin", "Hugin"),
        ("KEY_Use", "E"), // the name of the key bound to Use, which the game puts for $KEY_Use
    };

    // ---- the biome map: areas of 200 m around the start (later areas win; the rings lie beyond) ----
    private static readonly (float x, float z, float w, float h, Heightmap.Biome biome)[] s_biomeAreas =
    {
        (-100f, -100f, 300f, 300f, Heightmap.Biome.Meadows),
        (200f, -100f, 200f, 300f, Heightmap.Biome.BlackForest),
        (400f, -100f, 200f, 300f, Heightmap.Biome.Swamp),
        (600f, -100f, 200f, 300f, Heightmap.Biome.Mountain),
        (800f, -100f, 200f, 300f, Heightmap.Biome.Plains),
        (-100f, 200f, 300f, 200f, Heightmap.Biome.Mistlands),
        (-100f, -300f, 300f, 200f, Heightmap.Biome.AshLands),
        (-100f, 400f, 300f, 200f, Heightmap.Biome.DeepNorth),
        (-400f, -300f, 300f, 900f, Heightmap.Biome.Ocean),
    };

    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static readonly List<GameObject> s_itemPrefabs = new List<GameObject>();
    private static readonly List<StatusEffect> s_statusEffects = new List<StatusEffect>();
    // Effects (particles in the game, plain objects here): prefabs without a ZNetView.
    private static readonly List<GameObject> s_effects = new List<GameObject>();

    public static GameObject Main { get; private set; }
    public static GameObject PlayerPrefab { get; private set; }
    public static Raven Raven { get; private set; }

    /// <summary>Stand-in only: every prefab the game start made, by name.</summary>
    public static IReadOnlyDictionary<string, GameObject> Prefabs => s_prefabs;

    /// <summary>Stand-in only: a point in the middle of the first area of a biome (null if the map has none).</summary>
    public static Vector3? BiomePoint(Heightmap.Biome biome)
    {
        foreach (var a in s_biomeAreas)
            if (a.biome == biome) return new Vector3(a.x + a.w * 0.5f, GroundHeight(a.x + a.w * 0.5f, a.z + a.h * 0.5f), a.z + a.h * 0.5f);
        return null;
    }

    public static float GroundHeight(float x, float z) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 32f;

    // ================= the prefabs =================

    /// <summary>Makes the game's prefabs (assets outside the scene). Runs once.</summary>
    public static void LoadPrefabs()
    {
        if (s_prefabs.Count > 0) return;
        foreach (var w in s_words) Localization.instance.AddWord(w.token, w.english);
        foreach (var i in s_items) MakeItem(i.prefab, i.type, i.stack, i.weight, i.food, i.stamina);
        MakeItem("Fish1", ItemDrop.ItemData.ItemType.Fish, 20, 1f, 0f, 0f, typeof(Fish)).GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$animal_fish1";
        MakeWisp();
        foreach (var c in s_creatures) MakeCreature(c);
        MakePieces();
        MakePlayerPrefab();
        foreach (string fx in new[] { "vfx_blood_large", "vfx_meat_hit", "vfx_corpse_destruction_large" }) s_effects.Add(GameObject.CreatePrefab(fx));
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = GameObject.CreatePrefab(name);
        go.AddComponent<ZNetView>();
        s_prefabs[name] = go;
        return go;
    }

    private static ItemDrop Item(string name)
    {
        GameObject go;
        if (!s_prefabs.TryGetValue(name, out go)) go = MakeItem(name, ItemDrop.ItemData.ItemType.Material, 50, 1f, 0f, 0f);
        return go.GetComponent<ItemDrop>();
    }

    private static GameObject MakeItem(string name, ItemDrop.ItemData.ItemType type, int stack, float weight, float food, float stamina, Type live = null)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("item");
        // A live item (a fish) has its own component before the ItemDrop: hovering and using reach it first.
        if (live != null) go.AddComponent(live);
        go.AddComponent<SphereCollider>().radius = 0.2f;
        go.AddComponent<Rigidbody>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_food = food;
        s.m_foodStamina = stamina;
        s.m_foodBurnTime = food > 0f ? 1200f : 0f;
        s.m_foodRegen = food > 0f ? 1f : 0f;
        bool armour = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Helmet;
        bool weapon = type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        if (armour) { s.m_armor = 2f; s.m_useDurability = true; s.m_equipDuration = 1f; }
        if (weapon)
        {
            s.m_useDurability = true;
            // Every weapon here, the antler pickaxe included, gets the same axe-style slash and
            // chop damage and axe swing; in the game a pickaxe deals pickaxe and pierce damage
            // rather than chop.
            s.m_skillType = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes;
            s.m_damages.m_slash = 10f;
            s.m_damages.m_chop = 15f;
            s.m_attack.m_attackAnimation = "swing_axe";
        }
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_durability = s.m_maxDurability;
        Localization.instance.AddWord(s.m_name, name);
        s_itemPrefabs.Add(go);
        return go;
    }

    private static void MakeCreature(Creature c)
    {
        GameObject go = Prefab(c.Prefab);
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.height = c.Height;
        col.radius = Mathf.Min(0.5f, c.Height * 0.5f);
        col.center = new Vector3(0f, c.Height * 0.5f, 0f);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        if (c.Kind == "H")
        {
            // Humanoids carry their gear on two hand anchors.
            VisEquipment vis = go.AddComponent<VisEquipment>();
            vis.m_rightHand = new GameObject("RightHand").transform;
            vis.m_rightHand.SetParent(go.transform, false);
            vis.m_leftHand = new GameObject("LeftHand").transform;
            vis.m_leftHand.SetParent(go.transform, false);
        }
        Character ch = c.Kind == "C" ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        if (c.Attack > 0f)
        {
            // Its attacks are items it carries and wields (its default items).
            GameObject[] attacks = new GameObject[c.Attacks];
            for (int i = 0; i < attacks.Length; i++)
            {
                attacks[i] = MakeItem(c.Prefab + "_attack" + (i > 0 ? (i + 1).ToString() : ""), ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0f, 0f, 0f);
                ItemDrop.ItemData.SharedData a = attacks[i].GetComponent<ItemDrop>().m_itemData.m_shared;
                a.m_damages = new HitData.DamageTypes { m_slash = c.Attack };
                a.m_useDurability = false;
            }
            ((Humanoid)ch).m_defaultItems = attacks;
        }
        ch.m_name = c.Token;
        ch.m_faction = c.Faction;
        ch.m_health = c.Health;
        ch.m_flying = c.Flying;
        ch.m_boss = c.DefeatKey.Length > 0;
        ch.m_defeatSetGlobalKey = c.DefeatKey;
        ch.m_group = c.Prefab.ToLowerInvariant();
        Localization.instance.AddWord(c.Token, c.English);
        BaseAI ai = c.AI == "A" ? (BaseAI)go.AddComponent<AnimalAI>() : go.AddComponent<MonsterAI>();
        if (ai is MonsterAI monster)
            foreach (string food in c.Eats) monster.m_consumeItems.Add(Item(food));
        if (c.Tameable)
        {
            Tameable t = go.AddComponent<Tameable>();
            t.m_commandable = true;
            t.m_tamingTime = 1800f;
        }
        if (c.Procreates)
        {
            Procreation p = go.AddComponent<Procreation>();
            // The offspring is the adult prefab itself, so a bred creature is born full grown; in
            // the game boars, wolves and lox each breed a separate young prefab that grows up
            // later.
            p.m_offspring = go;
        }
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        foreach (string d in c.Drops)
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Item(d).gameObject, m_amountMin = 1, m_amountMax = d.StartsWith("Trophy") ? 1 : 2, m_chance = d.StartsWith("Trophy") ? 0.1f : 1f });
    }

    private static T Piece<T>(string prefab, string token, float height = 1f, bool piece = true) where T : Component
    {
        GameObject go = Prefab(prefab);
        go.AddComponent<BoxCollider>().size = new Vector3(1f, height, 1f);
        // The piece's own hoverable (a stand, a chest) comes first: it gives the hover text.
        T t = go.AddComponent<T>();
        if (piece)
        {
            Piece p = go.AddComponent<Piece>();
            p.m_name = token;
        }
        return t;
    }

    private static void MakePieces()
    {
        Piece<CraftingStation>("piece_workbench", "$piece_workbench").m_name = "$piece_workbench";
        Piece<CraftingStation>("piece_cauldron", "$piece_cauldron").m_name = "$piece_cauldron";
        Piece<Bed>("bed", "$piece_bed", 0.5f);
        CookingStation cooking = Piece<CookingStation>("piece_cookingstation", "$piece_cookingstation");
        cooking.m_name = "$piece_cookingstation";
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat"), m_cookTime = 25f });
        Container chest = Piece<Container>("piece_chest_wood", "$piece_chestwood");
        chest.m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
        Piece<TeleportWorld>("portal_wood", "$piece_portal", 2.5f).gameObject.AddComponent<TeleportWorldTrigger>();
        Piece<ItemStand>("itemstand", "$piece_itemstand");
        Piece<Door>("wood_door", "$piece_door", 2f).m_name = "$piece_door";
        Door gate = Piece<Door>("dungeon_sunkencrypt_irongate", "$piece_sunkencrypt_gate", 3f, false);
        gate.m_name = "$piece_sunkencrypt_gate";
        gate.m_keyItem = Item("CryptKey");

        // Boss altars (the offering bowls of the boss locations) and the guardian stones of the start temple.
        foreach (var (altar, boss, item, count, key) in new[]
        {
            ("offeraltar_eikthyr", "Eikthyr", "TrophyDeer", 2, "defeated_eikthyr"),
            ("offeraltar_elder", "gd_king", "AncientSeed", 3, "defeated_gdking"),
            ("offeraltar_bonemass", "Bonemass", "WitheredBone", 10, "defeated_bonemass"),
        })
        {
            OfferingBowl bowl = Piece<OfferingBowl>(altar, "$piece_offerbowl", 1f, false);
            bowl.m_name = "$piece_offerbowl";
            bowl.m_bossItem = Item(item);
            bowl.m_bossItems = count;
            bowl.m_bossPrefab = s_prefabs[boss];
            bowl.m_setGlobalKey = key;
        }
        foreach (var (stone, power, english) in new[] { ("BossStone_Eikthyr", "GP_Eikthyr", "Eikthyr"), ("BossStone_TheElder", "GP_TheElder", "The Elder"), ("BossStone_Bonemass", "GP_Bonemass", "Bonemass") })
        {
            ItemStand stand = Piece<ItemStand>(stone, "$piece_guardstone", 2f, false);
            stand.m_name = "$piece_guardstone";
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = power;
            se.m_name = "$se_" + power.Substring(3).ToLowerInvariant() + "_name";
            se.m_ttl = 300f;
            se.m_cooldown = 1200f;
            Localization.instance.AddWord(se.m_name, english);
            stand.m_guardianPower = se;
        }
        Vegvisir vegvisir = Piece<Vegvisir>("Vegvisit_Eikthyr", "$piece_vegvisir", 2f, false);
        vegvisir.m_locationName = "Eikthyrnir";
        vegvisir.m_pinName = "Eikthyr";

        // Dungeon entrance: a Teleport with its target point inside (high up, as dungeons are).
        Teleport entrance = Piece<Teleport>("dungeon_entrance", "$location_enter", 3f, false);
        entrance.m_hoverText = "$location_enter";
        GameObject inside = new GameObject("Interior");
        inside.transform.SetParent(entrance.transform, false);
        inside.transform.localPosition = new Vector3(0f, 5000f, 0f);
        Teleport exit = inside.AddComponent<Teleport>();
        exit.m_hoverText = "$location_exit";
        exit.m_targetPoint = entrance;
        entrance.m_targetPoint = exit;

        // Nature and boats.
        TreeBase tree = Piece<TreeBase>("Beech1", "$prop_beech", 8f, false);
        tree.m_health = 40f;
        tree.m_dropPrefab = Item("Wood").gameObject;
        tree.m_dropAmount = 4;
        Pickable mushroom = Piece<Pickable>("Pickable_Mushroom", "$item_pickable_mushroom", 0.3f, false);
        mushroom.m_itemPrefab = Item("Mushroom").gameObject;
        mushroom.m_overrideName = "$item_pickable_mushroom";
        Pickable raspberry = Piece<Pickable>("RaspberryBush", "$item_raspberry", 0.8f, false);
        raspberry.m_itemPrefab = Item("Raspberry").gameObject;
        GameObject karve = Piece<Ship>("Karve", "$ship_karve", 1.5f).gameObject;
        karve.AddComponent<Rigidbody>();
        karve.AddComponent<ShipControlls>();

        // A fish is a live creature-like item.
        GameObject fish = Item("Fish1").gameObject;
        Fish f = fish.GetComponent<Fish>();
        f.m_name = "$animal_fish1";
        f.m_pickupItem = fish;

        // Graves.
        GameObject tomb = Piece<Container>("Player_tombstone", "$piece_tombstone", 1f, false).gameObject;
        tomb.AddComponent<TombStone>();

        // Effects: a local visual, not a network object.
        s_prefabs["vfx_corpse_destruction_large"] = GameObject.CreatePrefab("vfx_corpse_destruction_large");
    }

    /// <summary>The Demister item's equip effect "Demister" brings a wisp ball: a Demister whose force field clears the mist,
    /// with a light in a child.</summary>
    private static void MakeWisp()
    {
        GameObject ball = GameObject.CreatePrefab("demister_ball");
        ParticleSystemForceField field = ball.AddComponent<ParticleSystemForceField>();
        field.endRange = 6f;
        ball.AddComponent<Demister>().m_forceField = field;
        GameObject light = new GameObject("Point light");
        light.transform.SetParent(ball.transform, false);
        light.AddComponent<Light>().range = 6f;
        SE_Demister se = ScriptableObject.CreateInstance<SE_Demister>();
        se.name = "Demister";
        se.m_name = "$se_demister_name";
        se.m_ballPrefab = ball;
        Localization.instance.AddWord(se.m_name, "Wisp");
        Item("Demister").m_itemData.m_shared.m_equipStatusEffect = se;
        s_statusEffects.Add(se);
    }

    private static void MakePlayerPrefab()
    {
        GameObject go = Prefab("Player");
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.height = 1.8f;
        col.radius = 0.4f;
        col.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        go.AddComponent<Skills>();
        PlayerPrefab = go;
    }

    // ================= the world =================

    /// <summary>Starts the world scene as the game does when a world is entered on a local server
    /// (SpawnPlayer then brings the local player in).</summary>
    public static void StartWorld(string worldName = "TameMateWorld", long worldUid = 7357L)
    {
        LoadPrefabs();
        new ZDOMan(SessionID);
        new ZRoutedRpc(true);
        new WorldGenerator();
        foreach (var a in s_biomeAreas) WorldGenerator.instance.SetBiomeArea(new Rect(a.x, a.z, a.w, a.h), a.biome);

        Main = new GameObject("_GameMain");
        ZNet net = Main.AddComponent<ZNet>();
        net.SetServer(true, false, false);
        net.SetUID(SessionID);
        net.SetWorld(new World(worldName, worldUid));
        net.SetNetTime(EnvDay(1, 0.5f));

        ZNetScene scene = Main.AddComponent<ZNetScene>();
        foreach (GameObject p in s_prefabs.Values) scene.AddPrefab(p);
        scene.m_nonNetViewPrefabs.AddRange(s_effects);
        foreach (GameObject fx in s_effects) scene.AddPrefab(fx);
        ObjectDB db = Main.AddComponent<ObjectDB>();
        db.m_items.AddRange(s_itemPrefabs);
        foreach (ItemStand stand in StandsWithPowers()) db.m_StatusEffects.Add(stand.m_guardianPower);
        db.m_StatusEffects.AddRange(s_statusEffects);
        db.UpdateRegisters();

        Main.AddComponent<ZoneSystem>();
        EnvMan env = Main.AddComponent<EnvMan>();
        foreach (string e in new[] { "Clear", "Misty", "Rain", "ThunderStorm", "Twilight_Clear", "Snow", "SnowStorm", "Ashrain", "DeepForest Mist", "SwampRain", "Darklands_dark" })
            env.AppendEnvironment(new EnvSetup
            {
                m_name = e, m_default = e == "Clear", m_isWet = e.Contains("Rain") || e == "ThunderStorm", m_isFreezing = e.StartsWith("Snow"),
                m_isColdAtNight = true, m_alwaysDark = e == "Darklands_dark",
            });
        Main.AddComponent<Game>().m_playerPrefab = PlayerPrefab;
        Main.AddComponent<MessageHud>();
        Main.AddComponent<Console>();
        Main.AddComponent<Chat>();
        Main.AddComponent<InventoryGui>();
        Main.AddComponent<Minimap>();
        Hud hud = Main.AddComponent<Hud>();
        hud.m_hoverName = new GameObject("HoverName").AddComponent<TMPro.TextMeshProUGUI>();
        hud.m_crosshair = new GameObject("Crosshair").AddComponent<UnityEngine.UI.Image>();
        Main.AddComponent<HotkeyBar>();
        Main.AddComponent<EnemyHud>();
        Main.AddComponent<DamageText>();
        Main.AddComponent<GameCamera>();
        // Hugin, who lands by the player with the tutorial texts, and the loaded zone's spawn system with its night list.
        Raven = new GameObject("Raven").AddComponent<Raven>();
        new GameObject("_ZoneCtrl").AddComponent<SpawnSystem>().m_spawners.Add(new SpawnSystem.SpawnData
        {
            m_name = "Greydwarf", m_prefab = s_prefabs["Greydwarf"], m_biome = Heightmap.Biome.Meadows, m_spawnAtDay = false,
            m_spawnInterval = 60f, m_spawnChance = 50f, m_spawnDistance = 40f,
        });
        RegisterCheats();
    }

    private static IEnumerable<ItemStand> StandsWithPowers()
    {
        foreach (GameObject p in s_prefabs.Values)
        {
            ItemStand s = p.GetComponent<ItemStand>();
            if (s != null && s.m_guardianPower != null) yield return s;
        }
    }

    /// <summary>World time (s) of a day's fraction (0.5 = noon, 0.9 = night).</summary>
    public static double EnvDay(int day, float fraction)
    {
        long len = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200L;
        return (day + fraction) * len;
    }

    /// <summary>Spawns the local player at the start (0, ground, 0) or at a point, as the game does on entering the world.</summary>
    public static Player SpawnPlayer(Vector3? point = null)
    {
        Vector3 at = point ?? new Vector3(0f, GroundHeight(0f, 0f), 0f);
        GameObject go = UnityEngine.Object.Instantiate(PlayerPrefab, at, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(PlayerID, PlayerName);
        Game.instance.GetPlayerProfile().SetHomePoint(at);
        player.OnSpawned(false);
        return player;
    }

    // The game's own console cheats that the jobs use (devcommands): tame, setkey, removekey, listkeys.
    private static void RegisterCheats()
    {
        new Terminal.ConsoleCommand("tame", "Tame all nearby creatures", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c.IsPlayer() || Vector3.Distance(c.transform.position, p.transform.position) > 20f) continue;
                Tameable t = c.GetComponent<Tameable>();
                if (t == null || c.IsTamed()) continue;
                t.Tame();
                n++;
            }
            args.Context.AddString("Tamed " + n + " creature(s)");
        }, true);
        new Terminal.ConsoleCommand("setkey", "[name] set a global key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null) return;
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, true);
        new Terminal.ConsoleCommand("removekey", "[name] remove a global key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null) return;
            ZoneSystem.instance.RemoveGlobalKey(args[1]);
            args.Context.AddString("Removing global key " + args[1]);
        }, true);
        new Terminal.ConsoleCommand("listkeys", "list the global keys", args =>
        {
            if (ZoneSystem.instance == null) return;
            args.Context.AddString("Keys: " + string.Join(", ", ZoneSystem.instance.GetGlobalKeys()));
        });
    }
}
