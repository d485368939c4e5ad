using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
#if TAMEMATE_SUPERSEDED // older CommandWheel (CommandWheel.cs builds); the hotbar patches below build
    internal sealed class CommandWheel : MonoBehaviour
    {
        /// <summary>
        /// Read by the Harmony patches at the end of this file to block player input while the
        /// wheel is showing.
        /// </summary>
        internal static bool IsOpen { get; private set; }
        /// <summary>
        /// Unscaled time until which hotbar use, item use, hotkey bar updates and the vanilla
        /// radial check stay blocked by the patches below. It is zeroed on Open because IsOpen
        /// alone blocks them while the wheel is showing.
        /// </summary>
        internal static float s_suppressHotbarUntil = 0f;

        /// <summary>
        /// Reading the vanilla HUD can throw while it is being built or torn down. Any failure is
        /// treated as "not active".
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
        /// True when any text field or game window owns input. Update uses it to refuse opening and
        /// to force-close the wheel.
        /// </summary>
        public static bool IsTypingOrUiActive()
        {
            // 1. Console and Chat
            if (TextInput.IsVisible())
            {
                return true;
            }
            if (Chat.instance != null)
            {
                if (Chat.instance.HasFocus() || (Chat.instance.m_input != null && Chat.instance.m_input.isFocused))
                {
                    return true;
                }
            }
            if (Console.IsVisible())
            {
                return true;
            }

            // 2. Map
            if (Minimap.IsOpen() && Minimap.instance != null && Minimap.instance.m_mode != Minimap.MapMode.None)
            {
                return true;
            }

            // 3. Menus, Vendor, Inventory, Vanilla Radial
            if (Menu.IsVisible())
            {
                return true;
            }
            if (StoreGui.IsVisible())
            {
                return true;
            }
            if (InventoryGui.IsVisible())
            {
                return true;
            }
            if (IsVanillaRadialActive())
            {
                return true;
            }
            if (TameMateGuidebook.IsOpen)
            {
                return true;
            }

            return false;
        }
        private enum WheelPage
        {
            Main,
            Orders,
            Behavior,
            Formation,
            Groups,
            MoreGroups,
            Stats
        }

        /// <summary>
        /// Each page has exactly 8 entries. Slot indices 0–7 map to angle, number key and the
        /// Select* handlers, so reordering a label means also changing its handler and its glyph
        /// table.
        /// </summary>
        private static readonly string[] Main =
        {
            "Órdenes", "Conducta", "Formación", "Grupo y alcance", "Atributos", "Montar", "Reunir", "Cerrar"
        };
        private static readonly string[] Orders =
        {
            "Sígueme", "Quédate", "Ve allí", "Ataca", "Protege", "A casa", "Patrulla", "Volver"
        };
        private static readonly string[] Behavior =
        {
            "Pasivo", "Huir", "Defensivo", "Neutral", "Agresivo", "Cancela ataque", "Volver", "Cerrar"
        };
        private static readonly string[] Formation =
        {
            "Libre", "Cuña", "Línea", "Círculo", "Cerca 3 m", "Media 7 m", "Lejos 12 m", "Volver"
        };
        private static readonly string[] Groups =
        {
            "Sólo este", "Cercanos", "Mi grupo", "Sin grupo", "Grupo 1", "Grupo 2", "Más grupos", "Volver"
        };
        private static readonly string[] MoreGroups =
        {
            "Grupo 3", "Grupo 4", "Grupo 5", "Grupo 6", "Grupo 7", "Grupo 8", "Volver", "Cerrar"
        };
        private static readonly string[] Stats =
        {
            "Salud +", "Resistencia +", "Daño +", "Defensa +", "Velocidad +", "Alimento +", "Volver", "Cerrar"
        };
        /// <summary>
        /// Glyph arrays run parallel to the label arrays. OnGUI falls back to a bullet if one is
        /// shorter.
        /// </summary>
        private static readonly string[] MainGlyphs = { "⚔️", "🛡️", "🔺", "🚩", "⭐", "🐎", "📯", "✕" };
        private static readonly string[] OrderGlyphs = { "👟", "🛑", "📍", "⚔️", "🛡️", "🏠", "🧭", "↩️" };
        private static readonly string[] BehaviorGlyphs = { "🕊️", "💨", "🛡️", "⚖️", "🔥", "🛑", "↩️", "✕" };
        private static readonly string[] FormationGlyphs = { "🌀", "🔺", "➖", "⭕", "1️⃣", "2️⃣", "3️⃣", "↩️" };
        private static readonly string[] GroupGlyphs = { "🎯", "👥", "⭐", "⚪", "1️⃣", "2️⃣", "➡️", "↩️" };
        private static readonly string[] MoreGroupGlyphs = { "3️⃣", "4️⃣", "5️⃣", "6️⃣", "7️⃣", "8️⃣", "↩️", "✕" };
        private static readonly string[] StatGlyphs = { "❤️", "⚡", "🗡️", "🛡️", "👟", "🥩", "↩️", "✕" };

        private WheelPage page;
        private CommandScope scope;
        private int selectedGroup;
        private int selected = -1;
        private Character lockedTarget;
        private Vector2 center;
        private bool previousCursorVisible;
        private CursorLockMode previousLockMode;

        private void Update()
        {
            // Without a local player there is no one to command. Close is a no-op when already
            // closed, so calling it every frame here costs nothing.
            if (!Player.m_localPlayer) { Close(); return; }
            // The wheel closes whenever chat, console, map, menus, inventory, the vanilla radial
            // or the guidebook take focus. This keeps two UIs from fighting over cursor and keys.
            if (IsTypingOrUiActive()) { if (IsOpen) { Close(); } return; }
            bool toggle = Input.GetKeyDown(KeyCode.U) || (TameMateConfig.WheelKey != null && TameMateConfig.WheelKey.Value.IsDown());
            // Toggling is ignored while the inventory is open, and the wheel never opens on top of
            // the vanilla radial menu.
            if (toggle && !InventoryGui.IsVisible())
            {
                if (IsOpen) { Close(); return; }
                else if (!IsVanillaRadialActive()) { Open(); return; }
            }
            if (!IsOpen) { return; }
            // Called every frame while open so the player character keeps ignoring movement and
            // attack input. If this stopped, input would resume 0.15 s later.
            Character.SetTakeInputDelay(0.15f);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // IMGUI puts y = 0 at the top while Input.mousePosition puts it at the bottom, so y is
            // flipped to match the coordinates of center and OnGUI.
            Vector2 mouse = new Vector2((float)Input.mousePosition.x, (float)Screen.height - (float)Input.mousePosition.y);
            Vector2 delta = mouse - center;
            // Inside a 42-pixel dead zone around the center the previous selection is kept, so
            // arrow-key choices survive a mouse resting near the middle.
            if (delta.magnitude > 42f)
            {
                float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg + 90f;
                if (angle < 0f) { angle += 360f; }
                // Screen angle is measured clockwise from straight up, in 45° slices that each
                // center on a medallion; the modulo folds an angle near 360° back into slot 0.
                // Example: the mouse directly right of center gives atan2 = 0°, plus 90° is 90°,
                // divided by 45 rounds to slot 2, which OnGUI draws at i*45-90 = 0°, to the right.
                selected = Mathf.RoundToInt(angle / 45f) % 8;
            }

            // Keyboard navigation (arrow keys)
            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.UpArrow))
            {
                StepSelection(-1);
            }
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.DownArrow))
            {
                StepSelection(1);
            }

            for (int i = 0; i < 8; i++)
            {
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i)))
                {
                    // Number keys 1–8 are also the game's hotbar keys. The suppression window and
                    // the button resets stop the same press from using a hotbar item once the
                    // wheel acts or closes in this frame.
                    CommandWheel.s_suppressHotbarUntil = Time.unscaledTime + 0.35f;
                    try
                    {
                        // The "Hotbar"+j names must match the game's button names. Any exception
                        // is swallowed so a rename cannot break wheel input.
                        for (int j = 1; j <= 8; j++)
                        {
                            ZInput.ResetButtonStatus("Hotbar" + j);
                            ZInput.ResetButtonStatus("Hotbar" + j + "Alt");
                        }
                    }
                    catch { }
                    selected = i;
                    Select(selected);
                    // Returning here keeps the same frame from also being handled as Enter,
                    // right-click or Escape on the page Select may just have switched to.
                    return;
                }
            }

            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (selected >= 0)
                {
                    // A confirm can close the wheel, so the window also covers the frame after it,
                    // when the game would otherwise see input again.
                    CommandWheel.s_suppressHotbarUntil = Time.unscaledTime + 0.35f;
                    Select(selected);
                    return;
                }
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        /// <summary>
        /// When nothing is selected, moving forward starts at slot 0 and moving back starts at slot
        /// 7. Adding 8 keeps the modulo non-negative, so -1 from slot 0 wraps to 7.
        /// </summary>
        private void StepSelection(int direction)
        {
            if (selected < 0)
            {
                selected = (direction > 0) ? 0 : 7;
            }
            else
            {
                selected = (selected + direction + 8) % 8;
            }
        }

        private void Open()
        {
            IsOpen = true;
            CommandWheel.s_suppressHotbarUntil = 0f;
            // The companion selected when the wheel opens is pinned for the whole session, so
            // commands keep their target even if the selection changes while the cursor is loose.
            lockedTarget = CompanionRuntime.Selected;
            page = WheelPage.Main;
            // Scope defaults to just the pinned companion if there is one, otherwise to every
            // companion nearby.
            scope = lockedTarget ? CommandScope.Individual : CommandScope.Nearby;
            selectedGroup = lockedTarget ? CompanionState.Group(lockedTarget) : 0;
            selected = -1;
            // The cursor state is saved so Close can restore it. Calling Open twice without a
            // Close in between would overwrite the saved values with the wheel's own unlocked
            // cursor.
            previousCursorVisible = Cursor.visible;
            previousLockMode = Cursor.lockState;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The center is fixed when the wheel opens. A resize while it is open leaves
            // medallions and hit angles on the old center.
            center = new Vector2((float)Screen.width * 0.5f, (float)Screen.height * 0.5f);
            TameMateRavenAdvice.TriggerWheelHotbarAdvice();
        }
        private void Close()
        {
            if (!IsOpen) { return; }
            IsOpen = false;
            // This holds hotbar use back for 0.35 s after closing, because the key that confirmed
            // or closed the wheel may still be seen as pressed by the game.
            CommandWheel.s_suppressHotbarUntil = Time.unscaledTime + 0.35f;
            try
            {
                for (int j = 1; j <= 8; j++)
                {
                    ZInput.ResetButtonStatus("Hotbar" + j);
                    ZInput.ResetButtonStatus("Hotbar" + j + "Alt");
                }
            }
            catch { }
            selected = -1;
            lockedTarget = null;
            Cursor.visible = previousCursorVisible;
            Cursor.lockState = previousLockMode;
        }
        /// <summary>
        /// When the component is disabled the cursor is restored and IsOpen is cleared, so the
        /// input patches do not block the player forever.
        /// </summary>
        private void OnDisable() { Close(); }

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
            // Slots 0–3 rely on the WheelPage order Orders, Behavior, Formation, Groups following
            // Main. Inserting an enum value there would break this mapping.
            if (index <= 3) { page = (WheelPage)(index + 1); selected = -1; return; }
            if (index == 4) { page = WheelPage.Stats; selected = -1; return; }
            if (index == 5)
            {
                Character target = CurrentTarget();
                if (!target || !VirtualMount.Mount(target))
                {
                    Notify("Esta criatura no puede montarse");
                }
                else
                {
                    WhistleAudio.Emit(WhistleKind.Generic);
                }
                Close();
                return;
            }
            if (index == 6)
            {
                ApplyOrder(CompanionOrder.Follow, WhistleKind.Regroup, Player.m_localPlayer.transform.position, "Reunir: seguir hasta cambiar de orden");
                // The regroup sets Follow for all targets first, then calls the rescue on the
                // local player.
                CompanionTeleport.RescueStrandedCompanions(Player.m_localPlayer);
                Close(); return;
            }
            Close();
        }
        private void SelectOrder(int index)
        {
            if (index == 7) { page = WheelPage.Main; selected = -1; return; }
            // Move, attack and patrol use the camera look point. Follow replaces it with the
            // player's position, and ApplyOrder overrides it again for each companion on some
            // orders.
            CompanionOrder order = CompanionOrder.Follow; WhistleKind whistle = WhistleKind.Generic; string label = Orders[index]; Vector3 point = LookPoint();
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
            ApplyOrder(order, whistle, point, label);
            Close();
        }
        private void SelectBehavior(int index)
        {
            if (index == 6) { page = WheelPage.Main; selected = -1; return; }
            if (index == 7) { Close(); return; }
            List<Character> targets = Targets();
            foreach (Character c in targets)
            {
                if (index == 5) { CompanionNet.CancelAttack(c); continue; }
                // Index 5 never gets this far because of the continue above. Indices 0–4 are cast
                // straight to CompanionStance, so they depend on that enum's order matching the
                // labels.
                CompanionStance stance = index == 5 ? CompanionState.Stance(c) : (CompanionStance)index;
                CompanionOrder order = index == 5 ? CompanionOrder.Follow : CompanionState.Order(c);
                Vector3 point = index == 5 ? Player.m_localPlayer.transform.position : c.transform.position;
                // Stance changes keep each companion's current order and send its own position as
                // the point.
                CompanionNet.Command(c, order, stance, point);
            }
            if (targets.Count > 0) { WhistleAudio.Emit(index == 5 ? WhistleKind.Attack : WhistleKind.Generic); }
            Notify(Behavior[index] + " (" + targets.Count + ")");
            Close();
        }
        private void SelectFormation(int index)
        {
            if (index == 7) { page = WheelPage.Main; selected = -1; return; }
            List<Character> targets = Targets();
            foreach (Character c in targets)
            {
                // Slots 0–3 pick a formation and keep the follow distance. Slots 4–6 keep the
                // formation and set the distance to 3, 7 or 12 m.
                CompanionFormation formation = index <= 3 ? (CompanionFormation)index : CompanionState.Formation(c);
                float distance = index == 4 ? 3f : (index == 5 ? 7f : (index == 6 ? 12f : CompanionState.FollowDistance(c)));
                CompanionNet.SetFormation(c, formation, distance);
            }
            if (targets.Count > 0) { WhistleAudio.Emit(WhistleKind.Generic); }
            Notify(Formation[index] + " (" + targets.Count + ")");
            Close();
        }
        private void SelectGroup(int index)
        {
            // Scope changes go back to the main page without clearing selected, so the highlighted
            // slot stays at the same position.
            if (index == 0) { scope = CommandScope.Individual; Notify("Alcance: sólo este compañero"); page = WheelPage.Main; return; }
            if (index == 1) { scope = CommandScope.Nearby; Notify("Alcance: compañeros cercanos"); page = WheelPage.Main; return; }
            if (index == 2)
            {
                Character current = CurrentTarget();
                // With no target, "Mi grupo" keeps the last group number, which is 0 if nothing
                // set it earlier.
                selectedGroup = current ? CompanionState.Group(current) : selectedGroup;
                scope = CommandScope.SelectedGroup;
                Notify("Alcance: grupo " + selectedGroup);
                page = WheelPage.Main;
                return;
            }
            if (index == 3) { AssignGroup(0); return; }
            if (index == 4) { AssignGroup(1); return; }
            if (index == 5) { AssignGroup(2); return; }
            if (index == 6) { page = WheelPage.MoreGroups; selected = -1; return; }
            page = WheelPage.Main; selected = -1;
        }
        private void SelectMoreGroup(int index)
        {
            // Slots 0–5 on this page are groups 3–8. Example: slot 2 assigns group 5.
            if (index <= 5) { AssignGroup(index + 3); return; }
            if (index == 6) { page = WheelPage.Groups; selected = -1; return; }
            Close();
        }
        private void AssignGroup(int group)
        {
            Character target = CurrentTarget();
            if (!target) { Notify("Apunta a un compañero para asignarlo"); page = WheelPage.Main; return; }
            CompanionNet.SetGroup(target, group);
            selectedGroup = group;
            scope = CommandScope.SelectedGroup;
            Notify(target.GetHoverName() + ": grupo " + group);
            page = WheelPage.Main;
        }
        private void SelectStat(int index)
        {
            if (index == 6) { page = WheelPage.Main; selected = -1; return; }
            if (index == 7) { Close(); return; }
            Character target = CurrentTarget();
            if (!target) { Notify("Apunta a un compañero antes de abrir la rueda"); page = WheelPage.Main; selected = -1; return; }
            // The point check here is done locally before the request is sent. The wheel stays
            // open so several points can be spent in a row.
            if (CompanionState.Points(target) <= 0) { Notify(target.GetHoverName() + ": no tiene puntos disponibles"); selected = -1; return; }
            CompanionNet.Spend(target, (CompanionStat)index);
            // This notice only says the spend was requested. The center summary shows the result
            // once the state updates.
            Notify(target.GetHoverName() + ": " + Stats[index] + " solicitado");
            selected = -1;
        }
        private void ApplyOrder(CompanionOrder order, WhistleKind whistle, Vector3 point, string label)
        {
            List<Character> targets = Targets();
            foreach (Character c in targets)
            {
                Vector3 destination = point;
                // Follow and Guard send each companion's own position. Home sends that companion's
                // stored home, so one order can carry a different destination for each target.
                if (order == CompanionOrder.Follow) { destination = c.transform.position; }
                if (order == CompanionOrder.Home) { destination = CompanionState.Home(c); }
                if (order == CompanionOrder.Guard) { destination = c.transform.position; }
                CompanionNet.Command(c, order, CompanionState.Stance(c), destination);
            }
            if (targets.Count > 0) { WhistleAudio.Emit(whistle); }
            Notify(label + " (" + targets.Count + ")");
        }
        /// <summary>
        /// Individual scope returns an empty list when there is no target, so commands then affect
        /// no one and report (0).
        /// </summary>
        private List<Character> Targets()
        {
            Character current = CurrentTarget();
            if (scope == CommandScope.Individual)
            {
                return current ? new List<Character> { current } : new List<Character>();
            }
            if (scope == CommandScope.SelectedGroup)
            {
                // Group and nearby scopes both filter by the configured command range. -1 is
                // passed as the group when no group filter is used.
                return CompanionRuntime.Nearby(TameMateConfig.CommandRange.Value, selectedGroup);
            }
            return CompanionRuntime.Nearby(TameMateConfig.CommandRange.Value, -1);
        }
        private Character CurrentTarget() { return lockedTarget ? lockedTarget : CompanionRuntime.Selected; }
        private static Vector3 LookPoint()
        {
            RaycastHit hit;
            // The ray hits every layer and skips triggers, out to 100 m. On a miss the point falls
            // back to 10 m in front of the player.
            if (GameCamera.instance && Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out hit, 100f, ~0, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 10f;
        }
        private static void Notify(string message)
        {
            if (Player.m_localPlayer) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "TameMate: " + message); }
        }

        private string[] Labels()
        {
            switch (page)
            {
                case WheelPage.Orders: return Orders;
                case WheelPage.Behavior: return Behavior;
                case WheelPage.Formation: return Formation;
                case WheelPage.Groups: return Groups;
                case WheelPage.MoreGroups: return MoreGroups;
                case WheelPage.Stats: return Stats;
                default: return Main;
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

        private static GUIStyle s_medallionStyle;
        private static GUIStyle s_medallionSelectedStyle;
        private static GUIStyle s_centerStyle;
        private static GUIStyle s_pillStyle;
        private static Texture2D s_medallionTex;
        private static Texture2D s_medallionSelectedTex;
        private static Texture2D s_centerTex;
        private static Texture2D s_pillTex;

        /// <summary>
        /// Builds a rounded-rectangle texture. dx and dy are distances to the nearest edge, so all
        /// four corners share one test against a circle of radius cornerRadius. Example: width 136
        /// and radius 14 give rounded corners 14 px across.
        /// </summary>
        private static Texture2D CreateRoundedTexture(int width, int height, Color bgColor, Color borderColor, int borderWidth, int cornerRadius)
        {
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color transparent = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int dx = Mathf.Min(x, width - 1 - x);
                    int dy = Mathf.Min(y, height - 1 - y);

                    if (dx < cornerRadius && dy < cornerRadius)
                    {
                        float distance = Vector2.Distance(new Vector2(dx, dy), new Vector2(cornerRadius, cornerRadius));
                        if (distance > cornerRadius)
                        {
                            tex.SetPixel(x, y, transparent);
                        }
                        else if (distance > cornerRadius - borderWidth)
                        {
                            tex.SetPixel(x, y, borderColor);
                        }
                        else
                        {
                            tex.SetPixel(x, y, bgColor);
                        }
                    }
                    else
                    {
                        if (dx < borderWidth || dy < borderWidth)
                        {
                            tex.SetPixel(x, y, borderColor);
                        }
                        else
                        {
                            tex.SetPixel(x, y, bgColor);
                        }
                    }
                }
            }
            tex.Apply();
            return tex;
        }

        private void EnsureStyles()
        {
            // The styles are static and built once, on the first OnGUI call, because GUI.skin is
            // only valid inside OnGUI.
            if (s_medallionStyle != null) { return; }

            s_medallionTex = CreateRoundedTexture(136, 64, new Color(0.07f, 0.09f, 0.12f, 0.92f), new Color(0.55f, 0.45f, 0.22f, 0.85f), 2, 14);
            s_medallionSelectedTex = CreateRoundedTexture(136, 64, new Color(0.24f, 0.18f, 0.06f, 0.96f), new Color(1.0f, 0.82f, 0.25f, 1.0f), 3, 14);
            s_centerTex = CreateRoundedTexture(260, 148, new Color(0.06f, 0.08f, 0.10f, 0.95f), new Color(0.65f, 0.52f, 0.25f, 0.90f), 2, 16);
            s_pillTex = CreateRoundedTexture(20, 18, new Color(0.85f, 0.65f, 0.15f, 0.95f), new Color(1.0f, 0.90f, 0.40f, 1.0f), 1, 5);

            s_medallionStyle = new GUIStyle(GUI.skin.box);
            s_medallionStyle.alignment = TextAnchor.MiddleCenter;
            s_medallionStyle.fontSize = 12;
            s_medallionStyle.fontStyle = FontStyle.Normal;
            s_medallionStyle.wordWrap = true;
            s_medallionStyle.richText = true;
            s_medallionStyle.normal.background = s_medallionTex;
            s_medallionStyle.normal.textColor = new Color(0.92f, 0.92f, 0.92f);

            s_medallionSelectedStyle = new GUIStyle(s_medallionStyle);
            s_medallionSelectedStyle.fontSize = 13;
            s_medallionSelectedStyle.fontStyle = FontStyle.Bold;
            s_medallionSelectedStyle.normal.background = s_medallionSelectedTex;
            s_medallionSelectedStyle.normal.textColor = new Color(1f, 0.94f, 0.6f);

            s_centerStyle = new GUIStyle(GUI.skin.box);
            s_centerStyle.alignment = TextAnchor.MiddleCenter;
            s_centerStyle.fontSize = 12;
            s_centerStyle.wordWrap = true;
            s_centerStyle.richText = true;
            s_centerStyle.normal.background = s_centerTex;
            s_centerStyle.normal.textColor = Color.white;

            s_pillStyle = new GUIStyle(GUI.skin.box);
            s_pillStyle.alignment = TextAnchor.MiddleCenter;
            s_pillStyle.fontSize = 10;
            s_pillStyle.fontStyle = FontStyle.Bold;
            s_pillStyle.normal.background = s_pillTex;
            s_pillStyle.normal.textColor = new Color(0.10f, 0.08f, 0.02f);
        }

        private void OnGUI()
        {
            if (!IsOpen) { return; }
            EnsureStyles();
            string[] labels = Labels();
            string[] glyph = Glyphs();
            for (int i = 0; i < labels.Length; i++)
            {
                // Slot i sits at i*45° clockwise from the top, 168 px from the center. This layout
                // must match the angle math in Update.
                float angle = (float)(i * 45 - 90) * Mathf.Deg2Rad;
                Vector2 pos = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 168f;
                Rect r = new Rect(pos.x - 68f, pos.y - 32f, 136f, 64f);
                GUIStyle style = i == selected ? s_medallionSelectedStyle : s_medallionStyle;
                string g = i < glyph.Length ? glyph[i] : "•";
                string text = g + " <b>" + DynamicLabel(labels[i], i) + "</b>";
                GUI.Box(r, text, style);
                // The number badge shows i+1 because the Alpha1 key selects slot 0.
                GUI.Box(new Rect(r.x + 4f, r.y + 4f, 20f, 18f), (i + 1).ToString(), s_pillStyle);
            }
            Character target = CurrentTarget();
            string name = target ? target.GetHoverName() : "Compañeros";
            string scopeLabel = scope == CommandScope.Individual ? "Sólo este" : (scope == CommandScope.Nearby ? "Cercanos" : "Grupo " + selectedGroup);
            string centerText;
            if (page == WheelPage.Stats)
            {
                centerText = StatSummary(target);
            }
            else if (target)
            {
                centerText = string.Concat(
                    "<color=#FFD54F>", PageTitle(), " · ", scopeLabel, "</color>\n",
                    "Nv. ", CompanionState.Level(target).ToString(), " · ",
                    CompanionState.Stance(target), " · ", CompanionState.Order(target)
                );
            }
            else
            {
                centerText =
                    "<color=#FFD54F>" + PageTitle() + " · " + scopeLabel + "</color>\n" +
                    BiomeReadinessEngine.GetReadinessShortSummary();
            }
            GUI.Box(new Rect(center.x - 130f, center.y - 74f, 260f, 148f),
                "<size=15><b>" + name + "</b></size>\n" + centerText + "\n<size=11><color=#B0BEC5>Ratón / Flechas: elegir · Enter / Clic Der: confirmar\nU / Esc: cerrar</color></size>", s_centerStyle);
        }

        private string DynamicLabel(string label, int index)
        {
            Character target = CurrentTarget();
            if (page != WheelPage.Stats || index >= 6 || !target)
            {
                return label;
            }
            // Slots 0–5 are cast to CompanionStat, so the stat enum order must match the Stats
            // labels. Percentages per level are 5 for health and stamina, 3 damage, 2 defense, 1
            // speed and 4 food. Example: damage level 4 shows +12%.
            CompanionStat stat = (CompanionStat)index;
            int level = CompanionState.Stat(target, stat);
            switch (stat)
            {
                case CompanionStat.Health: return "Salud +" + (level * 5) + "%";
                case CompanionStat.Stamina: return "Aguante +" + (level * 5) + "%";
                case CompanionStat.Damage: return "Daño +" + (level * 3) + "%";
                case CompanionStat.Defense: return "Defensa +" + (level * 2) + "%";
                case CompanionStat.Speed: return "Velocidad +" + level + "%";
                case CompanionStat.Food: return "Alimento +" + (level * 4) + "%";
                default: return label ?? "";
            }
        }
        /// <summary>
        /// Uses the same per-level multipliers as DynamicLabel. Change both together.
        /// </summary>
        private static string StatSummary(Character target)
        {
            if (!target) { return "Atributos · sin compañero seleccionado"; }
            int hp = CompanionState.Stat(target, CompanionStat.Health) * 5;
            int st = CompanionState.Stat(target, CompanionStat.Stamina) * 5;
            int dmg = CompanionState.Stat(target, CompanionStat.Damage) * 3;
            int def = CompanionState.Stat(target, CompanionStat.Defense) * 2;
            int speed = CompanionState.Stat(target, CompanionStat.Speed);
            int food = CompanionState.Stat(target, CompanionStat.Food) * 4;

            return "Nv. " + CompanionState.Level(target) + " · Puntos disponibles: <color=#69F0AE>" + CompanionState.Points(target) + "</color>\n" +
                   "HP +" + hp + "% · Estamina +" + st + "% · Daño +" + dmg + "%\n" +
                   "Defensa +" + def + "% · Vel +" + speed + "% · Alimento +" + food + "%";
        }
        private string PageTitle()
        {
            switch (page)
            {
                case WheelPage.Orders: return "Órdenes";
                case WheelPage.Behavior: return "Conducta";
                case WheelPage.Formation: return "Formación";
                case WheelPage.Groups:
                case WheelPage.MoreGroups: return "Grupos";
                case WheelPage.Stats: return "Atributos";
                default: return "Comandos";
            }
        }
    }
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class PlayerController_TakeInput_WheelPatch
    {
        /// <summary>
        /// A Postfix that forces the result false, so player controls stay off while the wheel or
        /// guidebook is open whatever the game decided.
        /// </summary>
        private static void Postfix(ref bool __result) { if (CommandWheel.IsOpen || TameMateGuidebook.IsOpen) { __result = false; } }
    }
    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    internal static class PlayerController_InInventoryEtc_WheelPatch
    {
        /// <summary>
        /// This reports the player as being "in inventory" so the game's own guards against actions
        /// in menus also apply.
        /// </summary>
        private static void Postfix(ref bool __result) { if (CommandWheel.IsOpen || TameMateGuidebook.IsOpen) { __result = true; } }
    }
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Player_TakeInput_WheelPatch
    {
        private static void Postfix(ref bool __result) { if (CommandWheel.IsOpen || TameMateGuidebook.IsOpen) { __result = false; } }
    }
#endif
    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    internal static class Player_UseHotbarItem_WheelPatch
    {
        /// <summary>
        /// Skipping the original blocks hotbar use while the wheel is open, during the suppression
        /// window after it closes, and while the guidebook is open.
        /// </summary>
        private static bool Prefix() { return !(CommandWheel.IsOpen || Time.unscaledTime < CommandWheel.s_suppressHotbarUntil || TameMateGuidebook.IsOpen); }
    }
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class Humanoid_UseItem_WheelPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // Only player item use is blocked. Creatures and other humanoids keep using items
            // normally.
            if (__instance != null && __instance.IsPlayer())
            {
                if (CommandWheel.IsOpen || Time.unscaledTime < CommandWheel.s_suppressHotbarUntil || TameMateGuidebook.IsOpen) { return false; }
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(HotkeyBar), "Update")]
    internal static class HotkeyBar_Update_WheelPatch
    {
        private static bool Prefix() { return !(CommandWheel.IsOpen || Time.unscaledTime < CommandWheel.s_suppressHotbarUntil || TameMateGuidebook.IsOpen); }
    }
    [HarmonyPatch(typeof(Hud), "InRadial")]
    internal static class Hud_InRadial_WheelPatch
    {
        /// <summary>
        /// This reports a radial as active so vanilla systems that yield to the radial menu also
        /// yield to the wheel and its closing window.
        /// </summary>
        private static void Postfix(ref bool __result) { if (CommandWheel.IsOpen || Time.unscaledTime < CommandWheel.s_suppressHotbarUntil || TameMateGuidebook.IsOpen) { __result = true; } }
    }
}
