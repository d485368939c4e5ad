// Stand-in for the game's Sadle: the saddle on a tamed creature; the rider's controls steer it, and
// it has its own stamina.
using UnityEngine;

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public enum Speed
    {
        Stop,
        Walk,
        Run,
        Turn,
        NoChange,
    }

    public string m_hoverText = "$hud_saddle";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    /// <summary>
    /// Nothing uses this field here. OnUseStart only moves the rider to the attach point, whereas
    /// the game also plays this animation on the player when it attaches.
    /// </summary>
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;

    private const float c_controlTimeout = 1f;

    private Character m_character;
    private ZNetView m_nview;
    private Tameable m_tambable;
    private MonsterAI m_monsterAI;
    private Vector3 m_controlDir;
    private Speed m_speed;
    private float m_rideSkill;
    private float m_lastControlTime = -999f;
    private float m_stamina = -1f;

    private static readonly int s_user = "user".GetStableHashCode();

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_attachPoint == null) m_attachPoint = transform;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
            m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
            m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
        }
    }

    public Character GetCharacter() => m_character;
    public Tameable GetTameable() => m_tambable;
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();

    public float GetRiderSkill() => m_rideSkill;

    // ---- stamina ----
    public float GetMaxStamina() => m_maxStamina;

    public float GetStamina()
    {
        if (m_stamina < 0f) m_stamina = GetMaxStamina();
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_stamina);
        return m_stamina;
    }

    private void SetStamina(float stamina)
    {
        m_stamina = Mathf.Clamp(stamina, 0f, GetMaxStamina());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stamina, m_stamina);
    }

    private bool HaveStamina(float amount) => GetStamina() > amount;
    private void UseStamina(float v)
    {
        if (v <= 0f) return;
        SetStamina(GetStamina() - v);
    }

    // ---- user ----
    private long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_user, 0L) : 0L;

    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L) return false;
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p.GetPlayerID() == user && ReferenceEquals(p.GetDoodadController(), this)) return true;
        return false;
    }

    public string GetHoverName() => Localization.instance.Localize(m_hoverText);

    public string GetHoverText()
    {
        if (!InUseDistance(Player.m_localPlayer)) return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        string name = m_character != null ? m_character.GetHoverName() : string.Empty;
        return Localization.instance.Localize(name + "\n[E] $hud_ride");
    }

    private bool InUseDistance(Humanoid human) => human != null && Vector3.Distance(human.transform.position, m_attachPoint.position) < m_maxUseRange;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || !InUseDistance(character)) return false;
        var player = character as Player;
        if (player == null || player.IsAttached() || player.IsDead()) return false;
        if (m_character == null || !m_character.IsTamed()) return false;
        if (HaveValidUser()) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        if (GetUser() != player.GetPlayerID()) return false;
        player.StartDoodadControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (GetUser() == 0L || !HaveValidUser()) m_nview.GetZDO().Set(s_user, playerID);
    }

    private void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (GetUser() == playerID) m_nview.GetZDO().Set(s_user, 0L);
    }

    public void OnUseStart(Player player)
    {
        player.AttachStart(m_attachPoint);
    }

    public void OnUseStop(Player player)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
        player.transform.position = m_attachPoint.position + m_detachOffset;
    }

    // ---- riding ----
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float skill = player.GetSkillFactor(Skills.SkillType.Ride);
        Speed speed = Speed.NoChange;
        Vector3 dir = Vector3.zero;
        if (moveDir.z > 0.5f) { speed = run ? Speed.Run : Speed.Walk; dir = lookDir; }
        else if (moveDir.z < -0.5f) speed = Speed.Stop;
        else if (Mathf.Abs(moveDir.x) > 0.5f) { speed = Speed.Turn; dir = lookDir; }
        m_nview.InvokeRPC("Controls", dir, (int)speed, skill);
    }

    private void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (!m_nview.IsOwner()) return;
        m_rideSkill = skill;
        if (rideDir.sqrMagnitude > 0.0001f) m_controlDir = rideDir.normalized;
        if (rideSpeed != (int)Speed.NoChange) m_speed = (Speed)rideSpeed;
        m_lastControlTime = Time.time;
    }

    /// <summary>Steers the creature while ridden; returns false when nobody rides it.</summary>
    internal bool UpdateRiding(float dt)
    {
        if (!HaveValidUser() || m_monsterAI == null)
        {
            if (GetStamina() < GetMaxStamina()) SetStamina(GetStamina() + (m_tambable != null && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen) * dt);
            return false;
        }
        if (Time.time - m_lastControlTime > c_controlTimeout) m_speed = Speed.Stop;
        bool run = m_speed == Speed.Run && HaveStamina(0f);
        if (run) UseStamina(m_runStaminaDrain * dt);
        Vector3 dir = m_speed == Speed.Stop ? Vector3.zero : m_controlDir;
        m_monsterAI.MoveTowards(dir, run);
        return true;
    }
}
