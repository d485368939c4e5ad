/*
 * Runs a radial command wheel for companions. Update opens and closes it on U or a configured key,
 * keeps it shut while chat, menus, inventory, the game's own radial menu or the guidebook are up,
 * and turns mouse angle, arrow, digit and confirm keys into a slot index 0–7. Select sends that
 * index to the current page's handler, which either switches page or sends commands through
 * CompanionNet to the companions that Targets picks from the current scope. OnGUI draws the same
 * eight slots from per-page label and glyph arrays. Three Harmony postfixes block the player's
 * input while the wheel or guidebook is open.
 */
using System.Collections.Generic;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate;

/// <summary>Toggleable radial command wheel for companions. Vanilla water/build wheels remain untouched.</summary>
internal sealed class CommandWheel : MonoBehaviour
{
    /// <summary>
    /// Any exception while reading the HUD is swallowed and counts as "not active", so a missing or
    /// torn-down HUD never blocks the wheel.
    /// </summary>
    private static bool IsVanillaRadialActive()
    {
        try
        {
            return Hud.instance != null && Hud.instance.m_radialMenu != null && Hud.instance.m_radialMenu.gameObject.activeSelf;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Static so the Harmony postfixes below can read it without an instance; only Open and Close
    /// change it.
    /// </summary>
    internal static bool IsOpen { get; private set; }
    /// <summary>
    /// Unscaled-time deadline that Open resets to zero and that Close and digit or confirm
    /// selection push 0.35 s ahead; it is public for other classes to read.
    /// </summary>
    internal static float s_suppressHotbarUntil;
    private WheelPage page;
    private CommandScope scope;
    /// <summary>
    /// -1 means no slot is highlighted; confirm keys are ignored until mouse, arrows or a digit set
    /// it to 0–7.
    /// </summary>
    private int selected = -1;
    /// <summary>
    /// Group number used when scope is SelectedGroup; Open seeds it from the locked target, or from
    /// 0 when there is none.
    /// </summary>
    private int selectedGroup;
    /// <summary>
    /// Snapshot of the selected companion taken at Open, so commands keep going to it even if the
    /// live selection changes while the wheel is up.
    /// </summary>
    private Character lockedTarget;
    /// <summary>
    /// Screen centre in GUI coordinates (y grows downward), shared by the mouse-angle maths in
    /// Update and the layout in OnGUI.
    /// </summary>
    private Vector2 center;
    private bool previousCursorVisible;
    private CursorLockMode previousLockMode;
    /// <summary>
    /// Every page has exactly eight entries, one per wheel slot, and the Select handlers act on
    /// hard-coded positions, so reordering an entry means changing its handler too. These arrays go
    /// through ModLanguage.Array before they are shown.
    /// </summary>
    private static readonly string[] Main = { "Órdenes", "Conducta", "Formación", "Grupo y alcance", "Atributos", "Montar", "Reunir", "Cerrar" };
    private static readonly string[] Orders = { "Sígueme", "Quédate", "Ve allí", "Ataca", "Protege", "A casa", "Patrulla", "Volver" };
    private static readonly string[] Behavior = { "Pasivo", "Huir", "Defensivo", "Neutral", "Agresivo", "Cancela ataque", "Volver", "Cerrar" };
    private static readonly string[] Formation = { "Libre", "Cuña", "Línea", "Círculo", "Cerca 3 m", "Media 7 m", "Lejos 12 m", "Volver" };
    private static readonly string[] Groups = { "Sólo este", "Cercanos", "Mi grupo", "Sin grupo", "Grupo 1", "Grupo 2", "Más grupos", "Volver" };
    private static readonly string[] MoreGroups = { "Grupo 3", "Grupo 4", "Grupo 5", "Grupo 6", "Grupo 7", "Grupo 8", "Volver", "Cerrar" };
    private static readonly string[] Stats = { "Salud +", "Resistencia +", "Daño +", "Defensa +", "Velocidad +", "Alimento +", "Volver", "Cerrar" };

    /// <summary>
    /// Glyph arrays line up with the label arrays of the same page by index and are shown
    /// untranslated.
    /// </summary>
    private static readonly string[] MainGlyphs = { "⚔️", "🛡️", "🔺", "🚩", "⭐", "🐎", "📯", "✕" };
    private static readonly string[] OrderGlyphs = { "👟", "🛑", "📍", "⚔️", "🛡️", "🏠", "🧭", "↩️" };
    private static readonly string[] BehaviorGlyphs = { "🕊️", "💨", "🛡️", "⚖️", "🔥", "🛑", "↩️", "✕" };
    private static readonly string[] FormationGlyphs = { "🌀", "🔺", "➖", "⭕", "1️⃣", "2️⃣", "3️⃣", "↩️" };
    private static readonly string[] GroupGlyphs = { "🎯", "👥", "⭐", "⚪", "1️⃣", "2️⃣", "➡️", "↩️" };
    private static readonly string[] MoreGroupGlyphs = { "3️⃣", "4️⃣", "5️⃣", "6️⃣", "7️⃣", "8️⃣", "↩️", "✕" };
    private static readonly string[] StatGlyphs = { "❤️", "⚡", "🗡️", "🛡️", "👟", "🥩", "↩️", "✕" };

    /// <summary>
    /// Returns true as soon as any text field, chat, console, non-idle map, menu, store, inventory,
    /// the game's own radial menu or the guidebook is showing. Update closes the wheel in that case
    /// and does not react to its hotkey.
    /// </summary>
    public static bool IsTypingOrUiActive()
    {
        if (TextInput.IsVisible()) return true;
        if (Chat.instance != null && (Chat.instance.HasFocus() || (Chat.instance.m_input != null && Chat.instance.m_input.isFocused))) return true;
        if (Console.IsVisible()) return true;
        if (Minimap.IsOpen() && Minimap.instance != null && Minimap.instance.m_mode != Minimap.MapMode.None) return true;
        if (Menu.IsVisible()) return true;
        if (StoreGui.IsVisible()) return true;
        if (InventoryGui.IsVisible()) return true;
        if (IsVanillaRadialActive()) return true;
        if (TameMateGuidebook.IsOpen) return true;
        
        return false;
    }

    private void Update()
    {
        // Without a local player every handler would dereference null, so the wheel is shut. Close
        // returns at once when it is already shut.
        if (!Player.m_localPlayer) { Close(); return; }
        
        if (IsTypingOrUiActive())
        {
            if (IsOpen) Close();
            return;
        }

        // U is hard-wired and the configured key is an extra trigger. Pressing either while open
        // closes, and opening is refused while the game's own radial is up.
        if (((Input.GetKeyDown(KeyCode.U)) || (TameMateConfig.WheelKey != null && TameMateConfig.WheelKey.Value.IsDown())) && !InventoryGui.IsVisible())
        {
            if (IsOpen) { Close(); return; }
            if (!IsVanillaRadialActive()) { Open(); return; }
        }
        if (!IsOpen) return;

        // Re-applied every frame while open, holding back character input for a short delay and
        // keeping the pointer unlocked and visible the whole time.
        Character.SetTakeInputDelay(0.15f);
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;

        // Converts the mouse position to GUI space (y down) relative to centre. Within 42 px of
        // centre the previous selection is kept, so a still mouse near the middle picks nothing
        // new.
        var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) - center;
        if (mouse.magnitude > 42f)
        {
            // Adding 90° makes straight up zero degrees, matching OnGUI, which puts slot i at
            // i*45-90°. Example: mouse directly right gives atan2 = 0, then 90°, 90/45 = 2, so
            // slot 2, drawn at 0° on the right. Just left of up at 350° rounds to 8, and % 8 wraps
            // it to slot 0.
            var mouseAngle = Mathf.Atan2(mouse.y, mouse.x) * Mathf.Rad2Deg + 90f;
            if (mouseAngle < 0f) mouseAngle += 360f;
            selected = Mathf.RoundToInt(mouseAngle / 45f) % 8;
        }

        if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.UpArrow)) StepSelection(-1);
        if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.DownArrow)) StepSelection(1);

        // Digit keys 1–8 pick slot 0–7 and act at once, skipping the confirm step. The hotbar
        // buttons are reset, swallowing any exception, and the suppression deadline is pushed 0.35
        // s ahead.
        for (var i = 0; i < 8; i++)
        {
            if (!Input.GetKeyDown(KeyCode.Alpha1 + i)) continue;
            s_suppressHotbarUntil = Time.unscaledTime + 0.35f;
            try
            {
                for (var h = 1; h <= 8; h++) { ZInput.ResetButtonStatus("Hotbar" + h); ZInput.ResetButtonStatus("Hotbar" + h + "Alt"); }
            }
            catch { }
            selected = i;
            Select(selected);
            return;
        }
        // Right click and Enter confirm only once a slot is highlighted. The early return keeps
        // Escape from also closing on the frame an item is chosen.
        if ((Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && selected >= 0) { s_suppressHotbarUntil = Time.unscaledTime + 0.35f; Select(selected); return; }
        if (Input.GetKeyDown(KeyCode.Escape)) Close();
    }
    private void StepSelection(int direction)
    {
        // From "nothing selected" the first step lands on slot 0 going forward or slot 7 going
        // back. After that, adding 8 keeps the modulo positive, so 0 stepping -1 gives (0-1+8)%8 =
        // 7.
        if (selected < 0) { selected = direction > 0 ? 0 : 7; return; }
        selected = (selected + direction + 8) % 8;
    }
    private void Open()
    {
        // With a companion selected the wheel starts in Individual scope on that companion's
        // group. Otherwise it starts in Nearby scope with group 0. The cursor state is saved here
        // so Close can put it back.
        IsOpen = true; s_suppressHotbarUntil = 0f; lockedTarget = CompanionRuntime.Selected; page = WheelPage.Main; scope = lockedTarget ? CommandScope.Individual : CommandScope.Nearby;
        selectedGroup = lockedTarget ? CompanionState.Group(lockedTarget) : 0; selected = -1; previousCursorVisible = Cursor.visible; previousLockMode = Cursor.lockState;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true; center = new Vector2(Screen.width * .5f, Screen.height * .5f);
        TameMateRavenAdvice.TriggerWheelHotbarAdvice();
    }
    private void Close()
    {
        // The guard lets Update, OnDisable and the Select handlers all call Close without
        // restoring the cursor twice or resetting state on a wheel that is already shut.
        if (!IsOpen) return; IsOpen = false;
        // Pushes the suppression deadline and clears the hotbar buttons, swallowing any exception,
        // so the key or click that closed the wheel is reset in the game's input layer.
        s_suppressHotbarUntil = Time.unscaledTime + 0.35f;
        try
        {
            for (var i = 1; i <= 8; i++) { ZInput.ResetButtonStatus("Hotbar" + i); ZInput.ResetButtonStatus("Hotbar" + i + "Alt"); }
        }
        catch { }
        selected = -1; lockedTarget = null;
        Cursor.visible = previousCursorVisible; Cursor.lockState = previousLockMode;
    }
    private void OnDisable() { Close(); }
    /// <summary>
    /// Every page handler gets the raw slot index 0–7 and decides on its own whether to change
    /// page, act and close, or stay open.
    /// </summary>
    private void Select(int index)
    {
        switch (page)
        {
            case WheelPage.Main: SelectMain(index); break;
            case WheelPage.Orders: SelectOrder(index); break;
            case WheelPage.Behavior: SelectBehavior(index); break;
            case WheelPage.Formation: SelectFormation(index); break;
            case WheelPage.Groups: SelectGroup(index); break;
            case WheelPage.MoreGroups: SelectMoreGroup(index); break;
            case WheelPage.Stats: SelectStat(index); break;
        }
    }
    private void SelectMain(int index)
    {
        // Slots 0–3 go to a sub-page by casting index+1 to WheelPage, so this needs those four
        // pages declared right after Main in the same order as the Main labels.
        if (index <= 3) { page = (WheelPage)(index + 1); selected = -1; return; }
        if (index == 4) { page = WheelPage.Stats; selected = -1; return; }
        // Mount uses the current target. The whistle plays only when Mount reports success, and
        // the wheel closes either way.
        if (index == 5)
        {
            var target = CurrentTarget();
            if (!target || !VirtualMount.Mount(target))
            {
                Notify(ModLanguage.Text("Esta criatura no puede montarse"));
            }
            else
            {
                // The whistle only sounds once the mount request is accepted.
                // A rejected target remains silent.
                WhistleAudio.Emit(WhistleKind.Generic);
            }
            Close();
            return;
        }
        // Gather sends Follow with the Regroup whistle to every companion in scope, then calls
        // RescueStrandedCompanions for the local player. Any slot past 6, here only Close, falls
        // through to Close.
        if (index == 6) { ApplyOrder(CompanionOrder.Follow, WhistleKind.Regroup, Player.m_localPlayer.transform.position, ModLanguage.Text("Reunir: seguir hasta cambiar de orden")); CompanionTeleport.RescueStrandedCompanions(Player.m_localPlayer); Close(); return; }
        Close();
    }
    private void SelectOrder(int index)
    {
        if (index == 7) { page = WheelPage.Main; selected = -1; return; }
        // The look point is worked out once before the switch. Stay, Go there, Attack and Patrol
        // send it as is; ApplyOrder replaces it for Follow, Guard and Home.
        var order = CompanionOrder.Follow; var whistle = WhistleKind.Generic; var point = LookPoint();
        // The notification label comes from the translated Orders array at the same slot index, so
        // its text follows the slot that was pressed.
        var label = ModLanguage.Array(Orders)[index];
        switch (index)
        {
            case 0: order = CompanionOrder.Follow; whistle = WhistleKind.Follow; point = Player.m_localPlayer.transform.position; break;
            case 1: order = CompanionOrder.Stay; whistle = WhistleKind.Stay; break;
            case 2: order = CompanionOrder.MoveTo; whistle = WhistleKind.Move; break;
            case 3: order = CompanionOrder.Attack; whistle = WhistleKind.Attack; break;
            case 4: order = CompanionOrder.Guard; whistle = WhistleKind.Stay; break;
            case 5: order = CompanionOrder.Home; whistle = WhistleKind.Regroup; break;
            case 6: order = CompanionOrder.Patrol; whistle = WhistleKind.Move; break;
        }
        ApplyOrder(order, whistle, point, label); Close();
    }
    private void SelectBehavior(int index)
    {
        if (index == 6) { page = WheelPage.Main; selected = -1; return; }
        if (index == 7) { Close(); return; }
        var targets = Targets();
        // Each target keeps its current order and its stored target point. Only the stance
        // changes.
        foreach (var t in targets)
        {
            // Slot 5 cancels attacks instead of setting a stance. Slots 0–4 are cast straight to
            // CompanionStance, so their order must match that enum.
            if (index == 5) CompanionNet.CancelAttack(t);
            else
            {
                var stance = index == 5 ? CompanionState.Stance(t) : (CompanionStance)index;
                var order = index == 5 ? CompanionOrder.Follow : CompanionState.Order(t);
                var point = index == 5 ? Player.m_localPlayer.transform.position : CompanionState.Target(t);
                CompanionNet.Command(t, order, stance, point);
            }
        }
        // The whistle plays only if at least one companion was reached, but the notification
        // always shows the count, including "(0)".
        if (targets.Count > 0) WhistleAudio.Emit(index == 5 ? WhistleKind.Stop : WhistleKind.Generic);
        Notify(ModLanguage.Array(Behavior)[index] + " (" + targets.Count + ")"); Close();
    }
    private void SelectFormation(int index)
    {
        if (index == 7) { page = WheelPage.Main; selected = -1; return; }
        var targets = Targets();
        foreach (var t in targets)
        {
            // Slots 0–3 change only the formation shape and keep each companion's follow distance.
            // Slots 4–6 keep the shape and set distance to 3, 7 or 12 m. Example: slot 5 keeps the
            // current formation and sends 7 m.
            var formation = index <= 3 ? (CompanionFormation)index : CompanionState.Formation(t);
            var distance = index == 4 ? 3f : index == 5 ? 7f : index == 6 ? 12f : CompanionState.FollowDistance(t);
            CompanionNet.SetFormation(t, formation, distance);
        }
        if (targets.Count > 0) WhistleAudio.Emit(WhistleKind.Generic);
        Notify(ModLanguage.Array(Formation)[index] + " (" + targets.Count + ")"); Close();
    }
    private void SelectGroup(int index)
    {
        // The scope slots return to Main without closing, so the next choice on Main is sent with
        // the new scope.
        if (index == 0) { scope = CommandScope.Individual; Notify(ModLanguage.Text("Alcance: sólo este compañero")); page = WheelPage.Main; return; }
        if (index == 1) { scope = CommandScope.Nearby; Notify(ModLanguage.Text("Alcance: compañeros cercanos")); page = WheelPage.Main; return; }
        // "My group" takes the group of the current target if there is one. Otherwise it keeps the
        // previous selectedGroup.
        if (index == 2) { selectedGroup = CurrentTarget() ? CompanionState.Group(CurrentTarget()) : selectedGroup; scope = CommandScope.SelectedGroup; Notify(string.Format(ModLanguage.Text("Alcance: grupo {0}"), selectedGroup)); page = WheelPage.Main; return; }
        // Slots 3–5 put the target into group 0, 1 or 2. Slot 6 opens groups 3–8, and slot 7 goes
        // back to Main.
        if (index == 3) { AssignGroup(0); return; }
        if (index == 4) { AssignGroup(1); return; }
        if (index == 5) { AssignGroup(2); return; }
        if (index == 6) { page = WheelPage.MoreGroups; selected = -1; return; }
        page = WheelPage.Main; selected = -1;
    }
    private void SelectMoreGroup(int index)
    {
        // Slots 0–5 map to groups 3–8. Example: slot 2 gives group 5.
        if (index <= 5) { AssignGroup(index + 3); return; }
        if (index == 6) { page = WheelPage.Groups; selected = -1; return; }
        Close();
    }
    /// <summary>
    /// Needs a target. On success it also points the scope at the new group, so the next command
    /// goes to that whole group, and the wheel stays open on Main.
    /// </summary>
    private void AssignGroup(int group)
    {
        var target = CurrentTarget();
        if (!target) { Notify(ModLanguage.Text("Apunta a un compañero para asignarlo")); page = WheelPage.Main; return; }
        CompanionNet.SetGroup(target, group); selectedGroup = group; scope = CommandScope.SelectedGroup;
        Notify(string.Format(ModLanguage.Text("{0}: grupo {1}"), target.GetHoverName(), group)); page = WheelPage.Main;
    }
    /// <summary>
    /// The Stats page stays open after spending, so several points can be spent in a row. Slots 0–5
    /// are cast to CompanionStat and must match that enum's order.
    /// </summary>
    private void SelectStat(int index)
    {
        if (index == 6) { page = WheelPage.Main; selected = -1; return; }
        if (index == 7) { Close(); return; }
        var target = CurrentTarget();
        if (!target) { Notify(ModLanguage.Text("Apunta a un compañero antes de abrir la rueda")); page = WheelPage.Main; selected = -1; return; }
        // Points are checked against local state before a Spend request is sent, and the message
        // says "solicitado" rather than confirming the increase.
        if (CompanionState.Points(target) <= 0) { Notify(target.GetHoverName() + ModLanguage.Text(": no tiene puntos disponibles")); selected = -1; return; }
        CompanionNet.Spend(target, (CompanionStat)index);
        Notify(target.GetHoverName() + ": " + ModLanguage.Array(Stats)[index] + ModLanguage.Text(" solicitado"));
        selected = -1;
    }
    /// <summary>
    /// Each target keeps its own stance. Follow and Guard use the target's own position and Home
    /// uses its stored home, whatever point was passed in.
    /// </summary>
    private void ApplyOrder(CompanionOrder order, WhistleKind whistle, Vector3 point, string label)
    {
        var targets = Targets();
        foreach (var target in targets)
        {
            var p = point;
            if (order == CompanionOrder.Follow) p = target.transform.position;
            if (order == CompanionOrder.Home) p = CompanionState.Home(target);
            if (order == CompanionOrder.Guard) p = target.transform.position;
            CompanionNet.Command(target, order, CompanionState.Stance(target), p);
        }
        if (targets.Count > 0) WhistleAudio.Emit(whistle);
        Notify(label + " (" + targets.Count + ")");
    }
    /// <summary>
    /// Individual gives a list of one, or an empty list with no target. Group scope asks
    /// CompanionRuntime.Nearby for selectedGroup within the configured range, and Nearby scope
    /// passes -1 in place of a group number.
    /// </summary>
    private List<Character> Targets()
    {
        var current = CurrentTarget();
        if (scope == CommandScope.Individual) return current ? new List<Character> { current } : new List<Character>();
        if (scope == CommandScope.SelectedGroup) return CompanionRuntime.Nearby(TameMateConfig.CommandRange.Value, selectedGroup);
        return CompanionRuntime.Nearby(TameMateConfig.CommandRange.Value, -1);
    }
    /// <summary>
    /// The locked target wins while it exists. Unity's bool test also fails for a destroyed object,
    /// which makes it fall back to the live selection.
    /// </summary>
    private Character CurrentTarget() => lockedTarget ? lockedTarget : CompanionRuntime.Selected;
    private static Vector3 LookPoint()
    {
        // Casts up to 100 m along the camera on all layers, ignoring triggers. With no camera or
        // no hit, it uses a point 10 m ahead of the player.
        if (GameCamera.instance && Physics.Raycast(GameCamera.instance.transform.position,
            GameCamera.instance.transform.forward, out var hit, 100f, ~0, QueryTriggerInteraction.Ignore)) return hit.point;
        return Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 10f;
    }
    private static void Notify(string message)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "TameMate: " + message);
    }
    private string[] Labels()
    {
        switch (page)
        {
            case WheelPage.Orders: return ModLanguage.Array(Orders);
            case WheelPage.Behavior: return ModLanguage.Array(Behavior);
            case WheelPage.Formation: return ModLanguage.Array(Formation);
            case WheelPage.Groups: return ModLanguage.Array(Groups);
            case WheelPage.MoreGroups: return ModLanguage.Array(MoreGroups);
            case WheelPage.Stats: return ModLanguage.Array(Stats);
            default: return ModLanguage.Array(Main);
        }
    }
    private string[] Glyphs()
    {
        switch (page)
        {
            case WheelPage.Orders: return OrderGlyphs;
            case WheelPage.Behavior: return BehaviorGlyphs;
            case WheelPage.Formation: return FormationGlyphs;
            case WheelPage.Groups: return GroupGlyphs;
            case WheelPage.MoreGroups: return MoreGroupGlyphs;
            case WheelPage.Stats: return StatGlyphs;
            default: return MainGlyphs;
        }
    }
    private void OnGUI()
    {
        if (!IsOpen) return;
        EnsureStyles();
        var labels = Labels();
        var glyphs = Glyphs();
        for (var i = 0; i < labels.Length; i++)
        {
            // Slot i sits at i*45-90°, so slot 0 is at the top and slots go clockwise in GUI
            // space, matching the angle used in Update. Each 136×64 medallion is centred on a 168
            // px radius.
            var angle = (i * 45f - 90f) * Mathf.Deg2Rad;
            var p = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 168f;
            var rect = new Rect(p.x - 68f, p.y - 32f, 136f, 64f);
            var style = i == selected ? s_medallionSelectedStyle : s_medallionStyle;
            // A bullet stands in if a page has more labels than glyphs, so the index never runs
            // past the glyph array.
            var glyph = i < glyphs.Length ? glyphs[i] : "•";
            var content = glyph + " <b>" + DynamicLabel(labels[i], i) + "</b>";
            GUI.Box(rect, content, style);
            
            var pillRect = new Rect(rect.x + 4f, rect.y + 4f, 20f, 18f);
            // The small badge shows i+1, the digit key that picks that slot in Update.
            GUI.Box(pillRect, (i + 1).ToString(), s_pillStyle);
        }
        var target = CurrentTarget();
        var name = target ? target.GetHoverName() : ModLanguage.Text("Compañeros");
        var scopeName = scope == CommandScope.Individual ? ModLanguage.Text("Sólo este") : scope == CommandScope.Nearby ? ModLanguage.Text("Cercanos") : ModLanguage.Text("Grupo ") + selectedGroup;
        // The centre panel shows stat totals on the Stats page. With a target on other pages it
        // shows page, scope, level, stance and order. Without a target it shows page, scope and
        // the readiness summary instead.
        var stats = page == WheelPage.Stats ? StatSummary(target) : target
            ? string.Format(ModLanguage.Text("<color=#FFD54F>{0} · {1}</color>\nNv. {2} · {3} · {4}"), PageTitle(), scopeName, CompanionState.Level(target), CompanionState.Stance(target), CompanionState.Order(target))
            : "<color=#FFD54F>" + PageTitle() + " · " + scopeName + "</color>\n" + BiomeReadinessEngine.GetReadinessShortSummary();
        GUI.Box(new Rect(center.x - 130f, center.y - 74f, 260f, 148f), "<size=15><b>" + name + "</b></size>\n" + stats + ModLanguage.Text("\n<size=11><color=#B0BEC5>Ratón / Flechas: elegir · Enter / Clic Der: confirmar\nU / Esc: cerrar</color></size>"), s_centerStyle);
    }
    /// <summary>
    /// Only on the Stats page, for slots 0–5 and with a target, the label is swapped for the
    /// current bonus. Each point of rank gives 5% health, 5% stamina, 3% damage, 2% defense, 1%
    /// speed and 4% food; example: damage rank 4 shows +12%.
    /// </summary>
    private string DynamicLabel(string label, int index)
    {
        var target = CurrentTarget();
        if (page != WheelPage.Stats || index >= 6 || !target) return label;
        var stat = (CompanionStat)index;
        var rank = CompanionState.Stat(target, stat);
        switch (stat)
        {
            case CompanionStat.Health: return string.Format(ModLanguage.Text("Salud +{0}%"), rank * 5);
            case CompanionStat.Stamina: return string.Format(ModLanguage.Text("Aguante +{0}%"), rank * 5);
            case CompanionStat.Damage: return string.Format(ModLanguage.Text("Daño +{0}%"), rank * 3);
            case CompanionStat.Defense: return string.Format(ModLanguage.Text("Defensa +{0}%"), rank * 2);
            case CompanionStat.Speed: return string.Format(ModLanguage.Text("Velocidad +{0}%"), rank);
            case CompanionStat.Food: return string.Format(ModLanguage.Text("Alimento +{0}%"), rank * 4);
        }
        return label ?? "";
    }
    /// <summary>
    /// Uses the same per-rank multipliers as DynamicLabel, so changing a rate in one place means
    /// changing it in the other.
    /// </summary>
    private static string StatSummary(Character target)
    {
        if (!target) return ModLanguage.Text("Atributos · sin compañero seleccionado");
        var health = CompanionState.Stat(target, CompanionStat.Health) * 5;
        var stamina = CompanionState.Stat(target, CompanionStat.Stamina) * 5;
        var damage = CompanionState.Stat(target, CompanionStat.Damage) * 3;
        var defense = CompanionState.Stat(target, CompanionStat.Defense) * 2;
        var speed = CompanionState.Stat(target, CompanionStat.Speed);
        var food = CompanionState.Stat(target, CompanionStat.Food) * 4;
        return string.Format(ModLanguage.Text("Nv. {0} · Puntos disponibles: <color=#69F0AE>{1}</color>\nHP +{2}% · Estamina +{3}% · Daño +{4}%\nDefensa +{5}% · Vel +{6}% · Alimento +{7}%"), CompanionState.Level(target), CompanionState.Points(target), health, stamina, damage, defense, speed, food);
    }
    private string PageTitle()
    {
        // Groups and MoreGroups share one title, so both group pages read the same in the centre
        // panel.
        switch (page) { case WheelPage.Orders: return ModLanguage.Text("Órdenes"); case WheelPage.Behavior: return ModLanguage.Text("Conducta"); case WheelPage.Formation: return ModLanguage.Text("Formación"); case WheelPage.Groups: case WheelPage.MoreGroups: return ModLanguage.Text("Grupos"); case WheelPage.Stats: return ModLanguage.Text("Atributos"); default: return ModLanguage.Text("Comandos"); }
    }

    /// <summary>
    /// Styles and textures are static and built once by EnsureStyles, then shared by every instance
    /// for the life of the process.
    /// </summary>
    private static GUIStyle s_medallionStyle;
    private static GUIStyle s_medallionSelectedStyle;
    private static GUIStyle s_centerStyle;
    private static GUIStyle s_pillStyle;
    private static Texture2D s_medallionTex;
    private static Texture2D s_medallionSelectedTex;
    private static Texture2D s_centerTex;
    private static Texture2D s_pillTex;

    /// <summary>
    /// dx and dy are the distances to the nearest vertical and horizontal edge, so all four corners
    /// are handled by one test. Inside a corner square the pixel's distance from the arc centre
    /// (radius, radius) decides: outside the radius is transparent, within borderWidth of it is
    /// border, and the rest is fill. Example with radius 14 and border 2: (4,4) is 14.14 away, so
    /// transparent; (5,5) is 12.73 away, so border.
    /// </summary>
    private static Texture2D CreateRoundedTexture(int width, int height, Color bgColor, Color borderColor, int borderWidth, int cornerRadius)
    {
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        var empty = new Color(0, 0, 0, 0);
        
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Check corners
                var dx = Mathf.Min(x, width - 1 - x);
                var dy = Mathf.Min(y, height - 1 - y);
                
                if (dx < cornerRadius && dy < cornerRadius)
                {
                    var dist = Vector2.Distance(new Vector2(dx, dy), new Vector2(cornerRadius, cornerRadius));
                    if (dist > cornerRadius)
                    {
                        tex.SetPixel(x, y, empty);
                    }
                    else if (dist > cornerRadius - borderWidth)
                    {
                        tex.SetPixel(x, y, borderColor);
                    }
                    else
                    {
                        tex.SetPixel(x, y, bgColor);
                    }
                }
                else if (dx < borderWidth || dy < borderWidth)
                {
                    tex.SetPixel(x, y, borderColor);
                }
                else
                {
                    tex.SetPixel(x, y, bgColor);
                }
            }
        }
        // Apply uploads the SetPixel writes to the GPU; without it the styles would draw the
        // texture's initial contents.
        tex.Apply();
        return tex;
    }

    private void EnsureStyles()
    {
        // The null check on the first style makes this a one-time build. It runs from OnGUI
        // because GUI.skin can only be read inside OnGUI.
        if (s_medallionStyle != null) return;

        s_medallionTex = CreateRoundedTexture(136, 64, new Color(0.07f, 0.09f, 0.12f, 0.92f), new Color(0.55f, 0.45f, 0.22f, 0.85f), 2, 14);
        s_medallionSelectedTex = CreateRoundedTexture(136, 64, new Color(0.24f, 0.18f, 0.06f, 0.96f), new Color(1f, 0.82f, 0.25f, 1f), 3, 14);
        s_centerTex = CreateRoundedTexture(260, 148, new Color(0.06f, 0.08f, 0.1f, 0.95f), new Color(0.65f, 0.52f, 0.25f, 0.9f), 2, 16);
        s_pillTex = CreateRoundedTexture(20, 18, new Color(0.85f, 0.65f, 0.15f, 0.95f), new Color(1f, 0.9f, 0.4f, 1f), 1, 5);

        s_medallionStyle = new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 12,
            fontStyle = FontStyle.Normal,
            wordWrap = true,
            richText = true
        };
        s_medallionStyle.normal.background = s_medallionTex;
        s_medallionStyle.normal.textColor = new Color(0.92f, 0.92f, 0.92f);

        // The selected style copies the normal medallion settings and only changes size, weight,
        // background and text colour.
        s_medallionSelectedStyle = new GUIStyle(s_medallionStyle)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold
        };
        s_medallionSelectedStyle.normal.background = s_medallionSelectedTex;
        s_medallionSelectedStyle.normal.textColor = new Color(1f, 0.94f, 0.6f);

        s_centerStyle = new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 12,
            wordWrap = true,
            richText = true
        };
        s_centerStyle.normal.background = s_centerTex;
        s_centerStyle.normal.textColor = Color.white;

        s_pillStyle = new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 10,
            fontStyle = FontStyle.Bold
        };
        s_pillStyle.normal.background = s_pillTex;
        s_pillStyle.normal.textColor = new Color(0.1f, 0.08f, 0.02f);
    }
}

/// <summary>
/// Postfixes on the two TakeInput methods and InInventoryEtc change the result only while the wheel
/// or guidebook is open. They report no input and an inventory-like UI, so mouse and keys work the
/// wheel instead of moving or acting; otherwise the original result stands.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class PlayerController_TakeInput_WheelPatch
{
    private static void Postfix(ref bool __result)
    {
        if (CommandWheel.IsOpen || TameMateGuidebook.IsOpen) __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
internal static class PlayerController_InInventoryEtc_WheelPatch
{
    private static void Postfix(ref bool __result)
    {
        if (CommandWheel.IsOpen || TameMateGuidebook.IsOpen) __result = true;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class Player_TakeInput_WheelPatch
{
    private static void Postfix(ref bool __result)
    {
        if (CommandWheel.IsOpen || TameMateGuidebook.IsOpen) __result = false;
    }
}
