/*
 * Adds chest-based feeding, breeding tuning, food-stat hunger scaling, companion hover text and
 * interaction routing for tameable creatures. Containers register themselves on Awake into a
 * shared list. Both the MonsterAI and AnimalAI feeding patches scan that list, pruning destroyed
 * entries, for the nearest player-built chest that holds acceptable food. The MonsterAI path
 * spawns the taken item as a drop and returns it as the found consumable. The AnimalAI path
 * instead writes the last-feeding time straight into the creature's ZDO. The hover patch caches a
 * tamed and an untamed text suffix per target, and the Interact and UseItem prefixes clear that
 * cache after an evolution so the next hover shows fresh values.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    internal static class FeedingRegistry
    {
        /// <summary>
        /// Holds every container that has run Awake. Destroyed entries are removed lazily by the
        /// feeding scans, not when the container is destroyed.
        /// </summary>
        internal static readonly List<Container> Containers = new List<Container>();
    }


    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRegisterPatch
    {
        private static void Postfix(Container __instance)
        {
            // The Contains check keeps a container from being listed twice if Awake runs again on
            // the same instance.
            if (__instance && !FeedingRegistry.Containers.Contains(__instance))
            {
                FeedingRegistry.Containers.Add(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
    internal static class ChestFeedingPatch
    {
        private static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
        {
            // Acts only when the base search found nothing, so food on the ground still comes
            // before chest food.
            if (__result || !__instance) return;
            Character instanceCharacter = __instance.GetComponent<Character>();
            Tameable instanceTameable = __instance.GetComponent<Tameable>();
            if (!instanceCharacter || !instanceTameable) return;
            if (!instanceCharacter.IsOwner() || !instanceTameable.IsHungry() || !ChestFeedingEnabled(instanceCharacter)) return;
            // A wild creature is fed only if no player is within 35 m or the closest player may
            // tame it. This keeps chests from feeding a creature its nearby player cannot tame.
            if (!instanceCharacter.IsTamed())
            {
                Player aggro = Player.GetClosestPlayer(instanceCharacter.transform.position, 35.0f);
                string tameReason;
                if (aggro != null && !TamingRequirements.CanTame(aggro, instanceCharacter, out tameReason)) return;
            }
            float searchRange = TameMateConfig.ChestFeedingRange.Value;
            Container container = null;
            ItemDrop.ItemData selected = null;
            // Squared distances are compared, so no square root is needed. Example: range 10 gives
            // 100. A chest at 6 m scores 36, and after that only chests nearer than 6 m can
            // replace it.
            float closest = searchRange * searchRange;
            // Walks backwards so RemoveAt on a destroyed container does not shift an entry that
            // has not been visited yet.
            for (int collectionIndex = FeedingRegistry.Containers.Count - 1; collectionIndex >= 0; collectionIndex--)
            {
                Container current = FeedingRegistry.Containers[collectionIndex];
                if (!current) { FeedingRegistry.Containers.RemoveAt(collectionIndex); continue; }
                Piece piece = current.GetComponent<Piece>();
                // Only chests placed by a player count, so generated containers in the world are
                // never raided.
                if (!piece || !piece.IsPlacedByPlayer()) continue;
                float distance = Vector3.SqrMagnitude(current.transform.position - __instance.transform.position);
                if (distance > closest) continue;
                Inventory inv = current.GetInventory();
                // With OnlyFoodChests on, every item in the chest must be edible for this
                // creature. An empty chest also fails this check.
                if (inv == null || (TameMateConfig.OnlyFoodChests.Value && !ContainsOnlyAcceptedFood(__instance, inv))) continue;
                // Takes the first edible item in inventory order from this chest. A later, nearer
                // chest can still replace it.
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (!CanConsume(__instance, item)) continue;
                    container = current; selected = item; closest = distance;
                    break;
                }
            }
            if (!container || selected == null || selected.m_dropPrefab == null) return;
            // A chest that someone has open is left alone, and no food is spawned this call.
            if (container.IsInUse()) return;
            ZNetView zn = container.GetComponent<ZNetView>();
            if (zn && zn.IsValid() && !zn.IsOwner()) zn.ClaimOwnership();
            // Ownership is claimed and then checked again. The item is removed only if this client
            // owns the chest's ZDO by then, and a chest without a ZNetView skips both checks.
            if (zn && zn.IsValid() && !zn.IsOwner()) return;
            // If the item cannot be removed, nothing is spawned and the result stays empty.
            if (!container.GetInventory().RemoveOneItem(selected)) return;
            // The food is spawned 0.4 m above the creature, so the returned drop is already in
            // place beside it.
            GameObject food = UnityEngine.Object.Instantiate(selected.m_dropPrefab, __instance.transform.position + Vector3.up * 0.4f, Quaternion.identity);
            __result = food ? food.GetComponent<ItemDrop>() : null;
        }
        /// <summary>
        /// Picks the tame or the wild config switch, depending on whether the creature is tamed
        /// right now.
        /// </summary>
        internal static bool ChestFeedingEnabled(Character character) { return character.IsTamed()
                ? TameMateConfig.TameChestFeeding.Value
                : TameMateConfig.WildChestFeeding.Value; }

        private static bool ContainsOnlyAcceptedFood(MonsterAI ai, Inventory inventory)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null || items.Count == 0) return false;
            foreach (ItemDrop.ItemData item in items)
            {
                if (!CanConsume(ai, item)) return false;
            }
            return true;
        }

        /// <summary>
        /// Matches by shared item name against the creature's m_consumeItems. Items with no drop
        /// prefab are rejected because they could not be spawned.
        /// </summary>
        private static bool CanConsume(MonsterAI ai, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            foreach (ItemDrop accepted in ai.m_consumeItems)
            {
                if (accepted && accepted.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class AnimalAIChestFeedingPatch
    {
        /// <summary>
        /// Shared by every animal. Once one animal's feeding attempt sets it, all animals wait
        /// until it passes.
        /// </summary>
        private static float nextCheck;

        /// <summary>
        /// Feeds hungry animals straight from a chest without dropping an item. This path has its
        /// own name list and its own throttle, and it does not use m_consumeItems.
        /// </summary>
        private static void Postfix(AnimalAI __instance, float dt)
        {
            if (!__instance || Time.time < nextCheck) return;
            Character creature = __instance.GetComponent<Character>();
            Tameable tameable = __instance.GetComponent<Tameable>();
            if (!creature || !tameable || !creature.IsOwner() || !tameable.IsHungry() || !ChestFeedingPatch.ChestFeedingEnabled(creature)) return;

            float searchRange = TameMateConfig.ChestFeedingRange.Value;
            // Same squared-distance scheme as the MonsterAI scan: the limit shrinks to each
            // accepted chest's distance.
            float closest = searchRange * searchRange;
            Container selectedContainer = null;
            ItemDrop.ItemData selectedItem = null;

            for (int collectionIndex = FeedingRegistry.Containers.Count - 1; collectionIndex >= 0; collectionIndex--)
            {
                Container current = FeedingRegistry.Containers[collectionIndex];
                if (!current) { FeedingRegistry.Containers.RemoveAt(collectionIndex); continue; }
                Piece piece = current.GetComponent<Piece>();
                if (!piece || !piece.IsPlacedByPlayer()) continue;
                float distance = Vector3.SqrMagnitude(current.transform.position - __instance.transform.position);
                if (distance > closest) continue;

                Inventory inv = current.GetInventory();
                if (inv == null) continue;

                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || item.m_dropPrefab == null || item.m_shared == null) continue;
                    string name = item.m_shared.m_name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // A name that contains "seed" is rejected first, so a seed item whose name
                    // also holds a food word never matches.
                    if (name.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // Case-insensitive substring match, so any item name containing one of these
                    // words qualifies, except seeds.
                    if (name.IndexOf("rasp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("blue", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("carrot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("turnip", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("dandelion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("onion", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        selectedContainer = current;
                        selectedItem = item;
                        closest = distance;
                        break;
                    }
                }
            }

            if (!selectedContainer || selectedItem == null) return;
            // Set only once a stocked chest is found, so an animal with none in range does not use
            // up the shared 3 seconds.
            nextCheck = Time.time + 3.0f;
            if (selectedContainer.IsInUse()) return;
            ZNetView zn = selectedContainer.GetComponent<ZNetView>();
            if (zn && zn.IsValid() && !zn.IsOwner()) zn.ClaimOwnership();
            // Same ownership claim and re-check as the MonsterAI path before the chest's inventory
            // is changed.
            if (zn && zn.IsValid() && !zn.IsOwner()) return;

            if (selectedContainer.GetInventory().RemoveOneItem(selectedItem))
            {
                ZNetView creatureZN = creature.GetComponent<ZNetView>();
                if (creatureZN && creatureZN.IsValid() && ZNet.instance)
                {
                    // Feeding is recorded as the current network time in ticks in the tame
                    // last-feeding ZDO field. No food object is involved.
                    creatureZN.GetZDO()?.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                }
                if (tameable.m_sootheEffect != null)
                {
                    tameable.m_sootheEffect.Create(creature.GetCenterPoint(), Quaternion.identity, null, 1.0f, -1, ZDOID.None);
                }
                // Runs only after an item was actually removed, so the advice hook sees real
                // feedings only.
                TameMateRavenAdvice.OnChestFeedingObserved(creature);
            }
        }
    }

    [HarmonyPatch(typeof(Procreation), "Awake")]
    internal static class ProcreationTunePatch
    {
        /// <summary>
        /// Sets the required love points and scales the pregnancy duration with GrowthMinutes.
        /// </summary>
        private static void Prefix(Procreation __instance)
        {
            // A fixed 3 love points is set in the prefix, before Awake runs.
            __instance.m_requiredLovePoints = 3;
            // The duration is GrowthMinutes times 30, with a floor of 60. Example: 10 gives 300,
            // and 1 gives 30, which is raised to 60.
            __instance.m_pregnancyDuration = Mathf.Max(60f, TameMateConfig.GrowthMinutes.Value * 30f);
        }
    }

    [HarmonyPatch(typeof(Tameable), "IsHungry")]
    internal static class FoodDurationPatch
    {
        /// <summary>
        /// Extends Tameable.m_fedDuration by the creature's <see cref="CompanionStat.Food"/> stat
        /// (+4% per point) during the hunger check.
        /// </summary>
        private static void Prefix(Tameable __instance, out float __state)
        {
            // The original value goes into __state so the Postfix can restore it. The scaling then
            // lasts only for this one hunger check and never adds up across calls.
            __state = __instance.m_fedDuration;
            Character ch = __instance.GetComponent<Character>();
            if (ch && ch.IsTamed())
            {
                // Example: Food stat 5 gives ×1.2, so a fed duration of 600 becomes 720 during the
                // check. Untamed creatures keep their original value.
                __instance.m_fedDuration *= 1f + CompanionState.Stat(ch, CompanionStat.Food) * 0.04f;
            }
        }

        private static void Postfix(Tameable __instance, float __state)
        {
            __instance.m_fedDuration = __state;
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class TameHoverPatch
    {
        /// <summary>
        /// Suffix added after the base text for a tamed target. It is reused while the same target
        /// is hovered within 0.65 s and its health has moved by less than 2.
        /// </summary>
        private static string s_cachedHoverSuffix = "";
        private static int s_lastHoveredId;
        private static float s_nextHoverComputeTime;
        private static float s_cachedHealth = -1f;
        private static int s_cachedOrder = -1, s_cachedStance = -1;
        private static bool s_cachedCommittedCombat;
        private static string s_cachedUntamedHoverSuffix = "";
        /// <summary>
        /// Cache for untamed targets, keyed by instance ID and reused for 0.85 s.
        /// </summary>
        private static int s_lastUntamedHoveredId;
        private static float s_nextUntamedHoverComputeTime;
        /// <summary>
        /// Shared cooldown, so hovering any creature that has bestiary info raises Apex Instinct at
        /// most once every 10 s.
        /// </summary>
        private static float s_nextApexInstinctRewardTime;

        /// <summary>
        /// Clears both cached suffixes, IDs and deadlines so the next hover rebuilds its text. The
        /// Apex Instinct cooldown is not reset.
        /// </summary>
        internal static void InvalidateCache()
        {
            s_lastHoveredId = 0;
            s_nextHoverComputeTime = 0f;
            s_cachedHoverSuffix = "";
            s_cachedHealth = -1f;
            s_cachedCommittedCombat = false;
            s_lastUntamedHoveredId = 0;
            s_nextUntamedHoverComputeTime = 0f;
            s_cachedUntamedHoverSuffix = "";
        }

        private static void Postfix(Tameable __instance, ref string __result)
        {
            // While the command wheel is open, the hover text is empty.
            if (CommandWheel.IsOpen)
            {
                __result = "";
                return;
            }
            Character ch = __instance ? __instance.GetComponent<Character>() : null;
            if (!ch) return;
            
            float now = Time.time;
            int targetId = ch.GetInstanceID();
            
            if (!ch.IsTamed() && !ExternalMountBridge.Supports(ch))
            {
                if (!TamingRequirements.IsPeacefulTameOnly(ch))
                {
                    // Runs on every call, before the cache check, because the base text is rebuilt
                    // by the game each time. If the text has a "(" and contains "min" or "%"
                    // anywhere, everything from the first "(" on is cut off and trimmed.
                    __result = __result.Replace("Hambriento", "")
                                      .Replace("Hungry", "");
                    int parenIdx = __result.IndexOf("(");
                    if (parenIdx >= 0)
                    {
                        if (__result.IndexOf("min", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            __result.IndexOf("%", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            __result = __result.Substring(0, parenIdx).Trim();
                        }
                    }
                }

                if (targetId == s_lastUntamedHoveredId && now < s_nextUntamedHoverComputeTime)
                {
                    __result += s_cachedUntamedHoverSuffix;
                    return;
                }

                System.Text.StringBuilder ub = new System.Text.StringBuilder(128);
                ub.Append("\n").Append(SupremeTierEngine.GetTierBadge(ch));
                string untamedTierAttrs = SupremeTierEngine.GetTierAttributesSummary(ch);
                if (!string.IsNullOrEmpty(untamedTierAttrs))
                {
                    ub.Append("\n").Append(untamedTierAttrs);
                }
                
                string tameReason;
                // The local player is passed as is. If taming is allowed, the hint depends on the
                // creature: peaceful-only creatures, or those with at most 60 max health, get the
                // food hint; the rest get a trophy hint.
                if (TamingRequirements.CanTame(Player.m_localPlayer, ch, out tameReason))
                {
                    if (TamingRequirements.IsPeacefulTameOnly(ch) || ch.GetMaxHealth() <= 60.0f)
                    {
                        ub.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n<color=#88DDFF>🌾 [DOMA PACÍFICA CON COMIDA]</color>\n<color=#CCCCCC>(Aliméntalo en corral/suelo o noquéalo a puño limpio)</color>"));
                    }
                    else
                    {
                        string matchedTrophy;
                        if (UniversalTamingEngine.PlayerHasTrophyForCreature(Player.m_localPlayer, ch, out matchedTrophy))
                        {
                            ub.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n<color=#55FF88>⚔️ [DOMA POR COMBATE AUTORIZADA]</color>\n<color=#CCCCCC>(Portas su Trofeo · Debilítalo al umbral de vida del preset para someterlo)</color>"));
                        }
                        else
                        {
                            ub.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n<color=#FFCC00>⚔️ [REQUIERE PORTAR SU TROFEO]</color>\n<color=#CCCCCC>(Lleva su Trofeo en inventario y debilítalo al umbral del preset para someterlo)</color>"));
                        }
                    }
                }
                else
                {
                    // If taming is blocked, the reason from CanTame is appended inside the colour
                    // tag.
                    ub.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n<color=#FF5555>🔒 [DOMA BLOQUEADA]</color> <color=#FFDD88>") + tameReason + "</color>");
                }

                string bestiaryInfo = SupremeTierEngine.GetBestiaryTamingInfo(__instance, ch);
                if (!string.IsNullOrEmpty(bestiaryInfo))
                {
                    ub.Append(bestiaryInfo);
                    if (Player.m_localPlayer != null && now >= s_nextApexInstinctRewardTime)
                    {
                        s_nextApexInstinctRewardTime = now + 10.0f;
                        SkillsEngine.RaiseApexInstinct(Player.m_localPlayer, 0.5f);
                    }
                }
                
                s_cachedUntamedHoverSuffix = ub.ToString();
                s_lastUntamedHoveredId = targetId;
                s_nextUntamedHoverComputeTime = now + 0.85f;
                
                __result += s_cachedUntamedHoverSuffix;
                return;
            }

            float h = ch.GetHealth();
            // A cache hit needs the same target, an open time window and a health change under 2.
            // Example: cached 100, now 98.5 is a hit; 97.9 rebuilds the text.
            if (targetId == s_lastHoveredId && now < s_nextHoverComputeTime && Mathf.Abs(h - s_cachedHealth) < 2.0f)
            {
                // Cache hit — patch text in place if COMBAT transition happened
                if (s_cachedCommittedCombat)
                {
                    if (__result.IndexOf("asustad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        __result.IndexOf("frighten", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        __result = __result.Replace("asustado", global::TameMate.SoldaVia.ModLanguage.Text("en combate"))
                                          .Replace("asustada", global::TameMate.SoldaVia.ModLanguage.Text("en combate"))
                                          .Replace("Asustado", global::TameMate.SoldaVia.ModLanguage.Text("En combate"))
                                          .Replace("Asustada", global::TameMate.SoldaVia.ModLanguage.Text("En combate"))
                                          .Replace("frightened", "engaged")
                                          .Replace("Frightened", "Engaged");
                    }
                }
                __result += s_cachedHoverSuffix;
                return;
            }

            BaseAI baiHover = ch.GetBaseAI();
            CompanionOrder order = CompanionState.Order(ch);
            CompanionStance stance = CompanionState.Stance(ch);
            // A companion counts as in combat under an Attack order or an Aggressive stance. A
            // Defensive companion counts only when its current AI target is a hostile candidate.
            bool committedCombat = order == CompanionOrder.Attack
                || stance == CompanionStance.Aggressive
                || (stance == CompanionStance.Defensive && baiHover && CompanionRuntime.IsHostileCandidate(ch, baiHover.GetTargetCreature()));
            s_cachedCommittedCombat = committedCombat;
            if (committedCombat)
            {
                if (__result.IndexOf("asustad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    __result.IndexOf("frighten", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    __result = __result.Replace("asustado", global::TameMate.SoldaVia.ModLanguage.Text("en combate"))
                                      .Replace("asustada", global::TameMate.SoldaVia.ModLanguage.Text("en combate"))
                                      .Replace("Asustado", global::TameMate.SoldaVia.ModLanguage.Text("En combate"))
                                      .Replace("Asustada", global::TameMate.SoldaVia.ModLanguage.Text("En combate"))
                                      .Replace("frightened", "engaged")
                                      .Replace("Frightened", "Engaged");
                }
            }
            int level = CompanionState.Level(ch);
            int xp = CompanionState.Xp(ch);
            int pts = CompanionState.Points(ch);
            int hp = CompanionState.Stat(ch, CompanionStat.Health);
            int st = CompanionState.Stat(ch, CompanionStat.Stamina);
            int dm = CompanionState.Stat(ch, CompanionStat.Damage);
            int df = CompanionState.Stat(ch, CompanionStat.Defense);
            int sp = CompanionState.Stat(ch, CompanionStat.Speed);
            int fo = CompanionState.Stat(ch, CompanionStat.Food);
            
            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            // XP is shown against the threshold of the current level from XpForLevel.
            sb.Append("\n").Append(SupremeTierEngine.GetTierBadge(ch)).Append(global::TameMate.SoldaVia.ModLanguage.Text(" · <color=#E8C673>TameMate</color> · Nv. ")).Append(level).Append(" · XP ").Append(xp).Append('/').Append(CompanionState.XpForLevel(level));
            string tierAttrs = SupremeTierEngine.GetTierAttributesSummary(ch);
            if (!string.IsNullOrEmpty(tierAttrs))
            {
                sb.Append("\n").Append(tierAttrs);
            }
            sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\nSalud ")).Append(Mathf.CeilToInt(h)).Append('/').Append(Mathf.CeilToInt(ch.GetMaxHealth())).Append(global::TameMate.SoldaVia.ModLanguage.Text(" · Grupo ")).Append(CompanionState.Group(ch));
            sb.Append(" · ").Append(StanceName(stance)).Append(" · ").Append(OrderName(order));
            if (pts > 0)
            {
                // An "s" is appended to both words whenever the point count is not exactly 1.
                sb.Append("\n<color=#76C7FF>").Append(pts).Append(global::TameMate.SoldaVia.ModLanguage.Text(" punto")).Append(pts == 1 ? "" : "s").Append(global::TameMate.SoldaVia.ModLanguage.Text(" disponible")).Append(pts == 1 ? "" : "s").Append(global::TameMate.SoldaVia.ModLanguage.Text(" en Atributos</color>"));
            }
            // The shown percentages are per point: health and stamina 5, damage 3, defense 2,
            // speed 1 and food 4. Example: 3 health points show "+15% (3p)". Food's 4% matches the
            // scaling in FoodDurationPatch.
            sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\nAtributos: Salud +")).Append(hp * 5).Append("% (").Append(hp).Append(global::TameMate.SoldaVia.ModLanguage.Text("p) · Aguante +")).Append(st * 5).Append("% (").Append(st).Append(global::TameMate.SoldaVia.ModLanguage.Text("p) · Daño +")).Append(dm * 3).Append("% (").Append(dm).Append("p)");
            sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\nDefensa +")).Append(df * 2).Append("% (").Append(df).Append(global::TameMate.SoldaVia.ModLanguage.Text("p) · Velocidad +")).Append(sp).Append("% (").Append(sp).Append(global::TameMate.SoldaVia.ModLanguage.Text("p) · Alimento +")).Append(fo * 4).Append("% (").Append(fo).Append("p)");
            if (CompanionState.Recovering(ch))
            {
                sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\nRecuperándose: ")).Append(Mathf.CeilToInt(CompanionState.RecoveryRemaining(ch))).Append(" s");
            }
            
            if (CompanionState.HasNecroFury(ch))
            {
                sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n<color=#FF7700>🔥 Furia Necrótica activa (+25% Daño y Toque Venenoso)</color>"));
            }
            if (CompanionState.HasSpectralVeil(ch))
            {
                sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n<color=#00FFAA>👻 Velo Espectral activo (+35% Evasión de Daño)</color>"));
            }
            
            string cataclysm = CataclysmIntegration.Describe(ch);
            if (!string.IsNullOrEmpty(cataclysm)) sb.Append('\n').Append(cataclysm);

            string season = SeasonBridge.Describe(ch);
            if (!string.IsNullOrEmpty(season)) sb.Append('\n').Append(season);

            if (EpicMMOBridge.IsInstalled)
            {
                int pLvl = EpicMMOBridge.PlayerLevel;
                float cDmg = EpicMMOBridge.CompanionPhysicalDamageBonus * 100f;
                sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n<color=#C8A2C8>Vínculo MMO:</color> Jugador Nv. ")).Append(pLvl).Append(global::TameMate.SoldaVia.ModLanguage.Text(" (Daño +")).Append(Mathf.RoundToInt(cDmg)).Append("%)");
            }

            string evoPrompt = EvolutionItems.GetEvolutionHoverPrompt(Player.m_localPlayer, ch);
            if (!string.IsNullOrEmpty(evoPrompt))
                sb.Append(evoPrompt);

            sb.Append(global::TameMate.SoldaVia.ModLanguage.Text("\n[<color=#FFE082>Mayús + E</color>] Alforjas"));
            string gear = CompanionEquipment.GetEquipmentHoverSummary(ch);
            if (!string.IsNullOrEmpty(gear)) sb.Append(gear);
            SoldaVia.CreatureStamina.AppendHover(sb, ch);
            s_cachedHoverSuffix = sb.ToString();
            s_lastHoveredId = targetId;
            s_cachedHealth = h;
            s_cachedOrder = (int)order;
            s_cachedStance = (int)stance;
            // The health value stored with the suffix lets a drop or gain of 2 or more end the
            // cache early, before the time window closes.
            s_nextHoverComputeTime = now + 0.65f;

            __result += s_cachedHoverSuffix;
        }

        /// <summary>
        /// Any order without a case here is shown by its enum name.
        /// </summary>
        private static string OrderName(CompanionOrder order) { switch (order)
            {
                case CompanionOrder.Follow: return global::TameMate.SoldaVia.ModLanguage.Text("Sígueme"); case CompanionOrder.Stay: return global::TameMate.SoldaVia.ModLanguage.Text("Quédate"); case CompanionOrder.MoveTo: return global::TameMate.SoldaVia.ModLanguage.Text("Ve allí"); case CompanionOrder.Guard: return global::TameMate.SoldaVia.ModLanguage.Text("Protege"); case CompanionOrder.Patrol: return global::TameMate.SoldaVia.ModLanguage.Text("Patrulla"); case CompanionOrder.Home: return global::TameMate.SoldaVia.ModLanguage.Text("A casa"); case CompanionOrder.Attack: return global::TameMate.SoldaVia.ModLanguage.Text("Ataca");
                default: return order.ToString();
            } }
        private static string StanceName(CompanionStance stance) { switch (stance)
            {
                case CompanionStance.Passive: return global::TameMate.SoldaVia.ModLanguage.Text("Pasivo"); case CompanionStance.Flee: return global::TameMate.SoldaVia.ModLanguage.Text("Huir"); case CompanionStance.Defensive: return global::TameMate.SoldaVia.ModLanguage.Text("Defensivo"); case CompanionStance.Neutral: return "Neutral"; case CompanionStance.Aggressive: return global::TameMate.SoldaVia.ModLanguage.Text("Agresivo");
                default: return stance.ToString();
            } }
    }






    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class TameInteractPatch
    {
        /// <summary>
        /// Held interactions always go to the original method. Every path that returns false sets
        /// __result and skips the base Interact.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (hold)
            {
                return true;
            }
            Player player = user as Player;
            if (player != null && player == Player.m_localPlayer)
            {
                Character creature = __instance ? __instance.GetComponent<Character>() : null;
                if (creature && creature.IsTamed())
                {
                    // Shift or crouching opens the saddlebags. Only if Open fails does the code go
                    // on to the unequip and evolution checks.
                    if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || player.IsCrouching()) &&
                        CompanionSaddlebags.Open(player, creature))
                    {
                        __result = true;
                        return false;
                    }
                    // Alt takes off all gear, and only on humanoid companions.
                    if ((alt || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
                        CompanionEquipment.IsHumanoid(creature) &&
                        CompanionEquipment.TryUnequipAll(player, creature))
                    {
                        __result = true;
                        return false;
                    }
                    if (EvolutionItems.TryEvolveWithInventory(player, creature))
                    {
                        // Both hover caches are cleared so the evolved level and stats show on the
                        // next hover.
                        TameHoverPatch.InvalidateCache();
                        EvolutionItems.InvalidateHoverPromptCache();
                        __result = true;
                        return false;
                    }
                }
                else
                {
                    string tameReason;
                    // An untamed creature that this player may not tame shows the reason and
                    // blocks the interaction. A missing Character falls through to the original
                    // method.
                    if (creature && !creature.IsTamed() && !TamingRequirements.CanTame(player, creature, out tameReason))
                    {
                        player.Message(MessageHud.MessageType.Center, tameReason);
                        __result = false;
                        return false;
                    }
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    internal static class TameUseItemPatch
    {
        /// <summary>
        /// An item used on a tamed companion is first offered for evolution, then for equipping. If
        /// neither takes it, the original UseItem runs.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            if (player != null && player == Player.m_localPlayer)
            {
                Character creature = __instance ? __instance.GetComponent<Character>() : null;
                if (creature && creature.IsTamed())
                {
                    if (EvolutionItems.TryEvolveWithItem(player, creature, item))
                    {
                        TameHoverPatch.InvalidateCache();
                        EvolutionItems.InvalidateHoverPromptCache();
                        __result = true;
                        return false;
                    }
                    if (CompanionEquipment.TryEquip(player, creature, item, false))
                    {
                        __result = true;
                        return false;
                    }
                }
                else
                {
                    string tameReason;
                    // The same taming gate as Interact, so using an item on a creature this player
                    // may not tame is blocked with the reason shown.
                    if (creature && !creature.IsTamed() && !TamingRequirements.CanTame(player, creature, out tameReason))
                    {
                        player.Message(MessageHud.MessageType.Center, tameReason);
                        __result = false;
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
