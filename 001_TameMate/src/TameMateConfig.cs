/*
 * Declares the mod's settings and registers each one with the BepInEx configuration file through
 * Jotunn's BindConfig extension, in sections numbered 0 to 13 from global difficulty through loot
 * balance. The static fields stay null until Bind runs with the plugin's ConfigFile, so any code
 * that reads them must run after that call. Each binding gives a section, key, default and
 * description, and most also give a synced flag and an AcceptableValueRange, which BepInEx uses to
 * clamp stored values. The difficulty preset is the only entry that reacts to changes here: its
 * handler passes the new value to DifficultyManager.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Holds the ConfigEntry handles as shared static state; other code reads Value from them, so a
    /// value changed at runtime is seen on the next read without binding again.
    /// </summary>
    internal static class TameMateConfig
    {
        /// <summary>
        /// GameDifficulty is an enum, so BepInEx stores the member name in the file, and only names
        /// from that enum are accepted; changing the value later runs the handler attached in Bind.
        /// </summary>
        internal static ConfigEntry<GameDifficulty> DifficultyPreset;
        /// <summary>
        /// KeyboardShortcut holds a main key plus optional modifier keys, unlike the plain KeyCode
        /// entries such as AimToggleKey that take a single key.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> WheelKey;
        /// <summary>
        /// The numeric entries are clamped to the range given when they are bound; for example, a
        /// CommandRange of 150 in the file reads back as 100.
        /// </summary>
        internal static ConfigEntry<float> CommandRange;
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<float> XpMultiplier;
        /// <summary>
        /// Riding settings: bareback saddles, pickup, camera, handling, jump, stamina costs, attack
        /// cooldown and flight keys, all bound under section 3.
        /// </summary>
        internal static ConfigEntry<bool> BarebackEnabled;
        internal static ConfigEntry<bool> MountedAutoPickup;
        internal static ConfigEntry<float> MountedPickupRadius;
        internal static ConfigEntry<float> MountedCameraDistance;
        internal static ConfigEntry<bool> SizeBasedHandling;
        internal static ConfigEntry<bool> MountedJump;
        /// <summary>
        /// The three stamina costs share a range of 0 to 100, so a cost of 0 is valid.
        /// </summary>
        internal static ConfigEntry<float> JumpStaminaCost;
        internal static ConfigEntry<float> PrimaryAttackStaminaCost;
        internal static ConfigEntry<float> SecondaryAttackStaminaCost;
        internal static ConfigEntry<float> MountedAttackCooldown;
        /// <summary>
        /// Plain KeyCode entries hold one key with no modifiers.
        /// </summary>
        internal static ConfigEntry<KeyCode> AimToggleKey;
        internal static ConfigEntry<bool> FlightControls;
        internal static ConfigEntry<KeyCode> AscendKey;
        internal static ConfigEntry<KeyCode> DescendKey;
        internal static ConfigEntry<bool> ProtectTames;
        /// <summary>
        /// Declared next to the care settings but bound under section 2, Progression.
        /// </summary>
        internal static ConfigEntry<bool> MultiBossProgressionGate;
        /// <summary>
        /// Whole seconds from 10 to 600, unlike the float minute settings declared after it.
        /// </summary>
        internal static ConfigEntry<int> RecoverySeconds;
        /// <summary>
        /// Taming and growth times are float minutes from 1 to 180, so 0.5 would be clamped up to
        /// 1.
        /// </summary>
        internal static ConfigEntry<float> TamingMinutes;
        internal static ConfigEntry<float> GrowthMinutes;

        /// <summary>
        /// Chest feeding has one switch for creatures still being tamed and another for tames, so
        /// each can be turned on or off by itself.
        /// </summary>
        internal static ConfigEntry<bool> WildChestFeeding;
        internal static ConfigEntry<bool> TameChestFeeding;
        internal static ConfigEntry<float> ChestFeedingRange;
        internal static ConfigEntry<bool> OnlyFoodChests;

        /// <summary>
        /// Blood Moon settings: an on/off switch, an interval in days, three multipliers and a raid
        /// switch.
        /// </summary>
        internal static ConfigEntry<bool> CataclysmPenalties;
        internal static ConfigEntry<bool> BloodMoonEnabled;
        internal static ConfigEntry<int> BloodMoonIntervalDays;
        internal static ConfigEntry<float> BloodMoonDamageMultiplier;
        internal static ConfigEntry<float> BloodMoonSpawnMultiplier;
        internal static ConfigEntry<float> BloodMoonSpeedMultiplier;
        internal static ConfigEntry<bool> BloodMoonRaidsEnabled;

        /// <summary>
        /// Portal settings: a switch for companions travelling with the player and the distance
        /// within which they qualify.
        /// </summary>
        internal static ConfigEntry<bool> PortalTeleportCompanions;
        internal static ConfigEntry<float> PortalTeleportRange;

        /// <summary>
        /// Universal taming settings: a switch and a health threshold stored as a fraction.
        /// </summary>
        internal static ConfigEntry<bool> UniversalTamingEnabled;
        internal static ConfigEntry<float> CombatSubdueHealthThreshold;

        /// <summary>
        /// Breeding settings: a mutation switch and a base chance stored as a fraction.
        /// </summary>
        internal static ConfigEntry<bool> BreedingMutationsEnabled;
        internal static ConfigEntry<float> MutationChance;

        /// <summary>
        /// Readiness settings: a local hotkey and an altar inspection switch.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ReadinessKey;
        internal static ConfigEntry<bool> ReadinessAltarHover;

        /// <summary>
        /// Souls-like combat settings: a master switch, a riposte multiplier, three bonus
        /// fractions, a damage floor and a dodge switch.
        /// </summary>
        internal static ConfigEntry<bool> SoulsCombatEnabled;
        internal static ConfigEntry<float> ParryRiposteMultiplier;
        internal static ConfigEntry<float> FlankDamageBonus;
        internal static ConfigEntry<float> BackstabDamageBonus;
        internal static ConfigEntry<float> PackStrikeBonus;
        internal static ConfigEntry<float> MinimumDamageFloorPercent;
        internal static ConfigEntry<bool> DodgeAdrenalineEnabled;

        /// <summary>
        /// Undead settings: a switch, a chance, a buff duration in seconds and a leech fraction.
        /// </summary>
        internal static ConfigEntry<bool> UndeadReanimationEnabled;
        internal static ConfigEntry<float> UndeadBaseChance;
        internal static ConfigEntry<float> UndeadBuffDuration;
        internal static ConfigEntry<float> UndeadLifeLeech;

        /// <summary>
        /// Loot settings: a switch and two integer stack caps, one for fauna and one for larger
        /// creatures.
        /// </summary>
        internal static ConfigEntry<bool> LootBalanceEnabled;
        internal static ConfigEntry<int> MaxFaunaDrop;
        internal static ConfigEntry<int> MaxCreatureDrop;

        /// <summary>
        /// Binds every entry against the given file. BindConfig picks up any saved value for the
        /// same section and key, so renaming either string makes that setting start from its
        /// default and leaves the old line in the file. This must run before any field is read.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            DifficultyPreset = cfg.BindConfig("0 - Global Difficulty", "Difficulty preset", GameDifficulty.Normal,
                "Global difficulty selector (Facil, Normal, Dificil, Supreme) that auto-tunes Valheim, TameMate, " +
                "and installed synergy mods (combat, XP, loot, taming, CrimsonBlood bleed).");
            // The handler is attached after BindConfig has loaded the saved preset, so loading the
            // file does not trigger it; only later changes to the value call
            // ApplyDifficultyPreset.
            DifficultyPreset.SettingChanged += delegate(object _, EventArgs __)
            {
                // The event arguments are ignored and the preset is read back from the entry, so
                // the call always gets the value as it is after the change.
                DifficultyManager.ApplyDifficultyPreset(DifficultyPreset.Value, true);
            };

            // The trailing false fills BindConfig's synced parameter by position, so this key
            // stays a choice for each client; other calls name the same parameter as synced: true.
            WheelKey = cfg.BindConfig(
                "1 - Controls",
                "Command wheel",
                new KeyboardShortcut(KeyCode.U),
                "Open or close the TameMate whistle wheel.", false);
            // Synced and clamped to 5 to 100 meters; BepInEx applies the bounds when the value is
            // set, so code that reads Value never sees a number outside them.
            CommandRange = cfg.BindConfig(
                "1 - Controls",
                "Command range",
                40f,
                "Meters affected by nearby/group commands.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(5f, 100f));

            // Integer range 1 to 100, so a level of 0 in the file becomes 1.
            MaxLevel = cfg.BindConfig(
                "2 - Progression",
                "Maximum level",
                50,
                "Maximum TameMate companion level.",
                synced: true,
                acceptableValues: new AcceptableValueRange<int>(1, 100));
            // A value of 0 in the file is clamped up to 0.1, so this setting cannot stop
            // progression entirely.
            XpMultiplier = cfg.BindConfig(
                "2 - Progression",
                "Experience multiplier",
                1f,
                "Server progression multiplier.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));
            // Passes no synced argument, so it takes BindConfig's default for that parameter; the
            // same holds for mounted auto pickup, WorldCataclysms penalties, the Blood Moon and
            // raid switches, and altar inspection.
            MultiBossProgressionGate = cfg.BindConfig(
                "2 - Progression",
                "Multi-Boss Progression Gate",
                true,
                "Master tool recipes use Vanilla and Monstrum ingredients, without BiomeLords trophies. " +
                "The normal antler pickaxe remains craftable and usable.");

            BarebackEnabled = cfg.BindConfig(
                "3 - Riding",
                "Virtual bareback mounts",
                true,
                "Create an invisible functional saddle for eligible adult tames.",
                synced: true);
            MountedAutoPickup = cfg.BindConfig(
                "3 - Riding",
                "Mounted auto pickup",
                true,
                "Automatically collect nearby ground loot while riding.");
            MountedPickupRadius = cfg.BindConfig(
                "3 - Riding",
                "Mounted pickup radius",
                6f,
                "Radius in meters used for mounted auto pickup.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(2f, 10f));
            // Mixes a positional false for synced with a named acceptableValues argument; camera
            // distance stays a local setting kept between 10 and 30.
            MountedCameraDistance = cfg.BindConfig(
                "3 - Riding",
                "Mounted camera distance",
                18f,
                "Maximum third-person camera distance while riding large creatures.", false,
                acceptableValues: new AcceptableValueRange<float>(10f, 30f));
            // Here the positional true marks the entry as synced, the same as the named synced:
            // true form used above.
            SizeBasedHandling = cfg.BindConfig(
                "3 - Riding",
                "Size based handling",
                true,
                "Apply distinct acceleration and turning to agile, standard and heavy mounts.", true);
            MountedJump = cfg.BindConfig(
                "3 - Riding",
                "Mounted jump",
                true,
                "Allow compatible grounded mounts to jump with Space.",
                synced: true);
            JumpStaminaCost = cfg.BindConfig(
                "3 - Riding",
                "Jump stamina cost",
                18f,
                "Mount stamina used by a jump.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));
            PrimaryAttackStaminaCost = cfg.BindConfig(
                "3 - Riding",
                "Primary attack stamina cost",
                10f,
                "Mount stamina used by the primary attack.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));
            SecondaryAttackStaminaCost = cfg.BindConfig(
                "3 - Riding",
                "Secondary attack stamina cost",
                16f,
                "Mount stamina used by the secondary attack.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));
            MountedAttackCooldown = cfg.BindConfig(
                "3 - Riding",
                "Mounted attack cooldown",
                0.8f,
                "Minimum seconds between player-triggered mount attacks.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 5f));
            // The aim, ascend and descend keys all pass false for synced, so each player keeps
            // their own bindings.
            AimToggleKey = cfg.BindConfig(
                "3 - Riding",
                "Aim toggle key",
                KeyCode.Z,
                "Toggle camera-directed aiming while mounted.", false);
            // Passes true for synced by position, like SizeBasedHandling.
            FlightControls = cfg.BindConfig(
                "3 - Riding",
                "Flight vertical controls",
                true,
                "Use dedicated ascend and descend input when a mounted creature is already flying.", true);
            AscendKey = cfg.BindConfig(
                "3 - Riding",
                "Ascend key",
                KeyCode.Space,
                "Ascend while riding a flying creature.", false);
            DescendKey = cfg.BindConfig(
                "3 - Riding",
                "Descend key",
                KeyCode.LeftControl,
                "Descend while riding a flying creature.", false);

            // Defaults to false, so tames die normally unless this is switched on.
            ProtectTames = cfg.BindConfig(
                "4 - Care",
                "Recovery instead of death",
                false,
                "Tames enter recovery instead of dying. When false, tames experience standard death unless resurrected via Undead necromancy.",
                synced: true);
            // Integer seconds clamped to 10 to 600, so 0 in the file becomes 10.
            RecoverySeconds = cfg.BindConfig(
                "4 - Care",
                "Recovery seconds",
                60,
                "Recovery duration.",
                synced: true,
                acceptableValues: new AcceptableValueRange<int>(10, 600));
            TamingMinutes = cfg.BindConfig(
                "4 - Care",
                "Taming minutes",
                15f,
                "Default taming time applied to tameable creatures.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(1f, 180f));
            GrowthMinutes = cfg.BindConfig(
                "4 - Care",
                "Growth minutes",
                30f,
                "Default offspring growth time.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(1f, 180f));

            WildChestFeeding = cfg.BindConfig(
                "4 - Care",
                "Wild creatures eat from chests",
                true,
                "Hungry creatures being tamed take valid food from nearby player-built chests.",
                synced: true);
            TameChestFeeding = cfg.BindConfig(
                "4 - Care",
                "Tames eat from chests",
                true,
                "Hungry tamed creatures take valid food from nearby player-built chests.",
                synced: true);
            // Meters from 2 to 30; a value of 1 reads back as 2.
            ChestFeedingRange = cfg.BindConfig(
                "4 - Care",
                "Chest feeding range",
                10f,
                "Maximum distance in meters between a creature and its feeding chest.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(2f, 30f));
            // Defaults to false; when true, the description limits feeding to chests that hold
            // nothing but valid food.
            OnlyFoodChests = cfg.BindConfig(
                "4 - Care",
                "Only food chests",
                false,
                "Only use a chest when every stored item is valid food for that creature.",
                synced: true);

            CataclysmPenalties = cfg.BindConfig(
                "5 - WorldCataclysms",
                "Companion penalties",
                true,
                "Apply companion exposure when WorldCataclysms is installed.");

            BloodMoonEnabled = cfg.BindConfig(
                "6 - Blood Moon",
                "Blood moon enabled",
                true,
                "Enable the periodic apocalyptic Blood Moon event at night.");

            // Blood Moon entries from here pass synced positionally as true, except the raid
            // switch at the end of the group.
            BloodMoonIntervalDays = cfg.BindConfig(
                "6 - Blood Moon",
                "Days between events",
                5,
                "Number of in-game days between Blood Moon events.",
                true,
                acceptableValues: new AcceptableValueRange<int>(1, 30));

            // The damage, spawn and speed multipliers each have a floor of 1, so 0.5 in the file
            // reads back as 1.
            BloodMoonDamageMultiplier = cfg.BindConfig(
                "6 - Blood Moon",
                "Creature damage multiplier",
                1.4f,
                "Damage multiplier for hostile creatures during the Blood Moon.",
                true,
                acceptableValues: new AcceptableValueRange<float>(1f, 3f));

            BloodMoonSpawnMultiplier = cfg.BindConfig(
                "6 - Blood Moon",
                "Spawn chance multiplier",
                2.0f,
                "Spawn rate multiplier for wild creatures during the Blood Moon.",
                true,
                acceptableValues: new AcceptableValueRange<float>(1f, 5f));

            BloodMoonSpeedMultiplier = cfg.BindConfig(
                "6 - Blood Moon",
                "Creature speed multiplier",
                1.25f,
                "Movement speed multiplier for hostile creatures during the Blood Moon.",
                true,
                acceptableValues: new AcceptableValueRange<float>(1f, 2f));

            BloodMoonRaidsEnabled = cfg.BindConfig(
                "6 - Blood Moon",
                "Horde siege enabled",
                true,
                "Spawn hostile base sieges and hunting packs during Blood Moon nights.");

            // Uses the named synced form, as do the portal range below it and most of the care
            // settings.
            PortalTeleportCompanions = cfg.BindConfig(
                "7 - Portals",
                "Teleport companions through portals",
                true,
                "Allow following companions to accompany players through stone and wooden portals.",
                synced: true);

            PortalTeleportRange = cfg.BindConfig(
                "7 - Portals",
                "Portal companion range",
                25f,
                "Maximum distance in meters for following companions to transit portals.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(5f, 50f));

            UniversalTamingEnabled = cfg.BindConfig(
                "8 - Universal Taming",
                "Enable universal taming",
                true,
                "Allow taming and domesticating bears, trolls, deer, and exotic beasts.",
                true);
            // Stored as a fraction from 0.1 to 0.6, although the description calls it a
            // percentage, so the default 0.35 stands for 35 percent.
            CombatSubdueHealthThreshold = cfg.BindConfig(
                "8 - Universal Taming",
                "Combat subdue health threshold",
                0.35f,
                "Maximum HP percentage (0.10 to 0.60) required to subdue wild beasts in combat taming.",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 0.6f));

            BreedingMutationsEnabled = cfg.BindConfig(
                "9 - Breeding & Genetics",
                "Enable genetic mutations",
                true,
                "Offspring can inherit genetic mutations, extra star levels, and stat bonuses.",
                true);
            // A probability as a fraction from 0.05 to 1, so the default 0.2 is a one-in-five
            // chance.
            MutationChance = cfg.BindConfig(
                "9 - Breeding & Genetics",
                "Mutation chance",
                0.2f,
                "Base chance of genetic mutation during birth (doubled during Blood Moon).",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.05f, 1f));

            // A KeyboardShortcut that is not synced, so each player can choose F8 or another key
            // combination.
            ReadinessKey = cfg.BindConfig(
                "10 - Progression & Readiness",
                "Readiness key",
                new KeyboardShortcut(KeyCode.F8),
                "Hotkey to evaluate boss preparation and progression advice.", false);
            ReadinessAltarHover = cfg.BindConfig(
                "10 - Progression & Readiness",
                "Altar inspection",
                true,
                "Show biome boss readiness when inspecting boss altars and vegvisir runestones.");

            // 11. Souls Combat System
            SoulsCombatEnabled = cfg.BindConfig(
                "11 - Souls-like Combat",
                "Souls combat mechanics",
                true,
                "Enable Souls-like combat mechanics: Parry Riposte, Backstab, Flanking, Pack Strike, and Minimum Damage Floor.");
            // The lower bound of 1.5 means the multiplier always raises damage; a value of 1.0
            // would be clamped to 1.5.
            ParryRiposteMultiplier = cfg.BindConfig(
                "11 - Souls-like Combat",
                "Parry riposte multiplier",
                2.0f,
                "Damage multiplier for visceral counter-attacks following a successful parry or stagger.",
                true,
                acceptableValues: new AcceptableValueRange<float>(1.5f, 4f));
            // Bonus entries are fractions, so 0.2 stands for 20 percent; flank and pack bonuses
            // range from 0.05 to 1.
            FlankDamageBonus = cfg.BindConfig(
                "11 - Souls-like Combat",
                "Flank damage bonus",
                0.2f,
                "Bonus damage when striking an enemy from the side.",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.05f, 1f));
            // Backstab allows a wider range, 0.1 to 1.5, so its bonus can go up to 150 percent.
            BackstabDamageBonus = cfg.BindConfig(
                "11 - Souls-like Combat",
                "Backstab damage bonus",
                0.35f,
                "Bonus damage when striking an enemy from behind.",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 1.5f));
            PackStrikeBonus = cfg.BindConfig(
                "11 - Souls-like Combat",
                "Pack strike bonus",
                0.25f,
                "Bonus damage when coordinating attacks on the same target with a companion.",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.05f, 1f));
            // A fraction of base damage from 0.1 to 0.6, so the default 0.25 means a quarter of
            // the weapon's base damage, not 25 points.
            MinimumDamageFloorPercent = cfg.BindConfig(
                "11 - Souls-like Combat",
                "Minimum damage floor percent",
                0.25f,
                "Minimum percent of weapon base damage guaranteed to penetrate enemy armor and resistances.",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 0.6f));
            // Passes true for synced by position, as every souls combat entry after the master
            // switch does.
            DodgeAdrenalineEnabled = cfg.BindConfig(
                "11 - Souls-like Combat",
                "Dodge adrenaline",
                true,
                "Restore stamina and eliminate regen delay when dodging near hostile foes in combat.",
                true);

            // 12. Undead & Necromancy
            UndeadReanimationEnabled = cfg.BindConfig(
                "12 - Undead System",
                "Enable undead reanimation",
                true,
                "Allow fallen wild creatures to reanimate as terrifying Undead.",
                true);
            // A fraction from 0.01 to 1, so the default 0.10 is one chance in ten.
            UndeadBaseChance = cfg.BindConfig(
                "12 - Undead System",
                "Base reanimation chance",
                0.10f,
                "Base probability for defeated beasts to rise as Undead (increases at night and blood moon).",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.01f, 1f));
            // Seconds from 60 to 3600, one minute to one hour; the default of 600 is ten minutes.
            UndeadBuffDuration = cfg.BindConfig(
                "12 - Undead System",
                "Buff duration seconds",
                600f,
                "Duration in seconds of Undead Marrow and Ectoplasm buffs on companions.",
                true,
                acceptableValues: new AcceptableValueRange<float>(60f, 3600f));
            // A fraction from 0.05 to 0.5, so the default 0.15 stands for 15 percent of damage
            // dealt.
            UndeadLifeLeech = cfg.BindConfig(
                "12 - Undead System",
                "Undead life leech percent",
                0.15f,
                "Percent of damage dealt restored as health by Undead companions.",
                true,
                acceptableValues: new AcceptableValueRange<float>(0.05f, 0.5f));

            // 13. Loot & Drop Balance
            LootBalanceEnabled = cfg.BindConfig(
                "13 - Loot Balance",
                "Balance creature drops",
                true,
                "Prevents exponential star scaling or modded creatures (such as Monstrum) from dropping absurd amounts of loot (e.g. 20+ boars tusks/meat).",
                true);
            // An integer cap for each item type, from 2 to 20; a value of 1 in the file becomes 2.
            MaxFaunaDrop = cfg.BindConfig(
                "13 - Loot Balance",
                "Max fauna drop stack",
                4,
                "Maximum items of a single type dropped by small/medium creatures and fauna (boars, necks, deer, wolves).",
                true,
                acceptableValues: new AcceptableValueRange<int>(2, 20));
            // The range of 4 to 30 starts above the fauna cap's minimum, and the default of 8 is
            // twice the fauna default of 4.
            MaxCreatureDrop = cfg.BindConfig(
                "13 - Loot Balance",
                "Max creature drop stack",
                8,
                "Maximum items of a single type dropped by standard large creatures (lox, trolls).",
                true,
                acceptableValues: new AcceptableValueRange<int>(4, 30));
        }
    }
}
