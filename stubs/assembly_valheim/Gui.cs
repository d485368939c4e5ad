// Stand-in for the game's UI and input classes: MessageHud, Chat, Terminal/Console, Hud, EnemyHud,
// InventoryGui, Minimap, HotkeyBar, GameCamera, PlayerController, ZInput, ZCursor, Menu, TextInput,
// StoreGui, Raven, DamageText. Plain: no drawing; shown text is written to stdout.
using System;
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
        HUD = 3,
    }

    public static MessageHud instance { get; private set; }

    private string m_lastMessage = string.Empty;
    private float m_messageTimer;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (m_messageTimer > 0f) m_messageTimer -= Time.deltaTime;
    }

    /// <summary>Shows a message: writes it to stdout and keeps it on screen for 4 seconds.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyIfDuplicate = false, bool shortTimeout = false)
    {
        if (Hud.IsUserHidden()) return;
        text = Localization.instance.Localize(text);
        if (!notifyIfDuplicate && text == m_lastMessage && m_messageTimer > 0f) return;
        float duration = 4f;
        if (shortTimeout) duration *= 0.5f;
        m_lastMessage = text;
        m_messageTimer = duration;
        // The icon argument is ignored in this stub, while the game's message HUD shows the icon
        // beside top-left messages.
        System.Console.WriteLine("[" + type + "] " + text + (amount > 1 ? " x" + amount : string.Empty));
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        // playStinger is ignored and no sound plays in this stub, unlike the game, which can play
        // a short music stinger when a biome is found.
        System.Console.WriteLine("[Biome] " + Localization.instance.Localize(text));
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, Func<List<string>> optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            // isSecret, allowInDevBuild, optionsFetcher, alwaysRefreshTabOptions, remoteCommand
            // and onlyAdmin are dropped, so this stub has no tab completion and no admin-only
            // commands, both of which the game's terminal has.
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            m_action = action;
            commands[Command] = this;
        }

        public bool RunAction(ConsoleEventArgs args)
        {
            // Only the action runs here. IsCheat, IsNetwork and OnlyServer are stored but never
            // checked, so cheat commands run without the game's devcommands gate, and network
            // commands are never sent to a server.
            m_action?.Invoke(args);
            return true;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Runs one typed line: the first word names the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd)) cmd.RunAction(args);
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }

    public virtual void AddString(string text)
    {
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }

    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance { get; private set; }

    public TMP_InputField m_input;

    private bool m_focus;

    private void Awake()
    {
        instance = this;
        if (m_input == null) m_input = gameObject.AddComponent<TMP_InputField>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focus;

    /// <summary>Sends the typed line: a "/" line runs as a command, other text is said to everyone.</summary>
    private void InputText()
    {
        string text = m_input != null ? m_input.text : string.Empty;
        if (string.IsNullOrEmpty(text)) return;
        // In this stub, text that is not a command is only written locally, whereas the game's
        // chat sends it over the network so other players see it.
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else AddString((Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?") + ": " + text);
        if (m_input != null) m_input.text = string.Empty;
    }

    /// <summary>Types a line into the chat and sends it (as pressing Enter does).</summary>
    public void SendText(string text)
    {
        if (m_input == null) m_input = gameObject.AddComponent<TMP_InputField>();
        m_input.text = text;
        InputText();
    }
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !InventoryGui.IsVisible()) m_visible = !m_visible;
    }
}

public static class StoreGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    private bool m_visible;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
            // The container window opens: its title and grid.
            Inventory inv = container.GetInventory();
            if (inv != null) System.Console.WriteLine("[InventoryGui] " + Localization.instance.Localize(inv.GetName()) + " (" + inv.GetWidth() + "x" + inv.GetHeight() + ", " + inv.GetAllItems().Count + " item(s))");
        }
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    private void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        // Esc closes the window.
        if (Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        UpdateContainer(player);
    }

    /// <summary>Closes the container when it is gone or out of reach.</summary>
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > 10f) CloseContainer();
    }

    /// <summary>Selects a recipe and crafts it (what pressing the craft button does).</summary>
    public bool Craft(Player player, Recipe recipe)
    {
        m_craftRecipe = recipe;
        return DoCrafting(player);
    }

    private bool DoCrafting(Player player)
    {
        // Only the resources and the inventory room are checked. This stub needs no crafting
        // station nearby, unlike the game, which refuses a recipe when its station is not in
        // range.
        if (m_craftRecipe == null || player == null || m_craftRecipe.m_item == null) return false;
        Inventory inv = player.GetInventory();
        bool free = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free)
        {
            foreach (var req in m_craftRecipe.m_resources)
                if (req.m_resItem != null && inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        }
        var item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        item.m_stack = m_craftRecipe.m_amount;
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        if (!inv.CanAddItem(item, item.m_stack)) return false;
        if (!free)
            foreach (var req in m_craftRecipe.m_resources)
                if (req.m_resItem != null) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        inv.AddItem(item);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        return true;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        Icon3 = 3,
        Death = 4,
        Bed = 5,
        None = 8,
        Boss = 9,
        Player = 10,
    }

    public class PinData
    {
        public string m_name = string.Empty;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;

        public override string ToString() => m_type + " '" + m_name + "' at " + m_pos;
    }

    public static Minimap instance { get; private set; }

    public MapMode m_mode = MapMode.Small;

    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? string.Empty, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        foreach (var p in m_pins)
            if (p.m_name == name && Vector3.Distance(p.m_pos, pos) < 1f) return;
        AddPin(pos, type, name, true, false, 0L, default(PlatformUserID));
        if (showMap) m_mode = MapMode.Large;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public GameObject m_radialMenu;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    public TMP_Text m_hoverName;
    public Image m_crosshair;

    private bool m_userHidden;
    private float m_staminaFlashTimer;

    private void Awake()
    {
        instance = this;
        if (m_radialMenu == null) { m_radialMenu = new GameObject("RadialMenu"); m_radialMenu.SetActive(false); }
        if (m_gpRoot == null)
        {
            // The guardian power panel: the power's name and its cooldown (or ready) label.
            GameObject gp = new GameObject("GuardianPower");
            m_gpRoot = gp.AddComponent<RectTransform>();
            m_gpName = gp.AddComponent<TextMeshProUGUI>();
            m_gpCooldown = new GameObject("Cooldown").AddComponent<TextMeshProUGUI>();
            m_gpCooldown.transform.SetParent(gp.transform, false);
            gp.SetActive(false);
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.activeSelf;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateGuardianPower(player);
        // The bow draw argument is always 0 and UpdateCrosshair ignores it, so no draw progress is
        // shown, unlike the game's crosshair.
        UpdateCrosshair(player, 0f);
        if (m_staminaFlashTimer > 0f) m_staminaFlashTimer -= Time.deltaTime;
    }

    private void UpdateGuardianPower(Player player)
    {
        StatusEffect se;
        float cooldown;
        player.GetGuardianPowerHUD(out se, out cooldown);
        if (m_gpRoot != null) m_gpRoot.gameObject.SetActive(se != null);
        if (se == null) return;
        if (m_gpName != null) m_gpName.text = Localization.instance.Localize(se.m_name);
        if (m_gpCooldown != null) m_gpCooldown.text = cooldown > 0f ? Mathf.CeilToInt(cooldown) + "s" : Localization.instance.Localize("$hud_ready");
    }

    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        if (m_hoverName != null) m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : string.Empty;
        if (m_crosshair != null) m_crosshair.color = hoverable != null ? Color.yellow : Color.white;
    }

    public string GetHoverText() => m_hoverName != null ? m_hoverName.text : string.Empty;

    /// <summary>
    /// The timer is only counted down in Update. No stamina bar flashes in this stub, unlike the
    /// game's HUD.
    /// </summary>
    public void StaminaBarEmptyFlash() => m_staminaFlashTimer = 0.5f;
}

public class HotkeyBar : MonoBehaviour
{
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) player.UseHotbarItem(i + 1);
    }
}

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public TMP_Text m_name;
    }

    public static EnemyHud instance { get; private set; }

    public float m_maxShowDistance = 10f;

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var c in Character.GetAllCharacters())
            if (c != null && c != player && TestShow(c, true)) ShowHud(c, false);
        UpdateHuds(player, player.GetDoodadController() as Sadle, Time.deltaTime);
    }

    private bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (player == null || c.IsDead()) return false;
        if (c.IsBoss()) return true;
        return Vector3.Distance(player.transform.position, c.transform.position) < m_maxShowDistance;
    }

    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        var gui = new GameObject("EnemyHud " + c.m_name);
        // Only an empty object is made and m_name stays null, so no health bar, level stars or
        // name appear, which the game's enemy HUD draws.
        m_huds[c] = new HudData { m_character = c, m_ai = c.GetBaseAI(), m_gui = gui };
    }

    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        var remove = new List<Character>();
        foreach (var kv in m_huds)
        {
            if (kv.Key == null || kv.Key.IsDead() || !TestShow(kv.Key, true)) remove.Add(kv.Key);
        }
        foreach (var c in remove)
        {
            var hud = m_huds[c];
            m_huds.Remove(c);
            if (hud.m_gui != null) UnityEngine.Object.Destroy(hud.m_gui);
        }
    }

    public Character GetActiveBoss()
    {
        foreach (var kv in m_huds)
            if (kv.Key != null && kv.Key.IsBoss()) return kv.Key;
        return null;
    }

    public bool ShowingBossHud()
    {
        foreach (var kv in m_huds)
            if (kv.Key != null && kv.Key.IsBoss()) return true;
        return false;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    public float m_maxDistance = 6f;
    public float m_flyingDistance = 15f;
    public float m_distance = 4f;

    private bool m_mouseCapture;
    private float m_shake;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.deltaTime);
    }

    public void UpdateMouseCapture()
    {
        m_mouseCapture = !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !Minimap.IsOpen();
        ZCursor.LockState = m_mouseCapture ? CursorLockMode.Locked : CursorLockMode.None;
        ZCursor.Visible = !m_mouseCapture;
    }

    private void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 0f, m_maxDistance);
        // The camera is only moved behind the player and is never rotated, and m_shake never moves
        // it. The game's camera turns with mouse look and shakes.
        transform.position = p.transform.position + Vector3.up * 2f - p.transform.forward * m_distance;
        if (m_shake > 0f) m_shake = Mathf.Max(0f, m_shake - dt);
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) <= range) m_shake = Mathf.Max(m_shake, strength);
    }
}

public class PlayerController : MonoBehaviour
{
    private static float m_takeInputDelay;

    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    public static void SetTakeInputDelay(float delayInSeconds) => m_takeInputDelay = Mathf.Max(m_takeInputDelay, delayInSeconds);

    private void FixedUpdate()
    {
        if (m_takeInputDelay > 0f) m_takeInputDelay -= Time.deltaTime;
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput(false)) { m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); return; }
        // Fixed keys are read directly from Unity's Input, with no rebinding and no gamepad,
        // unlike the game's controller, which reads its own button bindings.
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) move += Vector3.back;
        if (Input.GetKey(KeyCode.A)) move += Vector3.left;
        if (Input.GetKey(KeyCode.D)) move += Vector3.right;
        bool attack = Input.GetMouseButtonDown(0);
        bool jump = Input.GetKeyDown(KeyCode.Space);
        bool run = Input.GetKey(KeyCode.LeftShift);
        bool block = Input.GetMouseButton(1);
        m_character.SetControls(move, attack, attack, false, false, block, block, jump, false, run, m_character.m_autoRun, false);
    }

    public bool TakeInput(bool look = false)
    {
        if (m_takeInputDelay > 0f) return false;
        return !InInventoryEtc() && !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) && !TextInput.IsVisible();
    }

    private bool InInventoryEtc() => InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible() || Hud.InRadial();
}

public static class ZInput
{
    private static readonly HashSet<string> s_reset = new HashSet<string>();
    public static float s_scroll;

    /// <summary>
    /// The names are stored but never read, so nothing is reset in this stub, unlike the game,
    /// which clears the named button's pressed state.
    /// </summary>
    public static void ResetButtonStatus(string name) => s_reset.Add(name);

    /// <summary>
    /// Returns whatever s_scroll holds, which this class never changes, rather than the mouse wheel
    /// movement the game reads.
    /// </summary>
    public static float GetMouseScrollWheel() => s_scroll;
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }

    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}

public class Raven : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public int m_priority;
        public string m_key = string.Empty;
        public string m_topic = string.Empty;
        public string m_label = string.Empty;
        public string m_text = string.Empty;
    }

    public static bool m_tutorialsEnabled = true;

    private static Raven m_instance;
    private static readonly List<RavenText> m_tempTexts = new List<RavenText>();

    public GameObject m_visual;
    public GameObject m_exclamation;
    public string m_name = "$raven_hugin";
    public float m_spawnDistance = 15f;
    public float m_longDialogVisibleTime = 10f;
    public float m_dialogVisibleTime = 7f;

    private RavenText m_currentText;
    private bool m_hasTalked;

    public static void AddTempText(string key, string topic, string text, string label, bool alwaysSpawn)
    {
        if (string.IsNullOrEmpty(key)) return;
        foreach (var t in m_tempTexts) if (t.m_key == key) return;
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_alwaysSpawn = alwaysSpawn });
    }

    private void Awake()
    {
        m_instance = this;
        if (m_visual == null) m_visual = new GameObject("RavenVisual");
        if (m_exclamation == null) m_exclamation = new GameObject("RavenExclamation");
        m_visual.SetActive(false);
        m_exclamation.SetActive(false);
        InvokeRepeating("CheckSpawn", 1f, 1f);
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void CheckSpawn()
    {
        Player p = Player.m_localPlayer;
        if (p == null || !m_tutorialsEnabled && (m_currentText == null || !m_currentText.m_alwaysSpawn)) { FlyAway(false); return; }
        if (m_currentText != null && m_visual.activeSelf && !m_hasTalked) return;
        RavenText best = null;
        foreach (var t in m_tempTexts)
            if (!p.HaveSeenTutorial(t.m_key) && (m_tutorialsEnabled || t.m_alwaysSpawn) && (best == null || t.m_priority > best.m_priority)) best = t;
        // Once he has spoken, Hugin brings the next text or flies away.
        if (best != null) Spawn(best, false);
        else if (m_hasTalked) FlyAway(false);
    }

    private bool Spawn(RavenText text, bool forceTeleport)
    {
        m_currentText = text;
        m_hasTalked = false;
        m_visual.SetActive(true);
        m_exclamation.SetActive(true);
        Player p = Player.m_localPlayer;
        if (p != null) transform.position = p.transform.position + p.transform.forward * 3f;
        return true;
    }

    private void FlyAway(bool forceTeleport = false)
    {
        m_visual.SetActive(false);
        m_exclamation.SetActive(false);
        m_currentText = null;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => m_currentText == null ? string.Empty : Localization.instance.Localize(m_name + "\n[E] $raven_interact");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_currentText == null) return false;
        Talk();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void Talk()
    {
        if (m_currentText == null) return;
        Say(m_currentText.m_topic + ": " + m_currentText.m_text, true, false, true);
        m_hasTalked = true;
        m_exclamation.SetActive(false);
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            p.SetSeenTutorial(m_currentText.m_key);
            if (!string.IsNullOrEmpty(m_currentText.m_label)) p.AddKnownText(m_currentText.m_label, m_currentText.m_text);
        }
        m_tempTexts.Remove(m_currentText);
    }

    private void Say(string text, bool longTimeout, bool large, bool important)
    {
        float visible = longTimeout ? m_longDialogVisibleTime : m_dialogVisibleTime;
        // The speech is only printed, with its visible time, while the game shows it as dialog
        // text above the raven.
        System.Console.WriteLine("[Raven " + (int)visible + "s] " + Localization.instance.Localize(text));
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        Blocked,
        Bonus,
    }

    private class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public TMP_Text m_textField;
        public bool m_shown;
    }

    public static DamageText instance { get; private set; }

    public float m_textDuration = 1.5f;

    private List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        // A new text is drawn from the next frame on: written once, with its size, style and colour.
        foreach (WorldTextInstance t in m_worldTexts)
        {
            if (t.m_shown || t.m_textField == null) continue;
            t.m_shown = true;
            Color c = t.m_textField.color;
            System.Console.WriteLine("[DamageText] " + t.m_textField.text + " size " + t.m_textField.fontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (t.m_textField.fontStyle == FontStyles.Bold ? " bold" : string.Empty)
                + " #" + Mathf.RoundToInt(c.r * 255f).ToString("X2") + Mathf.RoundToInt(c.g * 255f).ToString("X2") + Mathf.RoundToInt(c.b * 255f).ToString("X2"));
        }
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            m_worldTexts[i].m_timer += Time.deltaTime;
            if (m_worldTexts[i].m_timer > m_textDuration)
            {
                if (m_worldTexts[i].m_gui != null) UnityEngine.Object.Destroy(m_worldTexts[i].m_gui);
                m_worldTexts.RemoveAt(i);
            }
        }
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = TextType.Normal;
        switch (type)
        {
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant: t = TextType.Resistant; break;
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyWeak: t = TextType.Weak; break;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: t = TextType.Immune; break;
        }
        ShowText(t, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        float distance = Player.m_localPlayer != null ? Vector3.Distance(Player.m_localPlayer.transform.position, pos) : 0f;
        AddInworldText(type, pos, distance, Mathf.CeilToInt(dmg).ToString(), player);
    }

    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        var gui = new GameObject("DamageText");
        var field = gui.AddComponent<TextMeshProUGUI>();
        field.text = text;
        // type, distance and mySelf are ignored, so every text keeps its default size and colour
        // and neither rises nor fades, unlike the game, which styles damage numbers by type and
        // distance.
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = gui, m_textField = field });
    }
}
