/*
 * Reads capability measurements directly from vanilla Valheim state. Skill levels feed the
 * permanent layer; armor, the held weapon and block power feed active equipment; and eaten food
 * feeds temporary buffs. Each public collector screens out a null destination or player, then
 * calls a NoInlining internal method. That method casts to Player, adds its measurements, and
 * turns any exception into a ReadError entry. Every ratio is a raw number divided by a fixed
 * ceiling, such as 100 for skill levels. ResolveWeaponCategory maps an item's skill type onto
 * RpgWeaponCategory, and IsUtilityToolName tests a name for tool keywords.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// 0% Overhead / Runtime Activation: Obtiene capacidades vanilla directamente de los skills activos de Valheim (NoInlining).
    /// </summary>
    public sealed class VanillaRpgCapabilityProvider : IRpgCapabilityProvider
    {
        public const string ProviderGuid = "valheim.vanilla";

        public string ProviderId { get => ProviderGuid; }
        public string DisplayName { get => "Valheim Vanilla Core"; }
        public string Version { get => "0.221.x"; }
        /// <summary>
        /// Vanilla data is always present, so this provider never reports itself unavailable.
        /// </summary>
        public bool IsAvailable { get => true; }
        public ExternalProviderCapabilities Capabilities { get => ExternalProviderCapabilities.WorldDifficulty; }

        public void CollectPermanentCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            if (destination == null) return;
            // A null player gets an Unknown entry here, whereas the equipment and temporary
            // collectors add nothing for a null player.
            if (playerRef == null)
            {
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.WeaponMastery, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Player is null"));
                return;
            }
            CollectPermanentCapabilitiesInternal(playerRef, destination);
        }

        /// <summary>
        /// NoInlining keeps this body a separate method at runtime, so the game types it touches
        /// are resolved when it first runs, after the caller's null checks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectPermanentCapabilitiesInternal(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            var player = playerRef as Player;
            // A reference that is not a Player returns without adding any entry.
            if (player == null) return;

            try
            {
                // Every skill level is read before the first measurement is added, so a failing
                // read produces only the ReadError entry.
                float swordsLvl = player.GetSkillLevel(Skills.SkillType.Swords);
                float knivesLvl = player.GetSkillLevel(Skills.SkillType.Knives);
                float axesLvl = player.GetSkillLevel(Skills.SkillType.Axes);
                float polearmsLvl = player.GetSkillLevel(Skills.SkillType.Polearms);
                float spearsLvl = player.GetSkillLevel(Skills.SkillType.Spears);
                float clubsLvl = player.GetSkillLevel(Skills.SkillType.Clubs);

                float bowsLvl = player.GetSkillLevel(Skills.SkillType.Bows);
                float crossbowsLvl = player.GetSkillLevel(Skills.SkillType.Crossbows);

                // bloodMagicLvl holds the ElementalMagic level and witchcraftLvl holds the
                // BloodMagic level; only their maximum is used below.
                float bloodMagicLvl = player.GetSkillLevel(Skills.SkillType.ElementalMagic);
                float witchcraftLvl = player.GetSkillLevel(Skills.SkillType.BloodMagic);

                float blockingLvl = player.GetSkillLevel(Skills.SkillType.Blocking);

                float runLvl = player.GetSkillLevel(Skills.SkillType.Run);
                float jumpLvl = player.GetSkillLevel(Skills.SkillType.Jump);

                float sneakLvl = player.GetSkillLevel(Skills.SkillType.Sneak);

                // Poder físico / fuerza
                float maxMelee = Mathf.Max(swordsLvl, Mathf.Max(knivesLvl, Mathf.Max(axesLvl, Mathf.Max(polearmsLvl, Mathf.Max(spearsLvl, clubsLvl)))));
                // Only the best melee skill counts. For example, Swords 45 and Axes 20 give 45 and
                // a ratio of 0.45. Ratios are level over 100 and are not clamped here.
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.PhysicalPower, InformationLayer.PermanentProgression, maxMelee, maxMelee / 100f, "SkillLevel", ProviderId, "Highest Melee Skill"));

                // Defensa base (Blocking)
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Defense, InformationLayer.PermanentProgression, blockingLvl, blockingLvl / 100f, "SkillLevel", ProviderId, "Blocking Skill"));

                // Movilidad
                float avgMove = (runLvl + jumpLvl) * 0.5f;
                // For example, Run 30 and Jump 10 average to 20, which gives a ratio of 0.2.
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Mobility, InformationLayer.PermanentProgression, avgMove, avgMove / 100f, "SkillLevel", ProviderId, "Run/Jump Average"));

                // Precisión (Sneak)
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Precision, InformationLayer.PermanentProgression, sneakLvl, sneakLvl / 100f, "SkillLevel", ProviderId, "Sneak Skill"));

                // Ranged Power (Bows & Crossbows)
                float rangedMax = Mathf.Max(bowsLvl, crossbowsLvl);
                // This is reported as RangedPower, which UniversalCapabilityVector stores in its
                // WeaponMastery slot.
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.RangedPower, InformationLayer.PermanentProgression, rangedMax, rangedMax / 100f, "SkillLevel", ProviderId, "Bow/Crossbow Skill"));

                // Sorcery / Elementalism
                float magicMax = Mathf.Max(bloodMagicLvl, witchcraftLvl);
                // This is reported as Sorcery, the same slot UniversalCapabilityVector uses for
                // ElementalPower.
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Sorcery, InformationLayer.PermanentProgression, magicMax, magicMax / 100f, "SkillLevel", ProviderId, "Magic Skill"));
            }
            catch (Exception ex)
            {
                // The error entry is filed under WeaponMastery with ReadError status, whichever
                // read failed.
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.WeaponMastery, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.ReadError, ex.Message));
            }
        }

        public void CollectEquipmentCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            // A null destination and a null player both return silently, without adding any entry.
            if (destination == null || playerRef == null) return;
            CollectEquipmentCapabilitiesInternal(playerRef, destination);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectEquipmentCapabilitiesInternal(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            var player = playerRef as Player;
            if (player == null) return;

            try
            {
                // Armadura corporal total
                float totalArmor = player.GetBodyArmor();
                // Armor is scaled over 150; for example, a body armor of 75 gives 0.5.
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, totalArmor, totalArmor / 150f, "Armor", ProviderId, "Total Body Armor"));

                // Poder ofensivo e identificación exacta de categoría por SkillType (NO hardcoding de IDs!)
                var weapon = player.GetCurrentWeapon();
                // Without a current weapon, or without shared item data, no weapon entry is added.
                if (weapon != null && weapon.m_shared != null)
                {
                    float weaponDmg = weapon.GetDamage().GetTotalDamage();
                    RpgWeaponCategory category = ResolveWeaponCategory(weapon);
                    // Total damage is scaled over 150, and the resolved category name is the note;
                    // unmapped skills give None.
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.PhysicalPower, InformationLayer.ActiveEquipment, weaponDmg, weaponDmg / 150f, "Damage", ProviderId, category.ToString()));
                }

                // Bonificación de bloqueo defensivo
                var shield = player.LeftItem ?? player.GetCurrentWeapon();
                // LeftItem is used when set, otherwise the current weapon is measured. A player
                // holding only a weapon therefore gets a second Defense entry from that weapon's
                // block power.
                if (shield != null && shield.m_shared != null)
                {
                    // Block power is computed with the Blocking skill factor and divided by 250;
                    // for example, 50 block power gives 0.2. The item's m_name is the note.
                    float blockPower = shield.GetBlockPower(player.GetSkillFactor(Skills.SkillType.Blocking));
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, blockPower, blockPower / 250f, "BlockPower", ProviderId, shield.m_shared.m_name));
                }
            }
            catch (Exception ex)
            {
                // Entries added before an exception here stay in the list, and the ReadError
                // Defense entry is appended after them.
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, ProviderId, CapabilityStatus.ReadError, ex.Message));
            }
        }

        public void CollectTemporaryCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            if (destination == null || playerRef == null) return;
            CollectTemporaryCapabilitiesInternal(playerRef, destination);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectTemporaryCapabilitiesInternal(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            var player = playerRef as Player;
            if (player == null) return;

            try
            {
                // Comida activa (foods)
                var foods = player.GetFoods();
                // An empty food list still adds zero HP and stamina readings; only the eitr entry
                // is skipped when its sum is zero.
                if (foods != null)
                {
                    float hpSum = 0f;
                    float staminaSum = 0f;
                    float eitrSum = 0f;
                    foreach (var food in foods)
                    {
                        // Values are summed across all active foods. For example, two foods with
                        // 50 and 30 health give 80 HP, a ratio of about 0.27 at the 300 ceiling.
                        hpSum += food.m_health;
                        staminaSum += food.m_stamina;
                        eitrSum += food.m_eitr;
                    }
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Vitality, InformationLayer.TemporaryBuffs, hpSum, hpSum / 300f, "HP", ProviderId, "Active Food"));
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.StaminaMastery, InformationLayer.TemporaryBuffs, staminaSum, staminaSum / 300f, "Stamina", ProviderId, "Active Food"));
                    // Eitr is reported only when some food provides it, and it is scaled over 200
                    // rather than 300.
                    if (eitrSum > 0f)
                    {
                        destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Sorcery, InformationLayer.TemporaryBuffs, eitrSum, eitrSum / 200f, "Eitr", ProviderId, "Active Food"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Health and stamina are added only after the loop, so an exception inside it
                // leaves just this Vitality ReadError entry.
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Vitality, InformationLayer.TemporaryBuffs, ProviderId, CapabilityStatus.ReadError, ex.Message));
            }
        }

        /// <summary>
        /// Identificación desacoplada y robusta de categorías de armas mediante m_skillType nativo.
        /// </summary>
        public static RpgWeaponCategory ResolveWeaponCategory(ItemDrop.ItemData item)
        {
            // A null item or missing shared data resolves to None without entering the switch.
            if (item == null || item.m_shared == null) return RpgWeaponCategory.None;
            return ResolveWeaponCategoryInternal(item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static RpgWeaponCategory ResolveWeaponCategoryInternal(ItemDrop.ItemData item)
        {
            // Classification uses the item's skill type, so any item trained by Swords maps to
            // Swords whatever its name. Pickaxes maps to UtilityTool, which
            // GetDominantWeaponCategory skips. Any skill without a case, such as Blocking, gives
            // None.
            var skill = item.m_shared.m_skillType;
            switch (skill)
            {
                case Skills.SkillType.Swords: return RpgWeaponCategory.Swords;
                case Skills.SkillType.Clubs: return RpgWeaponCategory.Clubs;
                case Skills.SkillType.Axes: return RpgWeaponCategory.Axes;
                case Skills.SkillType.Polearms: return RpgWeaponCategory.Polearms;
                case Skills.SkillType.Spears: return RpgWeaponCategory.Spears;
                case Skills.SkillType.Knives: return RpgWeaponCategory.Knives;
                case Skills.SkillType.Bows: return RpgWeaponCategory.Bows;
                case Skills.SkillType.Crossbows: return RpgWeaponCategory.Crossbows;
                case Skills.SkillType.ElementalMagic: return RpgWeaponCategory.MagicElemental;
                case Skills.SkillType.BloodMagic: return RpgWeaponCategory.MagicBlood;
                case Skills.SkillType.Unarmed: return RpgWeaponCategory.Fists;
                case Skills.SkillType.Pickaxes: return RpgWeaponCategory.UtilityTool;
                default: return RpgWeaponCategory.None;
            }
        }

        /// <summary>
        /// Performs a case-insensitive substring test against five tool keywords. For example,
        /// "PickaxeIron" lowercases to "pickaxeiron" and matches. Null or empty names return false.
        /// </summary>
        public static bool IsUtilityToolName(string? name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            return lower.Contains("pickaxe") || lower.Contains("hammer") || lower.Contains("hoe") || lower.Contains("cultivator") || lower.Contains("fishingrod");
        }
    }
}
