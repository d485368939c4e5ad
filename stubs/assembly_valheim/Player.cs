// Stand-in for the game's Player: the local player character (skills, food, stamina, eitr, hover,
// automatic pickup, blocking, the equip queue, teleport, guardian power, known recipes) with text messages written to stdout.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = string.Empty;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    /// <summary>A queued action: an item being put on over its equip time.</summary>
    public class MinorActionData
    {
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_autoRun;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_stealthFactor = 1f;
    public float m_autoPickupRange = 2f;
    public bool m_enableAutoPickup = true;

    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    private HashSet<string> m_shownTutorials = new HashSet<string>();
    private const float c_hoverRayLength = 50f;
    private GameObject m_aimed;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private float m_maxInteractDistance = 5f;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private bool m_isLoading;
    private long m_playerID;
    private string m_playerName = "Player";
    private Skills m_skills;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_staminaRegenTimer;
    private float m_eitr;
    private float m_maxEitr;
    private string m_guardianPower = string.Empty;
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private IDoodadController m_doodadController;
    private Transform m_attachPoint;
    private bool m_crouchToggled;
    private bool m_inDodge;
    private float m_dodgeTimer;
    private bool m_dodgeInvincible;
    private bool m_inCutscene;
    private Ship m_standingOnShip;
    private float m_foodUpdateTimer;
    private int m_comfortLevel;
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (var p in s_players)
        {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_stamina = m_maxStamina = m_baseStamina;
        if (m_playerID == 0L) m_playerID = ZDOMan.GetSessionID();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    /// <summary>
    /// spawnValkyrie is ignored here, so no intro valkyrie carries the player in. The game spawns
    /// it when this is true.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
        m_isLoading = false;
    }

    protected override void Update()
    {
        base.Update();
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (IsDead()) return;
        UpdateAttach();
        UpdateFood(dt, false);
        UpdateStats(dt);
        if (m_blockTimer >= 0f) m_blockTimer += dt;
        UpdateActionQueue(dt);
        UpdateHover();
        AutoPickup(dt);
        if (m_dodgeTimer > 0f) { m_dodgeTimer -= dt; if (m_dodgeTimer <= 0f) { m_inDodge = false; m_dodgeInvincible = false; } }
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        // The power key (F).
        if (TakeInput() && Input.GetKeyDown(KeyCode.F)) StartGuardianPower();
    }

    private bool TakeInput()
    {
        if (this != m_localPlayer || IsDead() || InCutscene() || IsTeleporting()) return false;
        return !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();
    }

    // ---- identity ----
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;

    // ---- skills ----
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    // ---- food, stamina, eitr ----
    public List<Food> GetFoods() => m_foods;

    /// <summary>
    /// The showMessages argument is ignored here; in the game, passing true shows the player why
    /// the food can't be eaten. The game also lets a food already in a slot be eaten again once it
    /// has nearly run out, which this stub never allows.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        if (item == null || item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return false;
        foreach (var f in m_foods) if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name) return false;
        return m_foods.Count < 3;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        m_foods.Add(new Food
        {
            m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr,
        });
        UpdateFood(0f, true);
        return true;
    }

    private void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
        }
        float hp = m_baseHP, stamina = m_baseStamina, eitr = 0f;
        foreach (var f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
        // The game sets the maximum health from the food once a second.
        m_foodUpdateTimer += dt;
        if (forceUpdate || m_foodUpdateTimer >= 1f) { m_foodUpdateTimer = 0f; SetMaxHealth(hp); }
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        if (m_stamina > m_maxStamina) m_stamina = m_maxStamina;
        if (m_eitr > m_maxEitr) m_eitr = m_maxEitr;
    }

    public override void SetMaxHealth(float health)
    {
        base.SetMaxHealth(health);
    }

    private void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Game.m_staminaRegenRate * dt);
        if (m_eitr < m_maxEitr) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v * Game.m_staminaRate);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (it != null) armor += it.GetArmor();
        return armor;
    }

    // ---- equipment modifiers and carry weight ----
    private float SumEquipment(Func<ItemDrop.ItemData.SharedData, float> get)
    {
        float sum = 0f;
        foreach (var it in GetEquippedItems()) sum += get(it.m_shared);
        return sum;
    }
    public float GetEquipmentRunStaminaModifier() => SumEquipment(s => s.m_runStaminaModifier);
    public float GetEquipmentJumpStaminaModifier() => SumEquipment(s => s.m_jumpStaminaModifier);
    public float GetEquipmentSwimStaminaModifier() => SumEquipment(s => s.m_swimStaminaModifier);
    public float GetEquipmentDodgeStaminaModifier() => SumEquipment(s => s.m_dodgeStaminaModifier);
    public float GetEquipmentAttackStaminaModifier() => SumEquipment(s => s.m_attackStaminaModifier);
    /// <summary>
    /// Returns the field as it is. In the game, status effects can also raise the carry weight.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    public float GetStealthFactor() => m_stealthFactor;

    public override float GetRunSpeedFactor() => IsEncumbered() ? 0.5f : 1f;
    public override float GetJogSpeedFactor() => IsEncumbered() ? 0.5f : 1f;

    private bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || moveDir.sqrMagnitude < 0.01f || IsEncumbered() || m_stamina <= 0f) return false;
        if (m_actionQueue.Count > 0) this.ClearActionQueue();
        UseStamina(dt * 10f);
        return true;
    }

    public virtual void ClearActionQueue() => m_actionQueue.Clear();

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item != null) m_actionQueue.Add(new MinorActionData { m_item = item, m_duration = item.m_shared.m_equipDuration });
    }

    /// <summary>The first queued action runs its time, then the item is equipped.</summary>
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (m_inventory.ContainsItem(action.m_item)) EquipItem(action.m_item);
    }

    // ---- controls ----
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            return;
        }
        m_autoRun = autoRun;
        m_moveDir = movedir;
        m_run = CheckRun(movedir, Time.deltaTime) || run && movedir.sqrMagnitude < 0.01f;
        bool blocking = block || blockHold;
        if (blocking != m_blocking) m_blockTimer = blocking ? 0f : -1f;
        m_blocking = blocking;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (jump) Jump();
        if (dodge && !m_inDodge) { m_inDodge = true; m_dodgeInvincible = true; m_dodgeTimer = 0.5f; }
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }

    public bool IsCrouching() => m_crouchToggled;
    public bool IsSneaking() => m_crouchToggled && !m_run;
    public bool InDodge() => m_inDodge;
    public bool IsDodgeInvincible() => m_dodgeInvincible;
    private bool HitWhileDodging() => m_inDodge && m_dodgeInvincible;
    public bool InLiquid() => InWater();
    public bool InShelter() => InInterior(transform.position) || m_comfortLevel > 0;
    public int GetComfortLevel() => m_comfortLevel;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public bool InCutscene() => m_inCutscene;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    protected override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
    }

    // ---- hover and interaction ----
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    /// <summary>Stand-in only: the host aims the camera at an object (the game finds it with a ray from the camera).</summary>
    public void SetHoverObject(GameObject go)
    {
        m_aimed = go;
        UpdateHover();
    }

    /// <summary>The camera's ray: a creature on it is the hover creature up to the ray's length; the object
    /// is hovered only within reach. The aim is dropped when neither holds.</summary>
    private void UpdateHover()
    {
        float distance = m_aimed != null ? Vector3.Distance(m_aimed.transform.position, transform.position) : float.MaxValue;
        m_hovering = distance <= m_maxInteractDistance + 10f ? m_aimed : null;
        m_hoveringCreature = distance <= c_hoverRayLength ? m_aimed.GetComponentInParent<Character>() : null;
        if (m_hovering == null && m_hoveringCreature == null) m_aimed = null;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return false;
        var target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null) return false;
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        var item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        if (!m_inventory.CanAddItem(item, item.m_stack)) return false;
        m_inventory.AddItem(item);
        item.m_pickedUp = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go);
        if (autoequip && item.IsEquipable() && GetCurrentWeapon() == (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null) && item.IsWeapon()) EquipItem(item);
        return true;
    }

    /// <summary>Picks up the items lying within m_autoPickupRange of the player's centre; an item the player
    /// dropped (ItemDrop.m_autoPickup false) stays on the ground.</summary>
    private void AutoPickup(float dt)
    {
        if (this != m_localPlayer || IsTeleporting() || !m_enableAutoPickup) return;
        Vector3 center = transform.position + Vector3.up;
        foreach (var drop in ItemDrop.GetAllInstances().ToArray())
        {
            if (drop == null || !drop.m_autoPickup || !drop.CanPickup(true)) continue;
            if (Vector3.Distance(drop.transform.position, center) > m_autoPickupRange) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // ---- mounting / doodads ----
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
        m_doodadController.OnUseStart(this);
    }
    public void StopDoodadControl()
    {
        m_attachPoint = null;
        if (m_doodadController != null)
        {
            var c = m_doodadController;
            m_doodadController = null;
            if (c.IsValid()) c.OnUseStop(this);
        }
    }
    public void AttachStop() => StopDoodadControl();
    /// <summary>The player sits on the attach point and moves with it until AttachStop.</summary>
    public void AttachStart(Transform attachPoint)
    {
        m_attachPoint = attachPoint;
        transform.position = attachPoint.position;
    }
    /// <summary>A controller that is gone (its creature died) lets the player go.</summary>
    private void UpdateAttach()
    {
        if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
        if (m_attachPoint != null) transform.position = m_attachPoint.position;
    }
    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;
    public override bool IsAttached() => m_doodadController != null;

    // ---- teleport ----
    public bool IsTeleporting() => m_teleporting;

    /// <summary>The player is put at the target at once; a distant teleport then waits there (2 s at least)
    /// until the area around the target is loaded.</summary>
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        bool moved = base.TeleportTo(pos, rot, distantTeleport);
        if (!moved || !distantTeleport) return moved;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        if (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        m_teleporting = false;
    }

    // ---- death ----
    protected override void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_onDeath?.Invoke();
        m_foods.Clear();
        if (this == m_localPlayer && Game.instance != null)
        {
            Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
            Game.instance.RequestRespawn(10f);
        }
    }

    /// <summary>Brings a dead player back at a point with full health.</summary>
    public void Respawn(Vector3 point)
    {
        m_dead = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        base.TeleportTo(point, Quaternion.identity, false);
        UpdateFood(0f, true);
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
    }

    // ---- guardian power ----
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? string.Empty;
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(m_guardianPower.GetStableHashCode()) : null;
    }

    public string GetGuardianPowerName() => m_guardianPower;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        GetSEMan().AddStatusEffect(m_guardianSE.Clone(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- recipes and knowledge ----
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null) available = new List<Recipe>();
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_enabled && r.m_item != null && m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)) available.Add(r);
    }

    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
        {
            if (r == null || !r.m_enabled || r.m_item == null) continue;
            bool haveAll = true;
            foreach (var req in r.m_resources)
                if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) haveAll = false;
            if (haveAll) m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
        }
    }

    public void AddKnownText(string label, string text)
    {
        if (string.IsNullOrEmpty(label)) return;
        m_knownTexts[label] = text;
    }

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);
    public void SetSeenTutorial(string name) { if (!string.IsNullOrEmpty(name)) m_shownTutorials.Add(name); }

    /// <summary>Repairs one worn item with the tool of a station in reach.</summary>
    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        foreach (var it in m_inventory.GetAllItems())
        {
            if (it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability())
            {
                it.m_durability = it.GetMaxDurability();
                Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired") + " " + Localization.instance.Localize(it.m_shared.m_name));
                return;
            }
        }
    }

    // ---- messages ----
    public void Message(MessageHud.MessageType type, string msg)
    {
        Message(type, msg, 0, null, true);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playEffect = true)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine("[" + type + "] " + Localization.instance.Localize(msg));
    }
}

// Stand-in for the game's IDoodadController: something the player controls while attached (a saddle).
public interface IDoodadController
{
    void OnUseStart(Player player);
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
