/*
 * Lets a tamed creature feed itself from its saddlebag inventory, as a Harmony postfix on
 * BaseAI.UpdateAI. The code acts only for a living tamed creature that this client owns. For that
 * creature it waits a randomized 5 to 7.5 second interval, and then acts only if the creature is
 * hungry or below 95% health. It takes the first saddlebag item that IsItemEdibleForCompanion
 * accepts, removes one, plays the soothe effect and stamps the feeding time on the creature's ZDO.
 * Last, it heals the creature and tells a nearby local player.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate;

[HarmonyPatch(typeof(BaseAI), "UpdateAI")]
internal static class CompanionSelfFeedingPatch {
    /// <summary>
    /// Holds the next allowed feed time per creature, keyed by Unity instance ID; entries leave
    /// this dictionary only through OnCharacterDestroyed.
    /// </summary>
    private static readonly Dictionary<int, float> s_nextFeedTimes = new Dictionary<int, float>();
    internal static void OnCharacterDestroyed(int id) {
        s_nextFeedTimes.Remove(id);
    }

    [HarmonyPostfix]
    static void Postfix(BaseAI __instance, float dt) {
        if (!__instance) return;
        Character tamedCharacter = __instance.GetComponent<Character>();
        if (!tamedCharacter || !tamedCharacter.IsTamed() || tamedCharacter.IsDead()) return;
        // Only the owning client runs the feeding, so other peers running the same AI do not also
        // take an item and heal.
        if (!tamedCharacter.IsOwner()) return;

        int charId = tamedCharacter.GetInstanceID();
        float now = Time.time;
        if (s_nextFeedTimes.TryGetValue(charId, out float nextFeedTime)) {
            if (now < nextFeedTime) return;
        }
        // The timer is pushed forward before the hunger and health checks, so a fed, healthy
        // creature is still examined only once per 5 to 7.5 seconds instead of every frame; the
        // random spread keeps creatures from all checking on the same frame.
        s_nextFeedTimes[charId] = now + Random.Range(5.0f, 7.5f);

        Tameable tame = tamedCharacter.GetComponent<Tameable>();
        bool isHungry = tame != null && tame.IsHungry();
        // With a max health of 200, the creature counts as hurt below 190.
        bool needsHealing = tamedCharacter.GetHealth() < tamedCharacter.GetMaxHealth() * 0.95f;
        if (!isHungry && !needsHealing) return;

        Inventory saddleStorage = CompanionSaddlebags.GetInventory(tamedCharacter, false);
        if (saddleStorage == null || saddleStorage.NrOfItems() == 0) return;

        List<ItemDrop.ItemData> items = saddleStorage.GetAllItems();
        ItemDrop.ItemData edibleItem = null;
        MonsterAI ai = __instance as MonsterAI;
        for (int i = 0; i < items.Count; i++) {
            ItemDrop.ItemData item = items[i];
            if (item == null || item.m_shared == null) continue;
            // The first accepted item in inventory order wins, even if a better food sits later in
            // the list.
            if (IsItemEdibleForCompanion(ai, item)) {
                edibleItem = item;
                break;
            }
        }
        if (edibleItem == null) return;
        // If removal fails, nothing else happens: no effect, no fed-time update and no heal.
        if (!saddleStorage.RemoveOneItem(edibleItem)) return;

        // Efecto visual de domesticación
        if (tame != null && tame.m_sootheEffect != null) {
            tame.m_sootheEffect.Create(tamedCharacter.GetCenterPoint(), Quaternion.identity);
        }

        // Actualizar última vez alimentado en el ZDO (sincroniza estado de hambre)
        ZNetView tameNv = tamedCharacter.GetComponent<ZNetView>();
        if (tameNv && tameNv.IsValid() && ZNet.instance != null) {
            var zdo = tameNv.GetZDO();
            if (zdo != null) {
                // This also runs when the creature was only hurt and not hungry, so feeding for
                // health resets its fed time as well.
                zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            }
        }

        float foodValue = edibleItem.m_shared.m_food;
        // The heal is three times the food value, with a floor of 30: an item with m_food 20 heals
        // 60, and one with m_food 0 or 8 heals 30.
        float healAmount = Mathf.Max(30f, foodValue * 3.0f);
        // Heal goes through CataclysmHealPatch, which scales this amount by the active event's
        // healing multiplier.
        tamedCharacter.Heal(healAmount, showText: true);

        // The message shows only when the local player is within 20 units of the creature.
        if (Player.m_localPlayer && Vector3.Distance(tamedCharacter.transform.position, Player.m_localPlayer.transform.position) <= 20.0f) {
            string localizedFoodName = Localization.instance != null ? Localization.instance.Localize(edibleItem.m_shared.m_name) : edibleItem.m_shared.m_name;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"🥩 {tamedCharacter.GetHoverName()} comió {localizedFoodName} de sus alforjas (+{Mathf.RoundToInt(healAmount)} Salud)");
        }
    }

    /// <summary>
    /// There are three accepts, checked in order: the creature's own consume list matched by item
    /// name, any consumable with food value, and finally a substring match on the lowercased item
    /// name token of a consumable, material or fish that is not a seed.
    /// </summary>
    internal static bool IsItemEdibleForCompanion(MonsterAI ai, ItemDrop.ItemData item) {
        if (item == null || item.m_shared == null) return false;

        if (ai != null && ai.m_consumeItems != null && ai.m_consumeItems.Count > 0) {
            foreach (var consumeItem in ai.m_consumeItems) {
                if (consumeItem && consumeItem.m_itemData != null && consumeItem.m_itemData.m_shared != null) {
                    // Names are compared as raw item name tokens, before localization.
                    if (consumeItem.m_itemData.m_shared.m_name == item.m_shared.m_name) {
                        return true;
                    }
                }
            }
        }

        // Any consumable with a positive food value is accepted, even if the creature's own
        // consume list would not include it.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f) {
            return true;
        }

        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable &&
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material &&
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish) return false;
        string nameLower = item.m_shared.m_name.ToLowerInvariant();
        // The seed check comes before the food-word checks, so a name that contains both "seed"
        // and, for example, "carrot" is rejected.
        if (nameLower.Contains("seed")) return false;
        return nameLower.Contains("meat") || nameLower.Contains("berry") || nameLower.Contains("fish") ||
               nameLower.Contains("mushroom") || nameLower.Contains("carrot") || nameLower.Contains("turnip") ||
               nameLower.Contains("honey") || nameLower.Contains("bread") || nameLower.Contains("stew");
    }
}
