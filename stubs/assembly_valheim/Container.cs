// Stand-in for the game's Container: a chest whose Inventory is saved to and loaded from its ZDO.
using System;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;

    private Inventory m_inventory;
    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_inUse;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;
    private string m_lastDataString = string.Empty;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<bool>("SetInUse", RPC_SetInUse);
            Load();
        }
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
        if (m_autoDestroyEmpty && m_nview != null && m_nview.IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0 && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid()) { m_inUse = inUse; return; }
        m_nview.InvokeRPC("SetInUse", inUse);
    }

    private void RPC_SetInUse(long sender, bool inUse)
    {
        m_inUse = inUse;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        Save();
    }

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items, string.Empty);
        if (string.IsNullOrEmpty(data) || data == m_lastDataString) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        m_lastDataString = data;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : string.Empty) + "\n[E] $piece_container_open");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var player = character as Player;
        if (player == null) return false;
        // This stub never reads m_checkGuardStone, so a chest inside a ward opens for anyone. In
        // the game, a container with that flag set refuses to open inside a guard stone's area for
        // a player who has no access to it.
        if (m_privacy == PrivacySetting.Private && m_piece != null && m_piece.GetCreator() != 0L && m_piece.GetCreator() != player.GetPlayerID()) return true;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
