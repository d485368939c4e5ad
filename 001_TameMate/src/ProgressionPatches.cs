/*
 * Harmony patches on the game's Character, Humanoid, Fish, Ragdoll and Sadle methods. They pass
 * every hit through mount redirection, companion alerts, taming, tier and boss-passive modifiers,
 * react to deaths and destruction, and adjust max health, speed, hover text and saddle stamina.
 * DamagePrefix records each victim's last attacker in LastAttackers, and DeathPostfix reads that
 * entry to hand out kill XP. DeathPrefix stores a dying tame's owner and group, and the postfix
 * then consumes them, since Harmony runs prefixes before the original and postfixes after it.
 * CheckDeathPrefix can hold a protected tame at 1 HP in a recovery window, and DamagePrefix
 * cancels hits on it while that window lasts.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    [HarmonyPatch]
    internal static class ProgressionPatches
    {
        /// <summary>
        /// Keyed by the victim's instance ID and overwritten by every hit that has an attacker, so
        /// only the final attacker is kept. DeathPostfix and CharacterDestroyPostfix both remove
        /// the entry, so it does not outlive the creature.
        /// </summary>
        private static readonly Dictionary<int, Character> LastAttackers = new Dictionary<int, Character>(64);
        /// <summary>
        /// DeathPrefix adds a tame's ID and DeathPostfix removes it. The postfix ORs that removal
        /// with IsTamed, so a character counts as a dying tame if either check holds.
        /// </summary>
        private static readonly HashSet<int> TamedDyingInstances = new HashSet<int>();
        /// <summary>
        /// Owner and group are captured in the prefix before the original OnDeath runs, then passed
        /// to TryReanimateDefeated in the postfix. With no entry, the postfix passes owner 0 and
        /// group 0.
        /// </summary>
        private static readonly Dictionary<int, DyingTameData> TamedDyingData = new Dictionary<int, DyingTameData>();

        /// <summary>
        /// Debounce shared by the mount paths in DamagePrefix. It is stamped when a ridden tame is
        /// hit and when a rider's hit is forwarded, so one blow that reaches both within 0.35 s is
        /// forwarded only once.
        /// </summary>
        private static int s_lastMountHitId;
        private static float s_lastMountHitTime;

        /// <summary>
        /// Value pair that moves a dying tame's ownership from DeathPrefix to DeathPostfix.
        /// </summary>
        private struct DyingTameData
        {
            public long OwnerId;
            public int Group;
        }

        // ------------------------------------------------------------------
        // Modificadores de daño: monturas, alertas de compañeros, bonos de tier,
        // pasivas de jefes y mitigación de los compañeros.
        // ------------------------------------------------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static bool DamagePrefix(Character __instance, HitData hit)
        {
            // Returning true lets the original Character.Damage run untouched.
            if (__instance == null || hit == null)
                return true;

            // On an exception the error is logged and the method falls through to return true, so
            // the original Damage runs with whatever modifiers were already applied.
            try
            {
                Character attacker = hit.GetAttacker();
                
                // Evitar que el jinete dañe a su propia montura
                if (__instance.IsTamed() && (__instance.HaveRider() || ExternalMountBridge.IsMounted(__instance)))
                {
                    // A hit forwarded below calls companion.Damage, which re-enters this prefix
                    // with the mount as __instance. The stamp is refreshed on that path as well.
                    s_lastMountHitId = __instance.GetInstanceID();
                    s_lastMountHitTime = Time.time;
                    
                    Player attackerPlayer = attacker as Player;
                    // A rider striking their own active mount gets zero damage and zero push, and
                    // returning false skips the original Damage.
                    if (attackerPlayer != null && MountedCombat.GetActiveMountForPlayer(attackerPlayer) == __instance)
                    {
                        hit.ApplyModifier(0f);
                        hit.m_pushForce = 0f;
                        return false;
                    }
                }

                // Redirección de daño para jinetes: la montura recibe el golpe en lugar del jugador
                Player playerTarget = __instance as Player;
                // When the player has a living active mount and did not hit themselves, the
                // player's hit is always cancelled. This includes hits with no attacker and hits
                // skipped by the debounce; only the forwarding step depends on those checks.
                if (playerTarget != null)
                {
                    Character companion = MountedCombat.GetActiveMountForPlayer(playerTarget);
                    if (companion != null && !companion.IsDead() && attacker != playerTarget)
                    {
                        int mountId = companion.GetInstanceID();

                        // Reenvía el golpe a la montura, como mucho una vez cada 0.35 s
                        if (attacker != null && attacker != companion)
                        {
                            // Example: a hit is forwarded to mount 42 at t=10.0. A second hit at
                            // 10.2 is not forwarded (0.2 ≤ 0.35), but one at 10.4 is. A different
                            // mount ID is forwarded at once.
                            if (s_lastMountHitId != mountId || (Time.time - s_lastMountHitTime) > 0.35f)
                            {
                                s_lastMountHitId = mountId;
                                s_lastMountHitTime = Time.time;
                                
                                // The mount is damaged before the player's hit is zeroed below, so
                                // the copy keeps the original amounts.
                                HitData mountHit = hit.Clone();
                                mountHit.m_point = companion.GetCenterPoint(); // Fija el punto de impacto en el centro de la montura
                                // Re-enters this prefix for the mount, so the mount's own tame
                                // rules, such as recovery, Spectral Veil and defense, apply to the
                                // forwarded hit.
                                companion.Damage(mountHit);
                            }
                        }

                        // Damage, push and stagger are all zeroed, then returning false skips
                        // Character.Damage for the player.
                        hit.ApplyModifier(0f); // Anula el daño para el jugador
                        hit.m_pushForce = 0f;
                        hit.m_staggerMultiplier = 0f;
                        return false;
                    }
                }

                // Unity's implicit bool on attacker rejects destroyed objects as well as null.
                if (attacker)
                    LastAttackers[__instance.GetInstanceID()] = attacker;

                // An unridden tame that is hit informs its motor of the attacker. When its owner
                // is found and the attacker is a wild non-player creature, the owner's defensive
                // companions are alerted too.
                if (attacker && __instance.IsTamed() && !__instance.HaveRider() && !ExternalMountBridge.IsMounted(__instance))
                {
                    __instance.GetComponent<CompanionMotor>()?.OnAttacked(attacker);
                    Player ownerPlayer = CompanionRuntime.FindPlayer(CompanionState.Owner(__instance));
                    if (ownerPlayer && !attacker.IsTamed() && !attacker.IsPlayer())
                        CompanionRuntime.AlertDefensiveCompanions(ownerPlayer, attacker);
                }
                // A player hit by a wild non-player creature alerts that player's own defensive
                // companions against it.
                if (attacker && __instance is Player defendedOwner && !attacker.IsTamed() && !attacker.IsPlayer())
                    CompanionRuntime.AlertDefensiveCompanions(defendedOwner, attacker);
                // El daño de un jugador alerta a sus compañeros defensivos contra el objetivo.
                if (attacker && !__instance.IsTamed() && !__instance.IsPlayer() &&
                    attacker is Player assistedOwner)
                    CompanionRuntime.AlertDefensiveCompanions(assistedOwner, __instance);

                // Player hits on wild creatures may subdue them for taming
                if (attacker && !__instance.IsTamed() && !__instance.IsPlayer() &&
                    attacker is Player ghostOwner)
                {
                    // A true result cancels the hit fully (damage, push, stagger) and skips every
                    // modifier below. False lets the hit continue normally.
                    if (UniversalTamingEngine.TrySubdueOrTrackDamage(__instance, ghostOwner, hit))
                    {
                        hit.ApplyModifier(0f);
                        hit.m_pushForce = 0f;
                        hit.m_staggerMultiplier = 0f;
                        return false;
                    }
                }

                // Hits on a player by an untamed attacker notify the combat tracker.
                if (attacker && !attacker.IsTamed() && __instance.IsPlayer())
                    UniversalTamingEngine.NotifyOrEnsureCombatTracker(attacker);

                // Attacker-side modifiers come first. Each ApplyModifier scales the whole damage
                // set, so successive multipliers compound.
                if (attacker)
                {
                    SupremeTierEngine.ApplyTierCombatModifiers(attacker, __instance, hit);
                    
                    if (attacker.IsTamed())
                    {
                        // Companions damage: +3% per level of Damage, capped at +200% (3.0x multiplier).
                        float attackBonus = Mathf.Min(2f, CompanionState.Stat(attacker, CompanionStat.Damage) * 0.03f) + EpicMMOBridge.CompanionPhysicalDamageBonus;
                        // Example: Damage stat 40 gives min(2, 1.2) = 1.2, so the hit is ×2.2.
                        // Stat 80 gives 2.4, capped at 2. The EpicMMO bonus is added after the
                        // cap, so the total can exceed ×3.
                        hit.ApplyModifier(1f + attackBonus);
                        
                        // Item and Skill weapon bonuses
                        CompanionEquipment.ApplyEquippedWeaponDamage(attacker, hit);
                        SeasonBridge.ApplySeasonalAttackBonus(attacker, hit);

                        SoulsCombatEngine.RecordCompanionHit(__instance);

                        // Necro Fury: boost damage and add poison when attacking
                        if (CompanionState.HasNecroFury(attacker))
                        {
                            // The 1.25 multiplier applies after the stat bonus. The flat +25
                            // poison is added afterwards, so it is not scaled by the attacker
                            // multipliers, though victim-side reductions below still act on it.
                            hit.ApplyModifier(1.25f);
                            hit.m_damage.m_poison += 25f;
                        }
                    }
                }

                // Tier defense reduction on creature taking damage
                if (!__instance.IsPlayer())
                {
                    // Clamp01 keeps the factor between 0 and 1, so a reduction of 1 or more
                    // cancels the hit instead of inverting it. Example: 0.3 gives ×0.7.
                    float tierReduction = SupremeTierEngine.GetTierDamageReduction(__instance);
                    if (tierReduction > 0f)
                        hit.ApplyModifier(Mathf.Clamp01(1f - tierReduction));

                    CreatureTier damagedTier = SupremeTierEngine.GetTier(__instance);
                    // An undead victim, whether by tier or by UndeadSystem, has poison and frost
                    // passed through SpecialTiers.Resistance. Fire and spirit are multiplied by
                    // 1.5 only when already present.
                    bool undeadVictim = damagedTier == CreatureTier.Undead || UndeadSystem.IsUndead(__instance);
                    if (undeadVictim)
                    {
                        hit.m_damage.m_poison = SoldaVia.SpecialTiers.Resistance(hit.m_damage.m_poison, __instance);
                        hit.m_damage.m_frost = SoldaVia.SpecialTiers.Resistance(hit.m_damage.m_frost, __instance);
                        if (hit.m_damage.m_fire > 0f) hit.m_damage.m_fire *= 1.5f;
                        if (hit.m_damage.m_spirit > 0f) hit.m_damage.m_spirit *= 1.5f;
                    }
                }

                // Player-attacker modifiers. Order matters: FireRatio adds fire from the total at
                // that moment. For a total of 100 and a ratio of 0.2, +20 fire is added, and later
                // multipliers such as Fader then scale the enlarged total.
                Player biomePlayer = attacker as Player;
                if (biomePlayer != null)
                {
                    // Difficulty multiplier for player damage
                    float dmgMult = DifficultyManager.PlayerDamageDealtMultiplier;
                    // Multipliers within 0.01 of 1 are skipped.
                    if (Mathf.Abs(dmgMult - 1f) > 0.01f) hit.ApplyModifier(dmgMult);
                    SoulsCombatEngine.ApplySoulsCombatModifiers(biomePlayer, __instance, hit);

                    BossPassiveEngine.PlayerCombatProfile combat = BossPassiveEngine.GetPlayerProfile(biomePlayer);
                    if (combat.FireRatio > 0f)
                        hit.m_damage.m_fire += hit.GetTotalDamage() * combat.FireRatio;
                    if (combat.FaderPhysicalMultiplier > 1.001f)
                        hit.ApplyModifier(combat.FaderPhysicalMultiplier);
                    // The chop multiplier applies to any hit carrying chop damage, and to every
                    // hit on a victim standing in the Black Forest.
                    if (combat.ElderChopMultiplier > 1.001f &&
                        (hit.m_damage.m_chop > 0f || SupremeTierEngine.GetCharacterBiome(__instance) == Heightmap.Biome.BlackForest))
                        hit.ApplyModifier(combat.ElderChopMultiplier);
                    if (combat.QueenMiningMultiplier > 1.001f && hit.m_damage.m_pickaxe > 0f)
                        hit.m_damage.m_pickaxe *= combat.QueenMiningMultiplier;
                    // The Supreme Pickaxe grants a mining bonus.
                    if (BiomeProgressionGate.IsSupremePickaxeEquipped(biomePlayer) && hit.m_damage.m_pickaxe > 0f)
                        hit.m_damage.m_pickaxe *= 1.25f;
                    if (combat.OceanCombatMultiplier > 1.001f)
                        hit.ApplyModifier(combat.OceanCombatMultiplier);
                    // With no current weapon, the null-conditional yields null, which never equals
                    // Bow.
                    if (combat.ModerProjectileMultiplier > 1.001f && biomePlayer.GetCurrentWeapon()?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                        hit.ApplyModifier(combat.ModerProjectileMultiplier);
                    if (combat.LoxBluntMultiplier > 1.001f && hit.m_damage.m_blunt > 0f)
                        hit.m_damage.m_blunt *= combat.LoxBluntMultiplier;
                    if (combat.ValkAerialMultiplier > 1.001f && !biomePlayer.IsOnGround())
                        hit.ApplyModifier(combat.ValkAerialMultiplier);
                    if (combat.FenringBackstabBonus > 0f && hit.m_backstabBonus > 1f)
                        hit.m_backstabBonus += combat.FenringBackstabBonus;
                    if (combat.AsmodeusPoisonBonus > 0f)
                        hit.m_damage.m_poison += combat.AsmodeusPoisonBonus;
                    if (combat.SvaltBerserkerMaxBonus > 0f)
                    {
                        // Max(1, …) avoids a division by zero. Example: 30/100 health gives 0.7
                        // missing, and with a max bonus of 0.5 the hit is ×1.35.
                        float missingHealth01 = Mathf.Clamp01(1f - biomePlayer.GetHealth() / Mathf.Max(1f, biomePlayer.GetMaxHealth()));
                        hit.ApplyModifier(1f + missingHealth01 * combat.SvaltBerserkerMaxBonus);
                    }
                    if (combat.SythrakLightningBonus > 0f)
                        hit.m_damage.m_lightning += combat.SythrakLightningBonus;
                    if (combat.DraugrLifestealRatio > 0f)
                    {
                        // Lifesteal uses the total after the attacker modifiers above but before
                        // any tame-defense reduction further down, so the heal can exceed the
                        // damage actually dealt to a tame.
                        float heal = hit.GetTotalDamage() * combat.DraugrLifestealRatio;
                        // Only heal when the amount is meaningful.
                        if (heal > 0.5f)
                            biomePlayer.Heal(heal);
                    }
                }

                // Defender-side mitigations multiply per damage type in sequence, so they stack
                // multiplicatively. Example: Yagluth 0.2, Valk fire 0.3 and the Magma Talisman
                // give fire ×0.8×0.7×0.75 = 0.42.
                if (__instance is Player defender)
                {
                    // Difficulty multiplier for player damage taken
                    float dmgTaken = DifficultyManager.PlayerDamageTakenMultiplier;
                    if (Mathf.Abs(dmgTaken - 1f) > 0.01f) hit.ApplyModifier(dmgTaken);

                    BossPassiveEngine.PlayerCombatProfile defense = BossPassiveEngine.GetPlayerProfile(defender);
                    if (defense.BonemassPhysicalMitigation > 0f)
                    {
                        hit.m_damage.m_blunt *= 1f - defense.BonemassPhysicalMitigation;
                        hit.m_damage.m_slash *= 1f - defense.BonemassPhysicalMitigation;
                        hit.m_damage.m_pierce *= 1f - defense.BonemassPhysicalMitigation;
                    }
                    if (defense.BonemassPoisonResistance > 0f)
                        hit.m_damage.m_poison *= 1f - defense.BonemassPoisonResistance;
                    // Poison immunity zeroes poison after Bonemass resistance has run, so the
                    // later crypt-key reduction acts on zero.
                    if (defense.IsAsmodeusPoisonImmune)
                        hit.m_damage.m_poison = 0f;
                    if (defense.YagluthElementalMitigation > 0f)
                    {
                        hit.m_damage.m_fire *= 1f - defense.YagluthElementalMitigation;
                        hit.m_damage.m_frost *= 1f - defense.YagluthElementalMitigation;
                        hit.m_damage.m_lightning *= 1f - defense.YagluthElementalMitigation;
                    }
                    if (defense.ValkFireMitigation > 0f)
                        hit.m_damage.m_fire *= 1f - defense.ValkFireMitigation;
                    if (defense.SythrakLightningMitigation > 0f)
                        hit.m_damage.m_lightning *= 1f - defense.SythrakLightningMitigation;
                    if (defense.DeepNorthFrostMitigation > 0f)
                        hit.m_damage.m_frost *= 1f - defense.DeepNorthFrostMitigation;
                    // EnvMan.instance is checked before the static IsFreezing/IsCold calls are
                    // made.
                    if (defense.DeepNorthArmorBonus > 0f && EnvMan.instance != null &&
                        (EnvMan.IsFreezing() || EnvMan.IsCold()))
                        hit.ApplyArmor(defense.DeepNorthArmorBonus);
                    if (defense.LoxArmorBonus > 0f)
                        hit.ApplyArmor(defense.LoxArmorBonus);
                    if (defense.DraugrArmorBonus > 0f)
                        hit.ApplyArmor(defense.DraugrArmorBonus);
                    if (BiomeProgressionGate.HasMasterCryptKey(defender))
                    {
                        hit.m_damage.m_poison *= 0.75f;
                    }
                    if (BiomeProgressionGate.HasSupremeWishboneEquipped(defender))
                    {
                        hit.m_damage.m_frost *= 0.7f;
                    }
                    if (BiomeProgressionGate.HasMagmaTalisman(defender))
                    {
                        hit.m_damage.m_fire *= 0.75f;
                    }
                    if (BiomeProgressionGate.HasPolarCrown(defender))
                    {
                        hit.m_damage.m_frost = 0f;
                    }
                    // A hit with no attacker gets the Fenring discount, and only on its blunt
                    // part.
                    if (attacker == null && defense.FenringFallDiscount > 0f)
                        hit.m_damage.m_blunt *= 1f - defense.FenringFallDiscount;
                    // The thorns hit is a fresh HitData whose attacker is the defender. Its Damage
                    // call re-enters this prefix with the original attacker as victim, so the
                    // defender's own attacker-side modifiers apply to the reflection. The amount
                    // is taken from the total before Blood Moon and wisp mitigation.
                    if (defender.IsBlocking() && attacker != null && defense.SeekerThornsRatio > 0f)
                    {
                        HitData reflected = new HitData();
                        reflected.m_damage.m_slash = hit.GetTotalDamage() * defense.SeekerThornsRatio;
                        reflected.m_point = attacker.transform.position;
                        reflected.m_dir = (attacker.transform.position - defender.transform.position).normalized;
                        reflected.m_attacker = defender.GetZDOID();
                        attacker.Damage(reflected);
                    }

                    // SkillsEngine: Primal Resilience — Blood Moon resistance
                    if (BloodMoonManager.IsActive)
                    {
                        // Mitigation percentage from skill level
                        float resilReduction = SkillsEngine.GetBloodMoonDamageReduction(defender);
                        if (resilReduction > 0f)
                            hit.ApplyModifier(Mathf.Clamp01(1f - resilReduction));
                        // Raise Primal Resilience by surviving Blood Moon
                        SkillsEngine.RaisePrimalResilience(defender, 0.6f);
                    }
                    else if (defender.InWater() || (EnvMan.instance != null && (EnvMan.IsFreezing() || EnvMan.IsCold())))
                    {
                        // Passive resilience training from extreme exposure
                        SkillsEngine.RaisePrimalResilience(defender, 0.3f);
                    }

                    CompactQolEngine.GetWispDamageMitigation(defender, hit);
                }

                // Tame-victim rules run last, after every other modifier.
                if (__instance.IsTamed())
                {
                    // While the recovery deadline set by CheckDeathPrefix is in the future, every
                    // hit on the tame is cancelled and Damage is skipped.
                    if (CompanionState.Recovering(__instance))
                    {
                        hit.ApplyModifier(0f);
                        return false;
                    }

                    // SkillsEngine: Spectral Veil evasion chance
                    if (CompanionState.HasSpectralVeil(__instance) && UnityEngine.Random.value <= 0.35f)
                    {
                        hit.ApplyModifier(0f);
                        if (Player.m_localPlayer)
                            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "👻 ¡Velo Espectral! Ataque evadido");
                        return false;
                    }

                    CompactQolEngine.ApplyCompanionWispMitigation(__instance, hit);

                    // Companions defensive reduction: +2% per level of Defense.
                    float defBonus = Mathf.Min(0.6f, CompanionState.Stat(__instance, CompanionStat.Defense) * 0.02f) + EpicMMOBridge.CompanionDefenseBonus;
                    
                    // Additional mitigation from physical armor
                    float equippedArmor = CompanionEquipment.GetTotalEquippedArmor(__instance);
                    if (equippedArmor > 0f)
                    {
                        // Armor gives diminishing returns: armor/(armor+50). Example: armor 50
                        // gives 0.5, adding 0.225, so 0.6 becomes 0.825. Armor 150 gives 0.75,
                        // adding 0.3375, which the 0.85 cap clips.
                        float armorMitigation = Mathf.Clamp01(equippedArmor / (equippedArmor + 50f));
                        defBonus = Mathf.Min(0.85f, defBonus + armorMitigation * 0.45f);
                    }
                    
                    // Clamp01 keeps the final factor non-negative even when defBonus exceeds 1
                    // without armor.
                    hit.ApplyModifier(Mathf.Clamp01(1f - defBonus));
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError("Error in DamagePrefix: " + ex);
            }

            // The original Damage runs with the modified hit.
            return true;
        }

        // HarmonyPatch Character.OnDeath: registra los compañeros que mueren
        // e intenta revivirlos como no-muertos.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static bool DeathPrefix(Character __instance)
        {
            // Players and null pass straight to the original OnDeath.
            if (__instance == null || __instance.IsPlayer())
                return true;
            int id = __instance.GetInstanceID();
            if (__instance.IsTamed())
            {
                // Ownership is recorded before the revival attempt so DeathPostfix has it if the
                // tame is not revived.
                TamedDyingInstances.Add(id);
                TamedDyingData[id] = new DyingTameData { OwnerId = CompanionState.Owner(__instance), Group = CompanionState.Group(__instance) };
                CompanionEquipment.RememberWorn(__instance);

                // Try to revive the companion as undead instead of letting it die.
                if (UndeadSystem.TryReviveCompanionAsUndead(__instance))
                {
                    // Revival undoes the bookkeeping. Harmony still runs DeathPostfix after a
                    // skipped original, which returns early because the character is not dead.
                    TamedDyingInstances.Remove(id);
                    TamedDyingData.Remove(id);
                    return false; // Cancel death entirely
                }
            }
            // Clears the tier aura for every non-player that reaches the original OnDeath.
            TierVisualAura.OnDeath(__instance);
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void DeathPostfix(Character __instance)
        {
            // Runs for every call, players and null included, before the filters below.
            SoldaVia.BiomeProgression.RecordDeath(__instance);
            // The IsDead check makes characters saved by DeathPrefix leave here.
            if (__instance == null || __instance.IsPlayer() || !__instance.IsDead()) return;

            int id = __instance.GetInstanceID();
            // Dropping the one-time start guard lets a reused or reanimated instance ID be
            // initialized again.
            s_startedCharacters.Remove(id);
            // Short-circuits: IsTamed is evaluated only when no entry was recorded by DeathPrefix.
            bool died = TamedDyingInstances.Remove(id) || __instance.IsTamed();
            long ownerId = 0;
            int group = 0;
            if (TamedDyingData.TryGetValue(id, out DyingTameData tmData))
            {
                ownerId = tmData.OwnerId;
                group = tmData.Group;
                TamedDyingData.Remove(id);
            }
            TierVisualAura.OnDeath(__instance);
            GoreEngine.SpawnDefeatGore(__instance);
            EvolutionItems.TryDropEssence(__instance);

            // A null result means no reanimation happened, which is what lets the drops below run.
            Character reanimated = UndeadSystem.TryReanimateDefeated(__instance, died, ownerId, group);

            // A tame that dies without being reanimated drops its saddlebags and equipment.
            if (died && reanimated == null)
            {
                CompanionSaddlebags.DropOnDeath(__instance);
                CompanionEquipment.DropEquippedOnDeath(__instance);
            }

            // Kill XP: a tamed killer earns XP and nearby allies of its group get a quarter share.
            if (LastAttackers.TryGetValue(id, out Character killer) && killer)
            {
                if (killer.IsTamed())
                {
                    // Example: max health 500 at level 2 gives 300 + 40 = 340 XP, clamped to
                    // 10..2500. The Cataclysmic ×1.5 is applied after the clamp, so it can reach
                    // 3750.
                    int xp = Mathf.Clamp(Mathf.RoundToInt(__instance.GetMaxHealth() * 0.6f + __instance.GetLevel() * 20f), 10, 2500);
                    if (SupremeTierEngine.GetTier(__instance) == CreatureTier.Cataclysmic)
                        xp = Mathf.RoundToInt(xp * 1.5f);
                    CompanionState.AddXp(killer, xp);
                    EpicMMOBridge.OnCompanionKilledEnemy(killer, __instance);

                    int g = CompanionState.Group(killer);
                    // Group 0 means no sharing. Allies of a positive group within 30 m get
                    // round(xp × 0.25), for example 340 gives 85, while the killer itself is
                    // excluded.
                    if (g > 0)
                    {
                        foreach (Character ally in CompanionRuntime.Nearby(30f, g))
                        {
                            if (ally != killer)
                                CompanionState.AddXp(ally, Mathf.RoundToInt(xp * 0.25f));
                        }
                    }
                }
                else if (killer is Player pKiller && pKiller == Player.m_localPlayer)
                {
                    // EpicMMOSystem bridge: XP del jugador al matar
                    EpicMMOBridge.OnPlayerKilledEnemy(pKiller, __instance);

                    // SkillsEngine hooks: progresión pasiva por eventos de combate
                    if (SupremeTierEngine.GetTier(__instance) == CreatureTier.Undead || UndeadSystem.IsUndead(__instance))
                        SkillsEngine.RaiseNecroticLore(pKiller, 2.5f);
                    // Compares by enum order, so every tier declared at or after Supreme counts,
                    // as does any boss.
                    if ((int)SupremeTierEngine.GetTier(__instance) >= (int)CreatureTier.Supreme || __instance.IsBoss())
                        SkillsEngine.RaiseApexInstinct(pKiller, 1.2f);
                    if (BloodMoonManager.IsActive)
                        SkillsEngine.RaisePrimalResilience(pKiller, 1f);
                    float killHeal = BossPassiveEngine.GetVrykolathasHealOnKill(pKiller);
                    if (killHeal > 0f)
                        pKiller.Heal(killHeal);
                }
            }

            // Boss handling runs whoever landed the final hit.
            if (__instance.IsBoss())
            {
                CheckBossBiomeAscension(__instance);
                TameMateRavenAdvice.OnBossDefeated(__instance);
                
                // Case-insensitive substring match, so clone suffixes and variants of the ocean
                // boss prefab also count.
                if (__instance.name.IndexOf("TM_OceanBoss", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ZoneSystem.instance?.SetGlobalKey("defeated_oceanboss");
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "<color=#00FFFF>🌊 ¡JÖRMUNGANDR HA SIDO DERROTADO!\nEl Océano se calma y el Dominio Abisal ha sido conquistado.</color>");
                }
            }
            // The attacker entry is removed only after the kill-XP logic has used it.
            LastAttackers.Remove(id);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDestroy")]
        private static void CharacterDestroyPostfix(Character __instance)
        {
            // Cleanup for each destroyed non-player, keyed by instance ID, so later objects
            // reusing the ID start clean in these systems.
            if (__instance == null || __instance.IsPlayer())
                return;
            int id = __instance.GetInstanceID();
            LastAttackers.Remove(id);
            SupremeTierEngine.InvalidateTier(__instance);
            TierVisualAura.OnDeath(__instance);
            SoulsCombatEngine.OnCharacterDestroyed(id);
            UniversalTamingEngine.OnCharacterDestroyed(id);
            CompanionEquipment.OnCharacterDestroyed(id);
            CompanionSelfFeedingPatch.OnCharacterDestroyed(id);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        private static void RagdollSetupPostfix(Ragdoll __instance)
        {
            // Removes tier visuals that a corpse may carry from its living body.
            if (__instance == null) return;
            
            // Skip players and player corpses to prevent immediate despawn
            if (__instance.name.IndexOf("player", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            try
            {
                // Find and destroy any visual aura effect left on the body
                Transform existing = Utils.FindChild(__instance.transform, "TM_TierAura", Utils.IterativeSearchType.DepthFirst);
                if (existing != null)
                {
                    existing.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(existing.gameObject);
                }

                // Disable flame/tier lights carried over onto the ragdoll
                Light[] lights = __instance.GetComponentsInChildren<Light>(true);
                // The name test is case-sensitive. Destroying the light's GameObject also removes
                // any children under it.
                foreach (var l in lights)
                {
                    if (l.name.Contains("Flame") || l.name.Contains("Tier"))
                    {
                        l.enabled = false;
                        UnityEngine.Object.Destroy(l.gameObject);
                    }
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        // ------------------------------------------------------------------
        // PECES: etiqueta de tier y captura segura
        // ------------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fish), "Start")]
        private static void FishStartPostfix(Fish __instance)
        {
            if (__instance == null) return;
            // Runs once per fish when Unity calls Start.
            FishTierEngine.SetupFish(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fish), "Interact")]
        private static bool FishInteractPrefix(Fish __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            if (__instance == null || character == null) return true;

            // Beyond 3.2 m the original Interact runs unchanged.
            float dist = Vector3.Distance(character.transform.position, __instance.transform.position);
            if (dist > 3.2f)
            {
                return true; // Deja que el juego maneje el acercamiento físico
            }

            // El jugador está a distancia de captura (<= 3.2m)
            bool picked = __instance.Pickup(character);
            if (picked)
            {
                CreatureTier tier = FishTierEngine.GetFishTier(__instance);
                FishTierEngine.OnFishHarvested(__instance, character, tier);
                // __result tells the caller the interaction succeeded, because the original is
                // skipped.
                __result = true;
                return false; // Saltar el método original Interact de Fish
            }

            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fish), "GetHoverText")]
        private static void FishGetHoverTextPostfix(Fish __instance, ref string __result)
        {
            if (__instance == null) return;
            // The whole hover text is replaced: tier tag, localized name and a pickup prompt. Any
            // other text the original produced is discarded.
            CreatureTier tier = FishTierEngine.GetFishTier(__instance);
            string shortTag = SupremeTierEngine.GetTierShortTag(tier);
            string name = Localization.instance != null ? Localization.instance.Localize(__instance.m_name) : __instance.m_name;
            if (string.IsNullOrEmpty(name)) name = "Pez";

            // Without a Localization instance, the tokens cannot be resolved, so a literal prompt
            // is used.
            string pickupText = Localization.instance != null ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup") : "\n[E] Recoger";
            __result = shortTag + " " + name + pickupText;
        }

        /// <summary>
        /// Maps a defeated boss's cleaned name to a centered announcement for the local player. The
        /// first matching branch wins, and an unmatched name shows nothing.
        /// </summary>
        private static void CheckBossBiomeAscension(Character boss)
        {
            if (!boss) return;
            
            // Extract clean, base name by removing "(Clone)" and trimming
            string bossName = boss.name.Replace("(Clone)", "").Trim().ToLowerInvariant();
            string emoji = null;

            // Match substrings to handle custom variations (e.g. TM_EikthyrSeit)
            if (bossName.Contains("eikthyr"))
                emoji = "<color=#FFD700>⚡ ¡Eikthyr ha caído! Las Praderas despiertan con mayor ferocidad...</color>";
            else if (bossName.Contains("gd_king") || bossName.Contains("theelder") || bossName.Contains("elder"))
                emoji = "<color=#FF8800>🌲 ¡El Sabio ha caído! El Bosque Negro clama venganza y endurece sus raíces...</color>";
            else if (bossName.Contains("bonemass"))
                emoji = "<color=#70FF70>💀 ¡Masaósea ha sido derrotada! El Pantano desata miasmas más profundos...</color>";
            else if (bossName.Contains("dragon") || bossName.Contains("moder"))
                emoji = "<color=#70E0FF>❄️ ¡Moder ha caído! El frío de las Montañas azota implacable...</color>";
            else if (bossName.Contains("goblinking") || bossName.Contains("yagluth"))
                emoji = "<color=#FF5500>🔥 ¡Yagluth ha caído! Las tribus de las Planicies se alzan enfurecidas...</color>";
            else if (bossName.Contains("queen") || bossName.Contains("seekerqueen"))
                emoji = "<color=#C880FF>👑 ¡La Reina ha caído! Las Tierras Brumosas desatan su poder astral...</color>";
            else if (bossName.Contains("fader"))
                emoji = "<color=#FF2200>🌋 ¡Fader ha caído! Las Tierras de Ceniza arden con furia infernal...</color>";
            else if (bossName.Contains("frozenking"))
                emoji = "<color=#E0FFFF>🏔️ ¡El Rey Glacial ha caído! El Norte Profundo despierta a sus señores ancestrales...</color>";

            if (!string.IsNullOrEmpty(emoji) && Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, emoji);
            }
        }

        // ------------------------------------------------------------------
        // SALUD: Refuerzo de salud máxima por tier (integrado en SetupMaxHealthPostfix)
        // ------------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static void SetupMaxHealthPostfix(Character __instance)
        {
            // Only non-players whose tier multiplier is meaningfully above 1 are changed.
            if (__instance == null || __instance.IsPlayer()) return;
            float tierHealthMult = SupremeTierEngine.GetTierHealthMultiplier(__instance);
            if (tierHealthMult > 1.001f)
            {
                // Example: base 200 at level 2 gives 400, and a multiplier of 1.5 makes a target
                // of 600.
                float baseMaxHealth = __instance.GetMaxHealthBase() * __instance.GetLevel();
                float targetMax = baseMaxHealth * tierHealthMult;
                
                // Force update SetMaxHealth with the supreme boosted value
                __instance.SetMaxHealth(targetMax);
                
                // If HP was reset to base, set it to the new supreme max (as read, with what other
                // patches add to it)
                if (__instance.GetHealth() >= baseMaxHealth * 0.95f)
                {
                    __instance.SetHealth(__instance.GetMaxHealth());
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetMaxHealth")]
        private static void MaxHealthPostfix(Character __instance, ref float __result)
        {
            // Applied on every read rather than stored: each Health stat point adds 5% with no
            // cap, so stat 10 gives ×1.5. SetupMaxHealthPostfix's GetMaxHealth read includes it.
            if (__instance && __instance.IsTamed())
                __result *= 1f + CompanionState.Stat(__instance, CompanionStat.Health) * 0.05f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        private static void RunSpeedFactorPostfix(Character __instance, ref float __result)
        {
            // Tier can only speed creatures up. Multipliers at or below 1.001 are ignored, and
            // players are never affected.
            if (__instance == null || __instance.IsPlayer()) return;
            float tierSpeedMult = SupremeTierEngine.GetTierSpeedMultiplier(__instance);
            if (tierSpeedMult > 1.001f)
            {
                __result *= tierSpeedMult;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        private static void JogSpeedFactorPostfix(Character __instance, ref float __result)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            // Same rule as for run speed, applied to jog speed.
            float tierSpeedMult = SupremeTierEngine.GetTierSpeedMultiplier(__instance);
            if (tierSpeedMult > 1.001f)
            {
                __result *= tierSpeedMult;
            }
        }

        /// <summary>
        /// Single-entry cache shared by all characters, so alternating the hover between two
        /// creatures rebuilds the string on each switch.
        /// </summary>
        private static int s_cachedHoverNameId;
        private static string s_cachedHoverNameBase = null;
        private static string s_cachedHoverNameResult = null;
        private static float s_hoverNameCacheExpiry = 0f;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static void GetHoverNamePostfix(Character __instance, ref string __result)
        {
            if (__instance == null || __instance.IsPlayer()) return;

            int id = __instance.GetInstanceID();
            float now = Time.time;

            // Cache check para evitar GC/Allocs en cadena de strings cada frame de hover
            if (id == s_cachedHoverNameId && __result == s_cachedHoverNameBase && now < s_hoverNameCacheExpiry)
            {
                __result = s_cachedHoverNameResult;
                return;
            }

            string baseName = __result;
            CreatureTier tier = SupremeTierEngine.GetTier(__instance);
            string shortTag = SupremeTierEngine.GetTierShortTag(tier);

            // The Contains check keeps the tag from being added twice when the incoming name
            // already carries it.
            if (!string.IsNullOrEmpty(shortTag) && !__result.Contains(shortTag))
            {
                // Short prefix badge is clean and concise.
                __result = shortTag + " " + __result;
            }

            // Guardar en caché los resultados para este caracter específico
            s_cachedHoverNameId = id;
            s_cachedHoverNameBase = baseName;
            s_cachedHoverNameResult = __result;
            // Caches the incoming name and the tagged result for the next call.
            s_hoverNameCacheExpiry = now + 1.5f; // 1.5 segundos de caché
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sadle), "GetMaxStamina")]
        private static void MountStaminaPostfix(Sadle __instance, ref float __result)
        {
            // SoldaVia builds the maximum from body size, tier, level and Stamina points.
            __result = TameMate.SoldaVia.CreatureStamina.ForSaddle(__instance, __result);
        }

        // ------------------------------------------------------------------
        // INICIO: tier, aura y equipo de las criaturas al aparecer
        // ------------------------------------------------------------------
        private static readonly HashSet<int> s_startedCharacters = new HashSet<int>();

        private static void InitializeCreatureOnStart(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;

            int id = __instance.GetInstanceID();
            if (s_startedCharacters.Count > 1024) s_startedCharacters.Clear();
            // Add returns false for an ID already present, so an object reaching both patched
            // Start methods, or a repeated call, is set up once.
            if (!s_startedCharacters.Add(id)) return;

            SupremeTierEngine.EnsureTierHealthAndScale(__instance, false);
            TierVisualAura.Ensure(__instance);

            // Tames get saddlebags and visual equipment. Wild creatures get tier AI tuning, but
            // only if they carry a BaseAI component.
            if (__instance.IsTamed())
            {
                CompanionSaddlebags.Ensure(__instance);
                CompanionEquipment.RefreshVisualEquipment(__instance);
            }
            else
            {
                BaseAI ai = __instance.GetComponent<BaseAI>();
                if (ai) SupremeTierEngine.TuneTierCreatureAI(ai, __instance);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Start")]
        private static void CharacterStartPostfix(Character __instance)
        {
            // Character.Start and Humanoid.Start both route here, with duplicates filtered by
            // s_startedCharacters.
            InitializeCreatureOnStart(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "Start")]
        private static void HumanoidStartPostfix(Humanoid __instance)
        {
            InitializeCreatureOnStart(__instance);
        }

        // ------------------------------------------------------------------
        // CheckDeath prefix: evita que el companion muera de verdad.
        // ------------------------------------------------------------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static bool CheckDeathPrefix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer())
                return true;
            // The original CheckDeath runs unless protection is enabled, the character is a living
            // non-undead, non-boss tame, and its health has reached 0 or below.
            if (!TameMateConfig.ProtectTames.Value || !__instance.IsTamed() || UndeadSystem.IsUndead(__instance) || __instance.IsBoss() || __instance.GetHealth() > 0f)
                return true;

            ZDO zdo = CompanionState.Zdo(__instance);
            // With no ZDO, or during an existing recovery, death is still blocked but health is
            // left unchanged.
            if (zdo == null || CompanionState.Recovering(__instance))
                return false;

            // Health goes to 1, the recovery deadline is set in milliseconds, for example 30 s
            // gives now + 30000, and movement stops. The long literal keeps the product in 64
            // bits. Returning false skips the original CheckDeath.
            __instance.SetHealth(1f);
            zdo.Set(CompanionState.RecoverUntilKey, CompanionState.NowMs() + TameMateConfig.RecoverySeconds.Value * 1000L);
            __instance.GetBaseAI()?.StopMoving();
            return false;
        }
    }
}
