// Stand-in for the game's Tameable: taming progress from eaten food over time (a remaining-time counter
// that runs down while fed), then Tame(); tamed creatures follow/stay on command and can carry a saddle.
using System;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public bool m_commandable;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;

    private const float c_tameUpdateInterval = 3f;

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_character != null) m_character.m_onDeath = (Action)Delegate.Combine(m_character.m_onDeath, new Action(OnDeath));
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = (Action<ItemDrop>)Delegate.Combine(m_monsterAI.m_onConsumedItem, new Action<ItemDrop>(OnConsumedItem));
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<ZDOID, bool>("Command", RPC_Command);
            m_nview.Register<string, string>("SetName", RPC_SetName);
            m_nview.Register("AddSaddle", RPC_AddSaddle);
            m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
            SetSaddle(HaveSaddle());
            if (m_startsTamed && m_character != null) m_character.SetTamed(true);
        }
        InvokeRepeating("TamingUpdate", c_tameUpdateInterval, c_tameUpdateInterval);
    }

    private void Update()
    {
        UpdateSavedFollowTarget();
    }

    // ---- taming ----
    public bool IsTamed() => m_character != null && m_character.IsTamed();

    private void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return;
        if (IsTamed() || IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted())) return;
        DecreaseRemainingTime(c_tameUpdateInterval);
        if (GetRemainingTime() <= 0f) Tame();
        else m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
    }

    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        if (m_monsterAI != null) m_monsterAI.MakeTame();
        else m_character.SetTamed(true);
        m_tamedEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null) closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    private void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float remaining = GetRemainingTime() - time;
        if (remaining < 0f) remaining = 0f;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, remaining);
    }

    private float GetRemainingTime()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_tamingTime;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    }

    private int GetTameness()
    {
        if (m_tamingTime <= 0f) return 100;
        return (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return true;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        if (last == 0L) return true;
        double since = (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds;
        return since > m_fedDuration;
    }

    private void ResetFeedingTimer()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    private void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry()) m_sootheEffect.Create(m_character != null ? m_character.GetCenterPoint() : transform.position, Quaternion.identity);
        ResetFeedingTimer();
    }

    private void OnDeath()
    {
        if (m_dropSaddleOnDeath && HaveSaddle() && m_saddleItem != null)
            ItemDrop.DropItem(m_saddleItem.m_itemData, 1, transform.position + Vector3.up, Quaternion.identity);
    }

    // ---- hover ----
    public string GetHoverName()
    {
        if (m_character == null) return string.Empty;
        string name = GetText();
        return Localization.instance.Localize(string.IsNullOrEmpty(name) ? m_character.m_name : name);
    }

    public string GetHoverText()
    {
        if (m_character == null || m_nview == null || !m_nview.IsValid()) return string.Empty;
        string text = GetHoverName();
        if (IsTamed())
        {
            text += " ( $hud_tame, " + GetStatusString() + " )";
            // This stub shows the follow or stay prompt for every tamed creature, even one whose
            // m_commandable is false. The game offers to pet such a creature instead.
            text += "\n[E] " + (m_monsterAI != null && m_monsterAI.GetFollowTarget() != null ? "$hud_stay" : "$hud_follow");
        }
        else
        {
            int tameness = GetTameness();
            text += tameness <= 0 ? " ( $hud_wild, " + GetStatusString() + " )" : " ( $hud_tameness  " + tameness + "%, " + GetStatusString() + " )";
        }
        return Localization.instance.Localize(text);
    }

    private string GetStatusString()
    {
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return "$hud_tamefrightened";
        return IsHungry() ? "$hud_tamehungry" : (IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress");
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, string.Empty) : string.Empty;

    public void SetName(string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("SetName", name ?? string.Empty, ZNet.instance != null ? ZNet.instance.GetUID().ToString() : string.Empty);
    }

    private void RPC_SetName(long sender, string name, string authorId)
    {
        if (!m_nview.IsOwner() || !IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
        m_nview.GetZDO().Set(ZDOVars.s_tamedNameAuthor, authorId);
    }

    // ---- interaction ----
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || !IsTamed()) return false;
        if (alt && HaveSaddle() && m_saddle != null) return m_saddle.Interact(user, hold, alt);
        if (m_commandable)
        {
            Command(user, true);
            return true;
        }
        // A tamed creature that is not commandable gets nothing here: this stub returns false with
        // no effect or message, while in the game pressing E pets it.
        return false;
    }

    public void Command(Humanoid user, bool message = true)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = GetPlayer(characterID);
        if (player == null || m_monsterAI == null) return;
        if (m_monsterAI.GetFollowTarget() != null)
        {
            m_monsterAI.SetFollowTarget(null);
            m_nview.GetZDO().Set(ZDOVars.s_follow, string.Empty);
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.SetFollowTarget(player.gameObject);
            m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    private static Player GetPlayer(ZDOID characterID)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p.GetZDOID() == characterID) return p;
        return null;
    }

    /// <summary>Restores following the player named in the ZDO.</summary>
    private void UpdateSavedFollowTarget()
    {
        if (m_monsterAI == null || m_monsterAI.GetFollowTarget() != null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        string name = m_nview.GetZDO().GetString(ZDOVars.s_follow, string.Empty);
        if (string.IsNullOrEmpty(name)) return;
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p.GetPlayerName() == name) { m_monsterAI.SetFollowTarget(p.gameObject); return; }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || item == null || m_saddleItem == null || !IsTamed()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("HaveSaddle".GetStableHashCode(), false);

    private void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set("HaveSaddle".GetStableHashCode(), true);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }

    private void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);

    private void SetSaddle(bool enabled)
    {
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }
}
