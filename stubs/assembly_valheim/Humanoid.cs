// Stand-in for the game's Humanoid: a Character with an inventory, equipped items and attacks.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected Attack m_currentAttack;
    /// <summary>Seconds since the block was raised (-1 while not blocking).</summary>
    protected float m_blockTimer = -1f;
    protected VisEquipment m_visEquipment;
    protected float m_lastAttackTime;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void Start()
    {
        base.Start();
        if (!IsPlayer() && m_nview != null && m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            GiveDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return;
        UpdateEquipment(Time.deltaTime);
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(Time.deltaTime);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
    }

    public Inventory GetInventory() => m_inventory;

    public void GiveDefaultItems()
    {
        foreach (var prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
            GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null) return;
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (it != null) list.Add(it);
        return list;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    /// <summary>
    /// triggerEquipEffects is ignored here, and no visuals are updated; in the game, true plays the
    /// item's equip effects and the visible equipment changes.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) m_leftItem = item; else m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            // TwoHandedWeaponLeft, Ammo and Trinket end up here and are not equipped, even though
            // IsEquipable accepts them; the game has hand, ammo and trinket slots for these.
            default: return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    public void HideHandItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect);
    }

    /// <summary>Puts the hand items away while swimming; drops equipment that left the inventory.</summary>
    private void UpdateEquipment(float dt)
    {
        if (IsSwimming()) HideHandItems();
        foreach (var it in GetEquippedItems())
            if (!m_inventory.ContainsItem(it) && (m_unarmedWeapon == null || it != m_unarmedWeapon.m_itemData)) UnequipItem(it, false);
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        GameObject hover = IsPlayer() ? ((Player)this).GetHoverObject() : null;
        if (hover != null)
        {
            var target = hover.GetComponentInParent<Interactable>();
            if (target != null && target.UseItem(this, item)) return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (IsPlayer() && ((Player)this).EatFood(item)) inventory.RemoveOneItem(item);
            return;
        }
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item, true);
            else if (this is Player player && item.m_shared.m_equipDuration > 0f) player.QueueEquipAction(item);
            else EquipItem(item, true);
        }
    }

    /// <summary>A block raised less than 0.25 s before the hit is a parry: the attacker staggers.</summary>
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking()) return false;
        var shield = m_leftItem ?? m_rightItem;
        if (shield == null) return false;
        if (m_blockTimer >= 0f && m_blockTimer < 0.25f && attacker != null) attacker.Stagger(-hit.m_dir);
        // The skill factor is fixed at 1 and no stamina is spent here; the game takes the factor
        // from the Blocking skill and uses stamina for each blocked hit.
        float power = shield.GetBlockPower(1f);
        float total = hit.GetTotalDamage();
        if (total <= power)
        {
            hit.ApplyModifier(0f);
            return true;
        }
        hit.ApplyModifier((total - power) / total);
        return true;
    }

    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        var attack = weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.Clone() : new Attack();
        if (!attack.Start(this, weapon, target)) return false;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;
}
