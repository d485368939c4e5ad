// Stand-in for the game's world objects: Recipe, Piece, CraftingStation, Bed, Trader, TombStone, Door,
// Teleport, TeleportWorld, OfferingBowl, ItemStand, Vegvisir, Pickable, PickableItem, Beehive, Fermenter,
// CookingStation, Fish, MineRock, MineRock5, Destructible, TreeBase, TreeLog, WearNTear, Demister, Ship,
// ShipControlls, Ragdoll, Tail, Floating, ZSyncAnimation, VisEquipment, CharacterDrop. Plain behaviour, no physics.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives each world object a small hover, interact and damage behaviour. Most of them keep their
/// state in a valid ZNetView's ZDO and otherwise in private fields. Interactions move items through
/// the user's inventory. The destructible kinds all run through DestructibleObject.ApplyHit.
/// </summary>
public class Recipe : ScriptableObject
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Requirement[] m_resources = new Requirement[0];
}

public class Piece : MonoBehaviour, Hoverable
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        All = 100,
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_waterPiece;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;

    [Serializable]
    public class Requirement : Recipe.Requirement { }

    private static readonly int s_creator = "creator".GetStableHashCode();
    private ZNetView m_nview;
    private long m_creator;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_creator, m_creator) : m_creator;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>The player's id, set when the player places the piece.</summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(s_creator, uid);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

/// <summary>A bed: using it makes it the player's spawn point.</summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => Localization.instance.Localize("$piece_bed");
    public string GetHoverText() => Localization.instance.Localize("$piece_bed\n[E] $piece_bed_setspawn");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || Game.instance == null) return false;
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(transform.position);
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Trader : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class TombStone : MonoBehaviour
{
    private ZNetView m_nview;
    private string m_ownerName = string.Empty;
    private long m_owner;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_owner = ownerUID;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
            m_nview.GetZDO().Set("ownerName".GetStableHashCode(), ownerName);
        }
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, m_owner) : m_owner;
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;

    private ZNetView m_nview;
    private int m_state;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, m_state) : m_state;

    private bool HaveKey(Player player)
    {
        if (m_keyItem == null) return true;
        return player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var player = character as Player;
        if (player == null) return false;
        if (!HaveKey(player))
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_door_needkey " + m_keyItem.m_itemData.m_shared.m_name));
            return true;
        }
        m_state = GetState() == 0 ? 1 : 0;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_state, m_state);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] " + (GetState() == 0 ? "$piece_door_open" : "$piece_door_close"));
}

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public Teleport m_targetPoint;

    private Vector3 GetTeleportPoint() => transform.position + transform.forward - transform.up;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        if (character.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false))
            return true;
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public string GetHoverText() => Localization.instance.Localize("[E] " + m_hoverText);
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public float m_exitDistance = 1f;

    private ZNetView m_nview;
    private static readonly int s_tag = "tag".GetStableHashCode();

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_tag, string.Empty) : string.Empty;

    public bool TargetFound()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;
    }

    public void Teleport(Player player)
    {
        if (!TargetFound() || player == null) return;
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rot = target.GetRotation();
        Vector3 pos = target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(pos, rot, true);
    }

    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize("$piece_portal");
    public string GetHoverText() => Localization.instance.Localize("$piece_portal \"" + GetText() + "\"");
}

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ancient bowl";
    public string m_useItemText = "Burn item";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public string m_setGlobalKey = string.Empty;
    public float m_spawnBossDelay = 5f;

    public string GetHoverText()
    {
        if (m_bossItem != null)
            return Localization.instance.Localize(m_name + "\n[E] " + m_useItemText + " " + m_bossItem.m_itemData.m_shared.m_name + " x" + m_bossItems);
        return Localization.instance.Localize(m_name);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_bossItem == null || m_bossPrefab == null) return false;
        Inventory inv = user.GetInventory();
        string name = m_bossItem.m_itemData.m_shared.m_name;
        if (inv.CountItems(name) < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering: " + name + " " + inv.CountItems(name) + " / " + m_bossItems);
            return true;
        }
        inv.RemoveItem(name, m_bossItems);
        user.Message(MessageHud.MessageType.Center, "$msg_offerdone");
        Vector3 point = transform.position + transform.forward * 10f;
        StartCoroutine(DelayedSpawnBoss(point));
        return true;
    }

    private System.Collections.IEnumerator DelayedSpawnBoss(Vector3 point)
    {
        yield return new WaitForSeconds(m_spawnBossDelay);
        GameObject boss = UnityEngine.Object.Instantiate(m_bossPrefab, point, Quaternion.identity);
        var c = boss.GetComponent<Character>();
        if (c != null && !string.IsNullOrEmpty(m_setGlobalKey)) c.m_defeatSetGlobalKey = m_setGlobalKey;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public StatusEffect m_guardianPower;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();

    private ZNetView m_nview;
    public string m_currentItemName = string.Empty;

    private static readonly int s_item = "item".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_currentItemName = m_nview.GetZDO().GetString(s_item, string.Empty);
    }

    public bool HaveAttachment() => !string.IsNullOrEmpty(m_currentItemName);

    public string GetHoverText()
    {
        if (m_guardianPower != null) return Localization.instance.Localize(m_name + "\n[E] $guardianstone_hook_activate " + m_guardianPower.m_name);
        return Localization.instance.Localize(m_name + (HaveAttachment() ? " (" + m_currentItemName + ")\n[E] $piece_itemstand_take" : "\n[1-8] $piece_itemstand_attach"));
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        var player = user as Player;
        if (m_guardianPower != null && player != null)
        {
            player.SetGuardianPower(m_guardianPower.name);
            player.Message(MessageHud.MessageType.Center, "$guardianstone_hook_power_activate " + m_guardianPower.m_name);
            return true;
        }
        if (!HaveAttachment()) return false;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_currentItemName) : null;
        if (prefab != null) user.GetInventory().AddItem(prefab, 1);
        SetItem(string.Empty);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item == null || item.m_dropPrefab == null) return false;
        if (m_supportedItems.Count > 0 && !m_supportedItems.Exists(s => s.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        user.GetInventory().RemoveOneItem(item);
        SetItem(item.m_dropPrefab.name);
        return true;
    }

    private void SetItem(string name)
    {
        m_currentItemName = name;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_item, name);
    }
}

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_vegvisir";
    public string m_locationName = string.Empty;
    public string m_pinName = "Pin";
    public Minimap.PinType m_pinType = Minimap.PinType.Boss;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] $piece_register_location");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || Game.instance == null) return false;
        Game.instance.DiscoverClosestLocation(m_locationName, transform.position, m_pinName, (int)m_pinType);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = string.Empty;
    public float m_respawnTimeMinutes;
    public bool m_harvestable;

    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
    }

    public bool CanBePicked() => !m_picked && m_itemPrefab != null;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return Localization.instance.Localize(m_overrideName);
        var drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return Localization.instance.Localize(drop != null ? drop.m_itemData.m_shared.m_name : name);
    }

    public string GetHoverText() => m_picked ? string.Empty : Localization.instance.Localize(GetHoverName() + "\n[E] $inventory_pickup");

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false;
        int amount = Mathf.Max(1, Mathf.RoundToInt(m_amount * Game.m_resourceRate));
        if (!character.GetInventory().AddItem(m_itemPrefab, amount))
            ItemDrop.DropItem(m_itemPrefab.GetComponent<ItemDrop>().m_itemData, amount, transform.position + Vector3.up, Quaternion.identity);
        m_picked = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        // Nothing ever clears m_picked, so a pickable with a positive respawn time stays picked
        // for good. The game's Pickable grows back after m_respawnTimeMinutes.
        if (m_respawnTimeMinutes <= 0f && ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PickableItem : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;

    public string GetHoverName() => m_itemPrefab != null ? Localization.instance.Localize(m_itemPrefab.m_itemData.m_shared.m_name) : name;
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[E] $inventory_pickup");

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_itemPrefab == null) return false;
        if (!character.GetInventory().AddItem(m_itemPrefab.gameObject, m_stack)) return false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;

    private ZNetView m_nview;
    private float m_timer;
    private int m_honey;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>
    /// Honey and its timer live only in these fields, so they are lost on reload and not shared
    /// between peers. The game's beehive keeps its honey level in the ZDO.
    /// </summary>
    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_secPerUnit && m_honey < m_maxHoney) { m_timer = 0f; m_honey++; }
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        if (m_honey <= 0 || m_honeyItem == null)
        {
            character.Message(MessageHud.MessageType.Center, m_name + " $piece_beehive_notready");
            return true;
        }
        character.GetInventory().AddItem(m_honeyItem.gameObject, m_honey);
        m_honey = 0;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + m_honey + " / " + m_maxHoney + " )");
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ItemConversion m_content;
    private float m_age;

    /// <summary>
    /// The content and its age live only in these fields and are lost on reload. The game's
    /// fermenter stores what it holds and when it started in the ZDO.
    /// </summary>
    private void Update() { if (m_content != null) m_age += Time.deltaTime; }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_content == null || m_age < m_fermentationDuration) return false;
        user.GetInventory().AddItem(m_content.m_to.gameObject, m_content.m_producedItems);
        m_content = null;
        m_age = 0f;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_content != null || item == null) return false;
        var conv = m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conv == null) return false;
        user.GetInventory().RemoveOneItem(item);
        m_content = conv;
        m_age = 0f;
        return true;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + (m_content == null ? " ( $piece_container_empty )" : m_age < m_fermentationDuration ? " ( $piece_fermenter_fermenting )" : " ( $piece_fermenter_ready )"));
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_slots = 2;

    private ZNetView m_nview;
    private readonly List<KeyValuePair<ItemConversion, float>> m_cooking = new List<KeyValuePair<ItemConversion, float>>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    private void Update()
    {
        for (int i = 0; i < m_cooking.Count; i++)
            m_cooking[i] = new KeyValuePair<ItemConversion, float>(m_cooking[i].Key, m_cooking[i].Value + Time.deltaTime);
    }

    private bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_cooking.Count >= m_slots) return false;
        var conv = m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conv == null) return false;
        user.GetInventory().RemoveOneItem(item);
        m_cooking.Add(new KeyValuePair<ItemConversion, float>(conv, 0f));
        return true;
    }

    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        for (int i = 0; i < m_cooking.Count; i++)
        {
            if (m_cooking[i].Value < m_cooking[i].Key.m_cookTime) continue;
            var conv = m_cooking[i].Key;
            m_cooking.RemoveAt(i);
            SpawnItem(conv.m_to.gameObject.name, i, userPoint, false);
            return;
        }
    }

    private void SpawnItem(string name, int slot, Vector3 userPoint, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return;
        ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, userPoint + Vector3.up * 0.2f, Quaternion.identity);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        foreach (var kv in m_cooking)
            if (kv.Value >= kv.Key.m_cookTime)
            {
                m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
                return true;
            }
        foreach (var it in user.GetInventory().GetAllItems())
            if (CookItem(user, it)) return true;
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => CookItem(user, item);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + m_cooking.Count + " / " + m_slots + " )");
}

public class Fish : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fish";
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    public float m_height = 0.2f;

    private ZNetView m_nview;

    private void Start() { m_nview = GetComponent<ZNetView>(); }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] $inventory_pickup");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        return Pickup(character);
    }

    public bool Pickup(Humanoid character)
    {
        if (m_pickupItem == null) return false;
        if (!character.GetInventory().AddItem(m_pickupItem, m_pickupItemStackSize)) return false;
        if (ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Shared plain health for destructible world objects.</summary>
public abstract class DestructibleObject : MonoBehaviour
{
    public float m_health = 50f;
    public int m_minToolTier;
    public GameObject m_dropPrefab;
    public int m_dropAmount = 1;

    protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public virtual DestructibleType GetDestructibleType() => DestructibleType.Default;

    protected void ApplyHit(HitData hit)
    {
        if (hit == null || hit.m_toolTier < m_minToolTier) return;
        float health = (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health) - hit.GetTotalDamage();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
        if (health > 0f) return;
        if (m_dropPrefab != null && m_dropPrefab.GetComponent<ItemDrop>() != null)
            ItemDrop.DropItem(m_dropPrefab.GetComponent<ItemDrop>().m_itemData, Mathf.Max(1, Mathf.RoundToInt(m_dropAmount * Game.m_resourceRate)), transform.position + Vector3.up, Quaternion.identity);
        if (ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
    }
}

public class MineRock : DestructibleObject, IDestructible
{
    public void Damage(HitData hit) => ApplyHit(hit);
}

/// <summary>
/// MineRock5 has a single health pool here. The game's MineRock5 keeps health for each of its hit
/// areas.
/// </summary>
public class MineRock5 : DestructibleObject, IDestructible
{
    public void Damage(HitData hit) => ApplyHit(hit);
}

public class Destructible : DestructibleObject, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public override DestructibleType GetDestructibleType() => m_destructibleType;
    public void Damage(HitData hit) => ApplyHit(hit);
}

public class TreeBase : DestructibleObject, IDestructible
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) => ApplyHit(hit);
}

public class TreeLog : DestructibleObject, IDestructible
{
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) => ApplyHit(hit);
}

/// <summary>
/// No structural support is tracked, so a piece only breaks from damage. The game's WearNTear also
/// breaks pieces that lose their support.
/// </summary>
public class WearNTear : DestructibleObject, IDestructible
{
    public void Damage(HitData hit) => ApplyHit(hit);
}

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    private void OnEnable()
    {
        if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>();
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full,
    }

    public float m_sailForceFactor = 0.1f;
    public float m_deckRadius = 2f;

    private static readonly List<Ship> s_ships = new List<Ship>();
    private readonly List<Player> m_players = new List<Player>();
    private ZNetView m_nview;
    private Rigidbody m_body;
    private Speed m_speed;
    private bool m_forwardPressed;
    private bool m_backwardPressed;

    private void Awake()
    {
        s_ships.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("Forward", RPC_Forward);
            m_nview.Register("Backward", RPC_Backward);
        }
    }

    private void OnDestroy() { s_ships.Remove(this); }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    /// <summary>The players on deck (the game's trigger volume), then the sail's push at Half or Full speed.</summary>
    private void FixedUpdate()
    {
        m_players.Clear();
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, transform.position) <= m_deckRadius) m_players.Add(p);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Only Half and Full give sail force here, and Slow and Back give none. In the game, Slow
        // and Back move the ship by rowing.
        float sailSize = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        Vector3 sailForce = GetSailForce(sailSize, Time.fixedDeltaTime);
        if (m_body != null) m_body.AddForce(sailForce, ForceMode.VelocityChange);
    }

    /// <summary>Forward raises the speed setting one step a press, backward lowers it.</summary>
    public void ApplyControlls(Vector3 dir)
    {
        bool forward = dir.z > 0.5f, backward = dir.z < -0.5f;
        if (forward && !m_forwardPressed) m_nview.InvokeRPC("Forward");
        if (backward && !m_backwardPressed) m_nview.InvokeRPC("Backward");
        m_forwardPressed = forward;
        m_backwardPressed = backward;
    }

    private void RPC_Forward(long sender)
    {
        m_speed = m_speed == Speed.Back ? Speed.Stop : m_speed == Speed.Stop ? Speed.Slow : m_speed == Speed.Slow ? Speed.Half : Speed.Full;
    }

    private void RPC_Backward(long sender)
    {
        m_speed = m_speed == Speed.Full ? Speed.Half : m_speed == Speed.Half ? Speed.Slow : m_speed == Speed.Slow ? Speed.Stop : Speed.Back;
    }

    /// <summary>
    /// dt is ignored and the push always follows the ship's forward axis. The game's sail force
    /// depends on the wind's direction and strength.
    /// </summary>
    private Vector3 GetSailForce(float sailSize, float dt)
    {
        return transform.forward * (sailSize * m_sailForceFactor);
    }
}

/// <summary>The ship's helm: the player takes the controls and the forward/backward keys set the speed.</summary>
public class ShipControlls : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "$piece_shipcontrols";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;

    private Ship m_ship;

    private void Awake()
    {
        m_ship = GetComponentInParent<Ship>();
        if (m_attachPoint == null) m_attachPoint = transform;
    }

    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public string GetHoverText() => Localization.instance.Localize("[E] " + m_hoverText);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        Player player = character as Player;
        if (repeat || player == null || player.IsAttached() || player.IsDead()) return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_maxUseRange) return false;
        player.StartDoodadControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnUseStart(Player player) { player.transform.position = m_attachPoint.position; }
    public void OnUseStop(Player player) { player.transform.position = m_attachPoint.position + Vector3.up * 0.5f; }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) => m_ship.ApplyControlls(moveDir);
    public Component GetControlledComponent() => m_ship;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null && m_ship != null;
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (characterDrop != null) CharacterDrop.DropItems(characterDrop.GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);
        UnityEngine.Object.Destroy(gameObject, m_ttl);
    }
}

public class Tail : MonoBehaviour
{
    public bool m_groundCheck = true;
    private float m_time;

    private void LateUpdate() => CustomLateUpdate(Time.deltaTime);

    /// <summary>Moves the tail; a ground-checking tail stays above the terrain.</summary>
    public void CustomLateUpdate(float dt)
    {
        m_time += dt;
        if (!m_groundCheck) return;
        float ground = ZoneSystem.instance.GetGroundHeight(transform.position);
        if (transform.position.y < ground) transform.position = new Vector3(transform.position.x, ground, transform.position.z);
    }
}

// Stand-in for the game's LiquidType.
public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}

public class Floating : MonoBehaviour
{
    private ZNetView m_nview;
    private bool m_onGround;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        TerrainCheck();
    }

    /// <summary>Keeps the object from sinking under the ground.</summary>
    private void TerrainCheck()
    {
        if (ZoneSystem.instance == null) return;
        float ground = ZoneSystem.instance.GetGroundHeight(transform.position);
        m_onGround = transform.position.y <= ground;
        if (m_onGround) transform.position = new Vector3(transform.position.x, ground, transform.position.z);
    }

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        // p, waveFactor and type are ignored, so every point gets the same flat level. The game's
        // version takes the water surface, waves included, at the given point.
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly List<string> m_triggers = new List<string>();
    /// <summary>
    /// Triggers are only collected in a list that nothing reads, and SetFloat drops its value. The
    /// game's ZSyncAnimation drives the Animator and syncs these parameters to other peers.
    /// </summary>
    public void SetTrigger(string name) => m_triggers.Add(name);
    public void SetFloat(string name, float value) { }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;

    private int m_rightItem;
    private int m_leftItem;
    private int m_helmetItem;
    private int m_chestItem;
    private int m_legItem;
    private int m_shoulderItem;

    /// <summary>
    /// These setters only keep the hash and ignore variant and quality. The game's VisEquipment
    /// also builds and attaches the item's visible model on the character.
    /// </summary>
    public void SetRightItem(int hash, int variant = 0) => m_rightItem = hash;
    public void SetLeftItem(int hash, int variant, int quality = 0) => m_leftItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality = 0) => m_shoulderItem = hash;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;
    private bool m_dropsEnabled = true;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath = (Action)Delegate.Combine(m_character.m_onDeath, new Action(OnDeath));
    }

    private void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    /// <summary>Rolls each drop's chance and amount; the level multiplies amounts.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (var d in m_drops)
        {
            if (d.m_prefab == null) continue;
            float chance = d.m_chance;
            if (d.m_levelMultiplier) chance *= level;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (d.m_onePerPlayer) amount = Math.Max(1, Player.GetAllPlayers().Count);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        if (drops == null) return;
        foreach (var kv in drops)
        {
            if (kv.Key == null) continue;
            var drop = kv.Key.GetComponent<ItemDrop>();
            for (int i = 0; i < kv.Value; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * dropArea;
                Vector3 p = centerPos + new Vector3(r.x, 0f, r.y);
                GameObject go = UnityEngine.Object.Instantiate(kv.Key, p, Quaternion.identity);
                var d = go.GetComponent<ItemDrop>();
                if (d != null && drop != null && drop.m_itemData.m_shared.m_maxStackSize > 1)
                {
                    d.m_itemData.m_stack = Mathf.Min(kv.Value - i, drop.m_itemData.m_shared.m_maxStackSize);
                    d.Save();
                    i += d.m_itemData.m_stack - 1;
                }
            }
        }
    }
}
