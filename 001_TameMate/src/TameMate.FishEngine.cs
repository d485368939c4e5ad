/*
 * Sorts fish into rarity tiers by the biome they sit in, and applies the tier to each fish: a
 * larger body, a tinted point light, a hitbox that can take weapon damage, and richer loot when
 * the fish is picked up or killed. GetFishTier computes a tier once and caches it. SetupFish uses
 * that cached tier, and the destructible it attaches hands the same tier to the kill path. Harvest
 * and kill both end in CleanupFish, which clears the cache entry and destroys the fish. GoreEngine
 * spawns blood effects on hits and defeats, and the Homestead patches feed mastery and perks from
 * harvesting, crafting stations, repairs, stamina use and resting.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TameMate
{
    /// <summary>
    /// El Pescado delimitado: Clasifica la biología de los Peces en estratos de rareza según su bioma.
    /// </summary>
    internal static class FishTierEngine
    {
        /// <summary>
        /// Keyed by fish instance. An entry lives until CleanupFish removes it, so a fish keeps the
        /// tier from its first lookup even if it later swims into another biome.
        /// </summary>
        private static readonly Dictionary<Fish, CreatureTier> FishTierCache = new Dictionary<Fish, CreatureTier>();

        internal static CreatureTier GetFishTier(Fish fish)
        {
            if (!fish) return CreatureTier.Feral;
            // Cache hit returns at once, so Heightmap.FindBiome runs only once per fish.
            if (FishTierCache.TryGetValue(fish, out CreatureTier cachedTier))
                return cachedTier;
            CreatureTier calculatedTier = CalculateFishTier(fish);
            FishTierCache[fish] = calculatedTier;
            return calculatedTier;
        }

        private static CreatureTier CalculateFishTier(Fish fish)
        {
            if (!fish) return CreatureTier.Feral;
            Vector3 pos = fish.transform.position;
            Heightmap.Biome biome = Heightmap.FindBiome(pos);
            // Only the Ocean case reads this flag; every other biome maps to a fixed tier.
            bool isAscended = SupremeTierEngine.IsBiomeAscended(biome);

            switch (biome)
            {
                case Heightmap.Biome.Meadows: return CreatureTier.Feral;
                case Heightmap.Biome.BlackForest: return CreatureTier.Alpha;
                case Heightmap.Biome.Swamp: return CreatureTier.Apex;
                case Heightmap.Biome.Mountain: return CreatureTier.Frostborn;
                case Heightmap.Biome.Plains: return CreatureTier.Primal;
                case Heightmap.Biome.Mistlands: return CreatureTier.Astral;
                case Heightmap.Biome.AshLands: return CreatureTier.Infernal;
                case Heightmap.Biome.DeepNorth: return CreatureTier.Ancestral;
                case Heightmap.Biome.Ocean:
                    // Ocean fish rank Ancestral once the ocean biome is ascended, and Frostborn
                    // before that.
                    return isAscended ? CreatureTier.Ancestral : CreatureTier.Frostborn;
                default: return CreatureTier.Feral;
            }
        }

        internal static void SetupFish(Fish fish)
        {
            if (!fish) return;
            CreatureTier tier = GetFishTier(fish);
            // Scaling only happens when the multiplier exceeds 1.01 and the fish's x scale is
            // within 0.2 of 1. With a 1.5 multiplier, the first call takes the scale from 1.0 to
            // 1.5; a repeat call then sees |1.5 - 1| = 0.5 and leaves the fish alone.
            float scaleMultiplier = SupremeTierEngine.GetTierScaleMultiplier(tier);

            // Escalar cuerpo biológico si tiene escala unitaria convencional
            if (scaleMultiplier > 1.01f && Mathf.Abs(fish.transform.localScale.x - 1f) < 0.2f)
            {
                fish.transform.localScale *= scaleMultiplier;
            }

            // Luz perimetral mística
            if (tier > CreatureTier.Feral)
            {
                // Searching for the child by name keeps repeated setup calls from stacking several
                // lights on one fish.
                Transform existingGlow = Utils.FindChild(fish.transform, "TM_FishGlow");
                if (!existingGlow)
                {
                    GameObject fishGlow = new GameObject("TM_FishGlow");
                    fishGlow.transform.SetParent(fish.transform, false);
                    fishGlow.transform.localPosition = Vector3.up * 0.1f;
                    Light lObj = fishGlow.AddComponent<Light>();
                    lObj.type = LightType.Point;
                    lObj.shadows = LightShadows.None;
                    lObj.color = TierVisualAura.GetTierColor(tier);
                    // The range grows with the tier's integer value and is clamped to 3–9. A value
                    // of 4 gives 2.5 × 4 × 0.45 = 4.5; a value of 2 gives 2.25, which is raised to
                    // 3.
                    lObj.range = Mathf.Clamp(2.5f * (int)tier * 0.45f, 3.0f, 9.0f);
                    lObj.intensity = 1.4f + ((int)tier * 0.15f);
                }
            }

            // Hitbox agresiva cacheable
            if (!fish.GetComponent<FishTierDestructible>())
            {
                // Added once per fish. It carries the tier read at setup time, and the kill path
                // later uses that stored tier rather than asking again.
                FishTierDestructible destructible = fish.gameObject.AddComponent<FishTierDestructible>();
                destructible.fish = fish;
                destructible.tier = tier;
            }

            // Asegurar colisión plena interceptora
            Collider col = fish.GetComponent<Collider>();
            // This solid sphere is added only when the fish's existing collider is a trigger. Its
            // radius is at least 0.5, or 1.5 × m_height when that is larger.
            if (col && col.isTrigger)
            {
                SphereCollider hitbox = fish.gameObject.AddComponent<SphereCollider>();
                hitbox.radius = Mathf.Max(0.5f, fish.m_height * 1.5f);
                hitbox.isTrigger = false;
            }
        }

        internal static void OnFishHarvested(Fish fish, Humanoid user, CreatureTier tier)
        {
            if (!fish || user == null) return;
            // Tiers at or above Apex give two extra copies of the pickup item, tiers at or above
            // Alpha give one, and lower tiers give none.
            int bonus = tier >= CreatureTier.Apex ? 2 : (tier >= CreatureTier.Alpha ? 1 : 0);
            if (bonus > 0 && fish.m_pickupItem != null)
            {
                Inventory inv = user.GetInventory();
                inv?.AddItem(fish.m_pickupItem, bonus);
            }

            // These checks form an else-if chain, so at most one rare item is granted. If the Apex
            // test fails, whether by tier or by the 40% roll, the Alpha test with its own 35% roll
            // is tried next.
            if (tier >= CreatureTier.Apex && Random.value < 0.4f)
            {
                GameObject essence = ObjectDB.instance?.GetItemPrefab("TM_ApexEssence");
                if (essence)
                {
                    Inventory inv = user.GetInventory();
                    inv?.AddItem(essence, 1);
                }
            }
            else if (tier >= CreatureTier.Alpha && Random.value < 0.35f)
            {
                GameObject blood = ObjectDB.instance?.GetItemPrefab("TM_AlphaBlood");
                if (blood)
                {
                    Inventory inv = user.GetInventory();
                    inv?.AddItem(blood, 1);
                }
            }
            // Harvesting consumes the fish, so it is always removed after the rewards are added.
            CleanupFish(fish);
        }

        internal static void OnFishKilledByWeapon(Fish fish, Character attacker, CreatureTier tier)
        {
            if (!fish) return;
            Vector3 spawnPos = fish.transform.position;
            // The drop point is lifted to the liquid surface, so loot from an underwater kill
            // appears at the waterline and not on the bottom.
            spawnPos.y = Mathf.Max(spawnPos.y, Floating.GetLiquidLevel(spawnPos, 1.0f, LiquidType.All));

            if (fish.m_pickupItem != null)
            {
                // Integer division halves the tier's value. A value of 5 gives 1 + 2 = 3 drops,
                // and the count is clamped to 1–5.
                int dropCount = Mathf.Clamp(1 + ((int)tier / 2), 1, 5);
                for (int i = 0; i < dropCount; i++)
                {
                    Vector3 scatter = spawnPos + Random.insideUnitSphere * 0.4f;
                    // Scatter may spread sideways and upward but never sinks below the lifted drop
                    // point.
                    scatter.y = Mathf.Max(scatter.y, spawnPos.y);
                    ItemDrop.DropItem(fish.m_pickupItem.GetComponent<ItemDrop>()?.m_itemData, 1, scatter, Quaternion.identity);
                }
            }

            // As with harvesting, only one of essence or blood can drop. The rolls here are
            // slightly higher: 50% and 40%.
            if (tier >= CreatureTier.Apex && Random.value < 0.5f)
            {
                GameObject essence = ObjectDB.instance?.GetItemPrefab("TM_ApexEssence");
                if (essence) ItemDrop.DropItem(essence.GetComponent<ItemDrop>()?.m_itemData, 1, spawnPos, Quaternion.identity);
            }
            else if (tier >= CreatureTier.Alpha && Random.value < 0.4f)
            {
                GameObject blood = ObjectDB.instance?.GetItemPrefab("TM_AlphaBlood");
                if (blood) ItemDrop.DropItem(blood.GetComponent<ItemDrop>()?.m_itemData, 1, spawnPos, Quaternion.identity);
            }
            CleanupFish(fish);
        }

        internal static void CleanupFish(Fish fish)
        {
            if (!fish) return;
            // The cache entry is removed first, so it is dropped even if the destruction below
            // throws.
            FishTierCache.Remove(fish);
            try
            {
                Transform glow = Utils.FindChild(fish.transform, "TM_FishGlow");
                if (glow)
                {
                    // Deactivating hides the light at once, because Destroy only takes effect at
                    // the end of the frame.
                    glow.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(glow.gameObject);
                }
                ZNetView nv = fish.GetComponent<ZNetView>();
                // A networked fish is claimed by this client if needed and destroyed through
                // ZNetScene; a fish without a valid view is destroyed only as a local object.
                if (nv && nv.IsValid())
                {
                    // Destroying through ZNetScene needs ownership, so the fish is claimed first
                    // when another peer owns it.
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    ZNetScene.instance?.Destroy(fish.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(fish.gameObject);
                }
            }
            catch { }
        }
    }

    internal sealed class FishTierDestructible : MonoBehaviour, IDestructible
    {
        internal Fish fish;
        internal CreatureTier tier = CreatureTier.Feral;
        /// <summary>
        /// Every tier starts with 15 health; the tier changes only the loot and the gore.
        /// </summary>
        private float currentHealth = 15f;

        public DestructibleType GetDestructibleType() => DestructibleType.Character;
        public void Damage(HitData hit)
        {
            // The check currentHealth <= 0 makes hits after death do nothing, so the kill path and
            // its drops fire only once.
            if (hit == null || fish == null || currentHealth <= 0f) return;
            float damage = hit.GetTotalDamage();
            if (damage <= 0.01f) return;

            // Damage adds up across hits. With 15 health, hits of 10 and 8 leave -3 after the
            // second hit, and that hit kills.
            currentHealth -= damage;

            // Salpicaduras de sangre directas frame a frame
            GoreEngine.SpawnFishGore(transform.position, tier);

            if (currentHealth <= 0f)
            {
                Character attacker = hit.GetAttacker();
                FishTierEngine.OnFishKilledByWeapon(fish, attacker, tier);
            }
        }
    }

    /// <summary>
    /// MOTOR GORE (SANGRE SALPICÁNDOTE NATIVA): Instancia prefabs de salpicaduras inmediatas al verificar daños o muertes.
    /// </summary>
    internal static class GoreEngine
    {
        /// <summary>
        /// These prefabs are looked up lazily on first use and then reused for every later spawn.
        /// </summary>
        private static GameObject s_bloodLarge, s_critFx, s_meatFx, s_corpseBoom;
        /// <summary>
        /// This timestamp is shared by every caller, whether fish or character. A second spawn less
        /// than 0.15 s after the last one produces no effect at all.
        /// </summary>
        private static float s_lastGoreTime = 0f;

        internal static void SpawnDefeatGore(Character c)
        {
            // Players never produce defeat gore.
            if (!c || c.IsPlayer()) return;
            try
            {
                Vector3 spawnPos = c.GetCenterPoint();
                CreatureTier tier = SupremeTierEngine.GetTier(c);
                float radius = Mathf.Max(0.6f, c.GetRadius());
                SpawnNativeBlood(spawnPos, tier, radius);
            }
            catch { }
        }

        internal static void SpawnFishGore(Vector3 pos, CreatureTier tier)
        {
            try { SpawnNativeBlood(pos, tier, 0.5f); } catch { }
        }

        private static void SpawnNativeBlood(Vector3 pos, CreatureTier tier, float radius)
        {
            // Without a ZNetScene there is nowhere to resolve prefabs, so nothing spawns.
            if (ZNetScene.instance == null) return;

            // Spawning frame a frame estable con cooldown de 150ms
            if (Time.time - s_lastGoreTime < 0.15f) return;
            s_lastGoreTime = Time.time;

            // Resolver prefabs nativos
            if (s_bloodLarge == null) s_bloodLarge = ZNetScene.instance.GetPrefab("vfx_blood_large") ?? ZNetScene.instance.GetPrefab("vfx_blood_hit");
            if (s_critFx == null) s_critFx = ZNetScene.instance.GetPrefab("fx_crit");
            if (s_meatFx == null) s_meatFx = ZNetScene.instance.GetPrefab("vfx_meat_hit") ?? ZNetScene.instance.GetPrefab("vfx_troll_hit");

            if (s_bloodLarge != null)
            {
                GameObject fx1 = UnityEngine.Object.Instantiate(s_bloodLarge, pos, UnityEngine.Random.rotation);
                // Scale grows with the tier's value and is clamped to 1.1–2.5. A value of 3 gives
                // 1.85; a value of 6 gives 2.6, which is capped at 2.5.
                float scale = Mathf.Clamp(1.1f + ((int)tier * 0.25f), 1.1f, 2.5f);
                fx1.transform.localScale = Vector3.one * scale;
                // Each effect destroys itself after 2.5 s, so repeated hits leave no lingering
                // objects.
                UnityEngine.Object.Destroy(fx1, 2.5f);
            }

            if (tier >= CreatureTier.Apex && s_meatFx != null)
            {
                GameObject fx2 = UnityEngine.Object.Instantiate(s_meatFx, pos + Vector3.up * 0.25f, UnityEngine.Random.rotation);
                fx2.transform.localScale = Vector3.one * 1.3f;
                UnityEngine.Object.Destroy(fx2, 2.5f);
            }

            if (tier >= CreatureTier.Supreme)
            {
                // This prefab is resolved only the first time a Supreme-tier hit occurs.
                if (s_corpseBoom == null) s_corpseBoom = ZNetScene.instance.GetPrefab("vfx_corpse_destruction_large") ?? ZNetScene.instance.GetPrefab("vfx_BlobHit");
                if (s_corpseBoom != null)
                {
                    GameObject fx3 = UnityEngine.Object.Instantiate(s_corpseBoom, pos, Quaternion.identity);
                    fx3.transform.localScale = Vector3.one * 1.6f;
                    UnityEngine.Object.Destroy(fx3, 2.5f);
                }
            }
        }
    }

    /// <summary>
    /// Modificadores del Hogar (Homestead)
    /// </summary>
    internal static class HomesteadPatches
    {
        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class Pickable_Interact_Patch
        {
            private static void Postfix(Pickable __instance, Humanoid character, bool repeat, bool alt, bool __result)
            {
                // The postfix runs after the original Interact and acts only when it reports
                // success and the interacting character is a Player.
                if (!__result || character == null || __instance == null) return;
                if (!(character is Player player)) return;
                bool isHarvestable = __instance.m_harvestable;
                bool atHome = SkillsEngine.IsAtHomestead(player);
                // Harvestable pickables grant mastery anywhere; other pickables grant it only at
                // the homestead.
                if (isHarvestable || atHome)
                {
                    SkillsEngine.RaiseHomesteadMastery(player, 1.5f);
                    float bonusChance = SkillsEngine.GetHomesteadHarvestBonusChance(player);
                    if (Random.value < bonusChance)
                    {
                        if (__instance.m_itemPrefab != null)
                        {
                            // The bonus copy is instantiated locally at 0.4 above the pickable,
                            // and its stack is forced to 1 so that exactly one item is added.
                            GameObject dropped = UnityEngine.Object.Instantiate(__instance.m_itemPrefab, __instance.transform.position + Vector3.up * 0.4f, Quaternion.identity);
                            ItemDrop droppedItem = dropped.GetComponent<ItemDrop>();
                            if (droppedItem != null && droppedItem.m_itemData != null) droppedItem.m_itemData.m_stack = 1;
                            RoutineNotificationPolicy.MessageExceptRoutineTopLeft(player, MessageHud.MessageType.TopLeft, "<color=#55FF88>🌾 ¡Cosecha Abundante (+1)!</color>", 0, null, false);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Beehive), "Interact")]
        private static class Beehive_Interact_Patch
        {
            private static void Postfix(Beehive __instance, Humanoid character, bool __result)
            {
                if (!__result || character == null) return;
                // A successful beehive interaction by a player grants 2.0 mastery; the later
                // stations grant more per use.
                if (character is Player p) SkillsEngine.RaiseHomesteadMastery(p, 2.0f);
            }
        }

        [HarmonyPatch(typeof(Fermenter), "Interact")]
        private static class Fermenter_Interact_Patch
        {
            private static void Postfix(Fermenter __instance, Humanoid user, bool hold, bool alt, bool __result)
            {
                if (!__result || user == null) return;
                if (user is Player p) SkillsEngine.RaiseHomesteadMastery(p, 3.5f);
            }
        }

        [HarmonyPatch(typeof(Player), "Repair")]
        private static class Player_Repair_Patch
        {
            /// <summary>
            /// This cooldown is static, so it is shared by every player on this client.
            /// </summary>
            private static float s_lastRepairXp = 0f;
            private static void Postfix(Player __instance, ItemDrop.ItemData toolItem, Piece repairPiece)
            {
                if (!__instance || Time.time < s_lastRepairXp + 2.0f) return;
                bool atHome = SkillsEngine.IsAtHomestead(__instance);
                if (atHome)
                {
                    // The timestamp is set only at the homestead, so repairs elsewhere never start
                    // the 2 s cooldown.
                    s_lastRepairXp = Time.time;
                    SkillsEngine.RaiseHomesteadMastery(__instance, 1.0f);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UseStamina")]
        private static class Player_UseStamina_Patch
        {
            /// <summary>
            /// A prefix with ref changes the stamina cost before the original method deducts it.
            /// </summary>
            private static void Prefix(Player __instance, ref float v)
            {
                if (!__instance || v <= 0f) return;
                ItemDrop.ItemData current = __instance.GetCurrentWeapon();
                bool isTool = current != null && current.m_shared != null && current.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
                if (isTool && SkillsEngine.IsAtHomestead(__instance))
                {
                    float pct = SkillsEngine.GetHomesteadStaminaDiscount(__instance);
                    // Clamp01 keeps the cost between zero and the original amount. A discount of
                    // 0.25 turns a cost of 20 into 15, a discount above 1 makes the cost 0, and a
                    // negative discount leaves the cost unchanged.
                    v *= Mathf.Clamp01(1.0f - pct);
                }
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
        private static class SE_Rested_UpdateTTL_Patch
        {
            private static void Prefix(SE_Rested __instance, out float __state)
            {
                // The original base TTL is saved in __state so that the added bonus lasts only for
                // this one UpdateTTL call. For example, a base of 480 with a bonus of 60 reads as
                // 540 during the call.
                __state = __instance.m_baseTTL;
                if (__instance.m_character is Player p) __instance.m_baseTTL = __state + SkillsEngine.GetHomesteadRestedBonusSeconds(p);
            }
            /// <summary>
            /// Restoring the value here keeps the bonus from piling onto m_baseTTL on every update.
            /// </summary>
            private static void Postfix(SE_Rested __instance, float __state) => __instance.m_baseTTL = __state;
            /// <summary>
            /// The finalizer also restores the saved value, which covers the case where the
            /// original method throws and the postfix is skipped.
            /// </summary>
            private static void Finalizer(SE_Rested __instance, float __state) => __instance.m_baseTTL = __state;
        }
    }
}
