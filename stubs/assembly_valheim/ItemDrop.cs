// Stand-in for the game's ItemDrop (an item lying in the world), ItemDrop.ItemData (an item stack)
// and ItemData.SharedData (what all items of one kind share).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// The numbers match the game's, which also has values left out here, such as Customization
        /// and Hands, so the gaps are not free.
        /// </summary>
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Legs = 11,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime = 1800f;
            public float m_foodRegen;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public float m_armor;
            public float m_equipDuration;
            public float m_armorPerLevel = 1f;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public int m_toolTier;
            public float m_aiAttackInterval = 2f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_attackStaminaModifier;
            public StatusEffect m_equipStatusEffect;

            public SharedData Clone()
            {
                var c = (SharedData)MemberwiseClone();
                c.m_icons = (Sprite[])m_icons.Clone();
                c.m_attack = m_attack != null ? m_attack.Clone() : null;
                c.m_secondaryAttack = m_secondaryAttack != null ? m_secondaryAttack.Clone() : null;
                return c;
            }
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0) return null;
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                case ItemType.Torch:
                case ItemType.Ammo:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                case ItemType.Tool:
                    return true;
                default:
                    return false;
            }
        }

        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public HitData.DamageTypes GetDamage()
        {
            var d = m_shared.m_damages.Clone();
            if (m_quality > 1) d.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return d;
        }

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(float skillFactor) => GetBaseBlockPower() * (1f + skillFactor * 0.5f);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public int GetValue() => m_shared.m_value * m_stack;

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private ZNetView m_nview;
    private float m_spawnTime;

    public static List<ItemDrop> GetAllInstances() => s_instances;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // The item of a world copy names its prefab, not the copy (which is gone once picked up).
        GameObject prefab = (m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            // Only stack and quality come from the ZDO here; the game also restores durability,
            // variant, crafter, custom data, world level and picked-up state.
            m_itemData.m_stack = zdo.GetInt("stack".GetStableHashCode(), m_itemData.m_stack);
            m_itemData.m_quality = zdo.GetInt("quality".GetStableHashCode(), m_itemData.m_quality);
        }
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Save writes only stack and quality, matching Awake; the game also writes the item's
        // durability, variant, crafter, custom data, world level and picked-up state.
        m_nview.GetZDO().Set("stack".GetStableHashCode(), m_itemData.m_stack);
        m_nview.GetZDO().Set("quality".GetStableHashCode(), m_itemData.m_quality);
    }

    /// <summary>An item the player drops is not picked up again automatically.</summary>
    public void OnPlayerDrop() => m_autoPickup = false;

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsValid()) return false;
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    /// <summary>Takes one item off the stack; the drop disappears when empty. Returns false if nothing was left.</summary>
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 0) return false;
        m_itemData.m_stack--;
        if (m_itemData.m_stack <= 0)
        {
            if (ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }
        else Save();
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[E] $inventory_pickup");
    public string GetHoverName()
    {
        string name = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1) name += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(name);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        var player = character as Player;
        return player != null && player.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}
