/*
 * Draws the mastery HUD and codex window with Unity IMGUI, and also runs per-frame mastery
 * gameplay from the same component. Update handles the open/close hotkey and cursor state. It also
 * credits riding distance to GrandCavalier, ticks ApexPreyRadar, and every two seconds heals
 * nearby tamed creatures when BeastShaman is at rank 5 or higher. OnGUI builds the styles lazily,
 * draws the two-slot HUD and then, if the static IsOpen flag is set, the draggable codex window.
 * Inside the window, hoveredMastery is cleared at the start of each pass, set by the cards, then
 * read by the description panel, so the cards must be drawn before the panel.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TameMate.Lineages;

namespace TameMate
{
    public class MasteriesUI : MonoBehaviour
    {
        /// <summary>
        /// Static, so the hotkey, the HUD click, the window's X button and Escape all share one
        /// open state; only Open and Close change it.
        /// </summary>
        public static bool IsOpen = false;

        /// <summary>
        /// Position and size in screen pixels. It is rebuilt in Start from the configured screen
        /// fractions and written back as fractions when a drag ends.
        /// </summary>
        private Rect hudRect;
        private Rect menuRect;
        private bool isDragging = false;
        /// <summary>
        /// Offset from the HUD's top-left corner to the cursor at drag start, so the HUD keeps its
        /// grip point instead of jumping its corner to the cursor.
        /// </summary>
        private Vector2 dragOffset = Vector2.zero;

        private GUIStyle windowStyle;
        private GUIStyle titleStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle headerCategoryStyle;
        private GUIStyle buttonCardStyle;
        private GUIStyle tooltipBoxStyle;
        /// <summary>
        /// GUI.skin is read only from inside OnGUI, so the styles are built on the first OnGUI pass
        /// rather than in Start; this flag keeps that to once.
        /// </summary>
        private bool stylesInitialized = false;

        /// <summary>
        /// Cleared at the start of every window pass and set only by a card under the mouse, so it
        /// describes the current pass only.
        /// </summary>
        private MasteryId hoveredMastery = MasteryId.None;
        /// <summary>
        /// Persists between frames; None makes DrawMenuWindow pick a default selection.
        /// </summary>
        private MasteryId selectedMastery = MasteryId.None;

        /// <summary>
        /// Vector3.zero serves as the "no previous sample" marker, so the first attached frame only
        /// records a position and credits nothing.
        /// </summary>
        private Vector3 lastPlayerPos = Vector3.zero;
        /// <summary>
        /// Holds the fractional metres not yet credited, normally below 1 after each credit.
        /// </summary>
        private float rideDistanceAccum = 0f;
        /// <summary>
        /// Starts at 0, so the first heal pulse can fire once Time.time reaches 2 seconds.
        /// </summary>
        private float lastAuraTime = 0f;
        /// <summary>
        /// 0 shows the mastery codex, 1 shows the corral monitor.
        /// </summary>
        private int activeTab = 0;

        private void Start()
        {
            // Config entries may be null when not bound, so fixed defaults stand in for scale and
            // position.
            float scale = MasteriesSystem.HudScale != null ? MasteriesSystem.HudScale.Value : 1.0f;
            float xPos = MasteriesSystem.HudPositionX != null ? MasteriesSystem.HudPositionX.Value : 0.78f;
            float yPos = MasteriesSystem.HudPositionY != null ? MasteriesSystem.HudPositionY.Value : 0.08f;
            
            // Example: at 1920x1080 with the defaults the HUD sits at (1497.6, 86.4) and measures
            // 136x68; scale multiplies only the size, not the position.
            hudRect = new Rect(Screen.width * xPos, Screen.height * yPos, 136f * scale, 68f * scale);
            // Centres a fixed 780x560 window. At 1920x1080 that is (570, 260). This runs once, so
            // a later resolution change does not re-centre it.
            menuRect = new Rect((Screen.width - 780f) / 2f, (Screen.height - 560f) / 2f, 780f, 560f);
        }

        /// <summary>
        /// Opening calls Character.SetTakeInputDelay and frees the cursor through both Unity's
        /// Cursor and ZCursor. Each game-side call has its own try block, so an exception in one
        /// does not stop the later steps after IsOpen is already set.
        /// </summary>
        public static void Open()
        {
            IsOpen = true;
            Character.SetTakeInputDelay(0.25f);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            try
            {
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
            catch { }

            // Revalidate Mastery coherence on menu open
            try
            {
                // The coherence check runs on every open, not only the first; failures are
                // swallowed so the window still opens.
                MasteriesSystem.ValidatePlayerCoherence(Player.m_localPlayer);
            }
            catch { }

            // Trigger Learning Tips
            try
            {
                ContextualAdviceEngine.OnOpenMasteryCodex(Player.m_localPlayer);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors Open for the cursor only; it sets no input delay and runs neither the coherence
        /// check nor the advice hook.
        /// </summary>
        public static void Close()
        {
            IsOpen = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            try
            {
                ZCursor.LockState = CursorLockMode.Locked;
                ZCursor.Hide();
            }
            catch { }
        }

        /// <summary>
        /// Runs every frame whether the window is open or not, because the riding credit, radar and
        /// heal pulse are gameplay that does not depend on the UI.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // The hotkey toggles on key-down only, falling back to F7 when the config entry is
            // null.
            KeyCode hotkey = MasteriesSystem.MenuHotkey != null ? MasteriesSystem.MenuHotkey.Value : KeyCode.F7;
            if (Input.GetKeyDown(hotkey))
            {
                if (IsOpen) Close(); else Open();
            }

            if (IsOpen)
            {
                // Re-applied every frame while open, not only in Open, so the input delay is
                // renewed and the cursor stays free for as long as the window is up.
                Character.SetTakeInputDelay(0.25f);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                try
                {
                    ZCursor.LockState = CursorLockMode.None;
                    ZCursor.Show();
                }
                catch { }

                // Escape is checked after the hotkey toggle in the same frame. If the hotkey were
                // set to Escape, a press on a closed window would open it and close it again at
                // once.
                if (Input.GetKeyDown(KeyCode.Escape)) Close();
            }

            // Distance is credited only while player.IsAttached() is true; any detached frame
            // resets the sample below.
            if (player.IsAttached())
            {
                if (lastPlayerPos != Vector3.zero)
                {
                    float dist = Vector3.Distance(player.transform.position, lastPlayerPos);
                    // Steps of 0.1 m or less and jumps of 50 m or more are discarded, not
                    // accumulated. Example: three frames of 0.4 m reach 1.2, 1 metre is credited
                    // and 0.2 carries over.
                    if (dist > 0.1f && dist < 50f)
                    {
                        // Distance accumulates across frames; only whole metres are credited and
                        // the remainder carries over to later frames.
                        rideDistanceAccum += dist;
                        int wholeMeters = (int)rideDistanceAccum;
                        if (wholeMeters > 0)
                        {
                            rideDistanceAccum -= wholeMeters;
                            if (MasteriesSystem.Catalog.TryGetValue(MasteryId.GrandCavalier, out var m))
                                m.AddProgress(player, wholeMeters);
                        }
                    }
                }
                // The sample is refreshed even when a step was discarded, so after a large jump
                // the next frame measures from the new spot.
                lastPlayerPos = player.transform.position;
            }
            else
            {
                // Resetting when not attached means the distance between dismounting and attaching
                // again is never counted.
                lastPlayerPos = Vector3.zero;
            }

            // The radar is ticked every frame for the local player, independent of whether the
            // window is open.
            ApexPreyRadar.Update(player);

            // lastAuraTime advances even when the player lacks BeastShaman, so the mastery checks
            // themselves also run at most once every two seconds.
            if (Time.time - lastAuraTime >= 2.0f)
            {
                lastAuraTime = Time.time;
                if (MasteriesSystem.HasMastery(player, MasteryId.BeastShaman))
                {
                    // Rank is compared as its integer value, and 5 or above enables the aura. Each
                    // pulse gives 2 HP to every living tamed non-player within 20 m that is below
                    // max health, which is 1 HP per second on average.
                    if (MasteriesSystem.Catalog.TryGetValue(MasteryId.BeastShaman, out var def) && (int)def.GetRank(player) >= 5)
                    {
                        List<Character> allCharacters = Character.GetAllCharacters();
                        for (int i = 0; i < allCharacters.Count; i++)
                        {
                            Character c = allCharacters[i];
                            if (c != null && c.IsTamed() && !c.IsPlayer() && !c.IsDead())
                            {
                                if (Vector3.Distance(c.transform.position, player.transform.position) <= 20f)
                                {
                                    if (c.GetHealth() < c.GetMaxHealth())
                                        c.Heal(2f, true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Radar pins are cleared when this component is destroyed, since ApexPreyRadar is
        /// otherwise ticked only from Update.
        /// </summary>
        private void OnDestroy()
        {
            ApexPreyRadar.ClearRadarPins();
        }

        /// <summary>
        /// Creates the solid-colour textures and the styles once. All styles copy the current
        /// GUI.skin entries and then override colours, padding and fonts.
        /// </summary>
        private void InitStyles()
        {
            if (stylesInitialized) return;

            Texture2D panelBg = MakeTex(2, 2, new Color(0.08f, 0.08f, 0.10f, 0.96f));
            Texture2D cardBg = MakeTex(2, 2, new Color(0.14f, 0.14f, 0.16f, 0.85f));
            Texture2D cardHover = MakeTex(2, 2, new Color(0.24f, 0.22f, 0.18f, 0.95f));

            // The window's own title is passed as an empty string in OnGUI, so this style mainly
            // supplies the dark panel background and padding; the heading is a separate label in
            // titleStyle.
            windowStyle = new GUIStyle(GUI.skin.window);
            windowStyle.normal.background = panelBg;
            windowStyle.normal.textColor = new Color(0.92f, 0.88f, 0.80f);
            windowStyle.fontStyle = FontStyle.Bold;
            windowStyle.padding = new RectOffset(16, 16, 14, 16);

            titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.fontSize = 20;
            titleStyle.fontStyle = FontStyle.Bold;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            titleStyle.normal.textColor = new Color(1.0f, 0.85f, 0.35f);

            subtitleStyle = new GUIStyle(GUI.skin.label);
            subtitleStyle.fontSize = 11;
            subtitleStyle.alignment = TextAnchor.MiddleCenter;
            subtitleStyle.normal.textColor = new Color(0.75f, 0.75f, 0.75f);

            headerCategoryStyle = new GUIStyle(GUI.skin.label);
            headerCategoryStyle.fontSize = 13;
            headerCategoryStyle.fontStyle = FontStyle.Bold;
            headerCategoryStyle.normal.textColor = new Color(0.9f, 0.75f, 0.45f);

            // Used both for clickable cards and tabs and, through GUI.Label, as the caption under
            // each card, so hover tinting applies to both.
            buttonCardStyle = new GUIStyle(GUI.skin.button);
            buttonCardStyle.normal.background = cardBg;
            buttonCardStyle.hover.background = cardHover;
            buttonCardStyle.normal.textColor = Color.white;
            buttonCardStyle.alignment = TextAnchor.LowerCenter;
            buttonCardStyle.fontSize = 10;
            buttonCardStyle.fontStyle = FontStyle.Bold;

            tooltipBoxStyle = new GUIStyle(GUI.skin.box);
            tooltipBoxStyle.normal.background = MakeTex(2, 2, new Color(0.05f, 0.05f, 0.07f, 0.96f));
            tooltipBoxStyle.normal.textColor = new Color(0.88f, 0.88f, 0.88f);
            tooltipBoxStyle.alignment = TextAnchor.UpperLeft;
            tooltipBoxStyle.padding = new RectOffset(12, 12, 8, 8);
            tooltipBoxStyle.fontSize = 11;

            stylesInitialized = true;
        }

        /// <summary>
        /// Fills every pixel of a new texture with one colour, then calls Apply to push the pixel
        /// data to the GPU. A 2x2 texture is enough because GUI styles stretch backgrounds.
        /// </summary>
        private Texture2D MakeTex(int width, int height, Color col)
        {
            Color[] pix = new Color[width * height];
            for (int i = 0; i < pix.Length; i++) pix[i] = col;
            Texture2D result = new Texture2D(width, height);
            result.SetPixels(pix);
            result.Apply();
            return result;
        }

        /// <summary>
        /// Nothing is drawn, and styles are not built, until both a local player and the game Hud
        /// exist.
        /// </summary>
        private void OnGUI()
        {
            if (Player.m_localPlayer == null || Hud.instance == null) return;

            InitStyles();
            // The HUD is drawn before the window so the window renders over it.
            DrawMasteryHUD();

            if (IsOpen)
            {
                // GUI.Window returns the possibly dragged rectangle. Assigning it back is what
                // keeps the window where the user moved it, and 884400 is the fixed window id used
                // for that.
                menuRect = GUI.Window(884400, menuRect, DrawMenuWindow, "");
            }
        }

        /// <summary>
        /// The HUD can be limited to times when the inventory is open. A plain click on it toggles
        /// the codex and a shift-click starts a drag, and both consume the event so other GUI code
        /// does not react to it.
        /// </summary>
        private void DrawMasteryHUD()
        {
            if (MasteriesSystem.HudVisibleOnlyWithInventory != null && MasteriesSystem.HudVisibleOnlyWithInventory.Value && !InventoryGui.IsVisible())
                return;

            Event e = Event.current;
            Vector2 mousePos = e.mousePosition;

            if (e.type == EventType.MouseDown && hudRect.Contains(mousePos))
            {
                if (e.shift)
                {
                    isDragging = true;
                    // Example: HUD at (1500, 86) clicked at (1520, 100) gives an offset of (20,
                    // 14). Dragging to (1000, 500) then places the HUD at (980, 486).
                    dragOffset = mousePos - new Vector2(hudRect.x, hudRect.y);
                    e.Use();
                }
                else
                {
                    if (IsOpen) Close(); else Open();
                    e.Use();
                }
            }

            if (isDragging)
            {
                if (e.type == EventType.MouseDrag)
                {
                    hudRect.x = mousePos.x - dragOffset.x;
                    hudRect.y = mousePos.y - dragOffset.y;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp)
                {
                    isDragging = false;
                    // The position is saved only on mouse-up, as screen fractions. Example: 980 /
                    // 1920 is about 0.51. Start turns these fractions back into pixels on the next
                    // load.
                    if (MasteriesSystem.HudPositionX != null) MasteriesSystem.HudPositionX.Value = hudRect.x / Screen.width;
                    if (MasteriesSystem.HudPositionY != null) MasteriesSystem.HudPositionY.Value = hudRect.y / Screen.height;
                    e.Use();
                }
            }

            GUI.Box(hudRect, GUIContent.none);

            float slotSize = hudRect.height - 4f;
            Rect slot1Rect = new Rect(hudRect.x + 2f, hudRect.y + 2f, slotSize, slotSize);
            Rect slot2Rect = new Rect(hudRect.x + slotSize + 6f, hudRect.y + 2f, slotSize, slotSize);

            MasteryId s1 = MasteriesSystem.GetSlotMastery(Player.m_localPlayer, 1);
            MasteryId s2 = MasteriesSystem.GetSlotMastery(Player.m_localPlayer, 2);

            DrawSlotBadge(slot1Rect, s1, 1);
            DrawSlotBadge(slot2Rect, s2, 2);

            if (Cursor.visible)
            {
                if (slot1Rect.Contains(mousePos) && s1 != MasteryId.None)
                {
                    DrawHUDTooltip(s1, mousePos);
                }
                else if (slot2Rect.Contains(mousePos) && s2 != MasteryId.None)
                {
                    DrawHUDTooltip(s2, mousePos);
                }
            }
        }

        private void DrawSlotBadge(Rect r, MasteryId id, int slotNumber)
        {
            if (id != MasteryId.None && MasteriesSystem.Catalog.TryGetValue(id, out var def) && def.IconTexture != null)
            {
                GUI.DrawTexture(r, def.IconTexture, ScaleMode.ScaleToFit);
            }
            else
            {
                GUI.Box(r, slotNumber == 1 ? "I" : "II");
            }
        }

        /// <summary>
        /// Uses the current rank's perks and title when rank info exists. Otherwise it shows the
        /// mastery summary and the literal "Iniciado" title.
        /// </summary>
        private void DrawHUDTooltip(MasteryId id, Vector2 pos)
        {
            if (!MasteriesSystem.Catalog.TryGetValue(id, out var def)) return;
            Player player = Player.m_localPlayer;
            MasteryRankInfo currentInfo = def.GetCurrentRankInfo(player);
            string perks = currentInfo != null ? currentInfo.GetPerks() : def.GetSummary();
            string rankTitle = currentInfo != null ? currentInfo.GetTitle() : "Iniciado";

            string text = $"<b><color=#FFD700>{def.GetName()} ({rankTitle})</color></b>\n" +
                          $"<size=10><color=#A0A0A0>{def.GetCategory()}</color></size>\n\n" +
                          $"{perks}";

            float tipW = 270f;
            float tipH = 115f;
            // The tooltip opens to the left of the cursor and flips to the right when it would
            // start within 10 px of the left edge. Example: a cursor at x = 200 gives 200 - 280 =
            // -80, so it moves to x = 220.
            Rect tipRect = new Rect(pos.x - tipW - 10f, pos.y, tipW, tipH);

            if (tipRect.x < 10f) tipRect.x = pos.x + 20f;

            GUI.Box(tipRect, text, tooltipBoxStyle);
        }

        /// <summary>
        /// Coordinates here are relative to the window. The order matters: cards set the hover and
        /// selection during their draw, and the description panel drawn after them reads those
        /// values in the same pass.
        /// </summary>
        private void DrawMenuWindow(int windowId)
        {
            hoveredMastery = MasteryId.None;

            Player player = Player.m_localPlayer;
            MasteryId slot1 = MasteriesSystem.GetSlotMastery(player, 1);
            MasteryId slot2 = MasteriesSystem.GetSlotMastery(player, 2);

            // A default selection prefers slot I, then slot II, then BeastShaman, so the
            // description panel always has something to show.
            if (selectedMastery == MasteryId.None)
            {
                if (slot1 != MasteryId.None) selectedMastery = slot1;
                else if (slot2 != MasteryId.None) selectedMastery = slot2;
                else selectedMastery = MasteryId.BeastShaman;
            }

            // The language flag comes from SoldaVia.ModLanguage; every visible string in the
            // window has a Spanish and an English form chosen by it.
            bool isEs = !SoldaVia.ModLanguage.IsEnglish;

            string titleText = isEs ? "CÓDICE DE MAESTRÍAS Y DOMA v0.8.4" : "MASTERY & TAMING CODEX v0.8.4";
            
            float titleH = 24f;
            GUI.Label(new Rect(0, 8f, menuRect.width, titleH), titleText, titleStyle);

            // Close only clears the flag; the window disappears on the next OnGUI, which no longer
            // calls GUI.Window.
            if (GUI.Button(new Rect(menuRect.width - 34f, 8f, 24f, 24f), "X")) Close();

            float tabW = 210f;
            float tabH = 26f;
            // Tabs are centred around the window middle with a 16 px gap. At width 780 they start
            // at x = 172 and x = 398.
            Rect tabMasteries = new Rect(menuRect.width * 0.5f - tabW - 8f, 36f, tabW, tabH);
            Rect tabCorral = new Rect(menuRect.width * 0.5f + 8f, 36f, tabW, tabH);

            // GUI.color tints the following controls, so it is set per tab and reset to white
            // before the content is drawn.
            GUI.color = (activeTab == 0) ? new Color(1.0f, 0.85f, 0.3f) : new Color(0.7f, 0.7f, 0.7f);
            if (GUI.Button(tabMasteries, isEs ? "👑 CÓDICE DE MAESTRÍAS" : "👑 MASTERY CODEX", buttonCardStyle)) activeTab = 0;

            GUI.color = (activeTab == 1) ? new Color(0.3f, 0.9f, 1.0f) : new Color(0.7f, 0.7f, 0.7f);
            if (GUI.Button(tabCorral, isEs ? "🐾 MONITOR DE CORRALES Y DOMA" : "🐾 CORRAL & TAMING MONITOR", buttonCardStyle)) activeTab = 1;

            GUI.color = Color.white;

            if (activeTab == 0)
            {
                // CREATURE MASTERIES CATEGORY
                float secCreatureY = 70f;
                float cardW = 166f;
                float cardH = 148f;
                float gapX = 16f;

                string headerC = isEs ? "🐺 MAESTRÍAS DE CRIATURAS" : "🐺 CREATURE MASTERIES";
                GUI.Label(new Rect(32f, secCreatureY, 400f, 20f), headerC, headerCategoryStyle);

                // Four cards at x = 32, 214, 396 and 578 end at 744, inside the 780 px window.
                // Vertically the rows sit at 92 to 240 and 270 to 418, and the description panel
                // at 424 to 519.
                MasteryId[] creatures = { MasteryId.BeastKing, MasteryId.FeralBastion, MasteryId.AlphaBloodline, MasteryId.StormBeasts };
                for (int i = 0; i < creatures.Length; i++)
                {
                    Rect r = new Rect(32f + i * (cardW + gapX), secCreatureY + 22f, cardW, cardH);
                    DrawMasteryCard(r, creatures[i], player, slot1, slot2);
                }

                // PLAYER CATEGORY
                float secPlayerY = secCreatureY + cardH + 30f;
                string headerP = isEs ? "🛡️ MAESTRÍAS DEL JUGADOR" : "🛡️ PLAYER MASTERIES";
                GUI.Label(new Rect(32f, secPlayerY, 400f, 20f), headerP, headerCategoryStyle);

                MasteryId[] player_masteries = { MasteryId.MasterTamer, MasteryId.GrandCavalier, MasteryId.ApexTracker, MasteryId.BeastShaman };
                for (int i = 0; i < player_masteries.Length; i++)
                {
                    Rect r = new Rect(32f + i * (cardW + gapX), secPlayerY + 22f, cardW, cardH);
                    DrawMasteryCard(r, player_masteries[i], player, slot1, slot2);
                }

                float descPanelY = secPlayerY + cardH + 28f;
                Rect descPanelR = new Rect(32f, descPanelY, menuRect.width - 64f, 95f);
                // Drawn after all eight cards, so the hover captured during this pass is already
                // set.
                DrawDescriptionPanel(descPanelR, player, isEs);
            }
            else
            {
                // RENDER CORRAL MONITOR TAB
                Rect tabContentArea = new Rect(28f, 70f, menuRect.width - 56f, menuRect.height - 85f);
                // The corral area spans 724x475 below the tab row, using GUILayout inside its own
                // area rather than fixed rectangles.
                DrawCorralMonitor(tabContentArea, player, isEs);
            }

            // Only the top 36 px band drags the window. It is placed after the other controls so
            // the X button in that band still gets its click.
            GUI.DragWindow(new Rect(0, 0, menuRect.width, 36f));
        }

        /// <summary>
        /// Kept as a field so the scroll offset survives between frames.
        /// </summary>
        private Vector2 corralScrollPos = Vector2.zero;

        private void DrawCorralMonitor(Rect area, Player player, bool isEs)
        {
            // The scan runs on every OnGUI call while this tab is visible, not once per frame; the
            // header text states the same 35 m radius.
            var reports = RemoteTamingTracker.ScanLocalTamingCreatures(35f);
            
            GUILayout.BeginArea(area);
            GUILayout.Label(isEs ? "<b>📡 MONITOR DE CORRALES Y CRIATURAS EN DOMESTICACIÓN (35m)</b>" : "<b>📡 CORRAL & TAMING MONITOR (35m)</b>", headerCategoryStyle);
            GUILayout.Space(4f);

            // A null and an empty report list are treated alike and show the hint text instead of
            // a scroll view.
            if (reports == null || reports.Count == 0)
            {
                GUILayout.Space(30f);
                string emptyMsg = isEs ? "<color=#A0A0A0>No se detectaron criaturas en proceso de domesticación en un radio de 35 metros.\nAcércate a un corral con animales alimentándose desde cofres o arroja comida al suelo.</color>" : "<color=#A0A0A0>No taming creatures detected within 35 meters.\nMove closer to a pen with creatures feeding from chests or ground food.</color>";
                GUILayout.Label(emptyMsg, subtitleStyle);
            }
            else
            {
                corralScrollPos = GUILayout.BeginScrollView(corralScrollPos, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                
                for (int i = 0; i < reports.Count; i++)
                {
                    var r = reports[i];
                    GUILayout.BeginVertical(GUI.skin.box);
                    
                    GUILayout.BeginHorizontal();
                    // Stars are shown only for a positive count, which also keeps the repeat count
                    // passed to new string non-negative.
                    string starsStr = r.Stars > 0 ? $"<color=#FFD700>{new string('★', r.Stars)}</color> " : "";
                    GUILayout.Label($"<b>{r.Name}</b> {starsStr}({r.Species})", headerCategoryStyle);
                    GUILayout.FlexibleSpace();
                    GUILayout.Label(string.Format(isEs ? "<color=#A0A0A0>Distancia: {0:F1}m</color>" : "<color=#A0A0A0>Distance: {0:F1}m</color>", r.Distance), subtitleStyle);
                    GUILayout.EndHorizontal();

                    // Draw Bar
                    int barLength = 20;
                    // Example: progress 0.63 gives RoundToInt(12.6) = 13 filled cells and 7 empty
                    // ones. Mathf.Max keeps the empty count at zero if progress exceeds 1.
                    int filled = Mathf.RoundToInt(r.TamingProgress01 * barLength);
                    string bar = new string('█', filled) + new string('░', Mathf.Max(0, barLength - filled));
                    // The colour changes at 0.8 and 0.4, giving three bands for near-complete,
                    // midway and early progress.
                    string pCol = r.TamingProgress01 >= 0.8f ? "#00FF7F" : r.TamingProgress01 >= 0.4f ? "#00E5FF" : "#FFD700";
                    
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(string.Format(isEs ? "Doma: <color={0}>[{1}] {2:F0}%</color>" : "Taming: <color={0}>[{1}] {2:F0}%</color>", pCol, bar, r.TamingProgress01 * 100f), headerCategoryStyle);
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    GUILayout.Label((isEs ? "• Alimentación: " : "• Feeding: ") + r.FedStatusText, subtitleStyle);
                    GUILayout.Space(12f);
                    GUILayout.Label((isEs ? "• Proceso: " : "• Progress: ") + r.SimulationStatusText, subtitleStyle);
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    GUILayout.Label(string.Format(isEs ? "• Cofres de comida: <color=#00E5FF>{0}</color>" : "• Food chests: <color=#00E5FF>{0}</color>", r.ChestFoodName), subtitleStyle);
                    GUILayout.EndHorizontal();
                    
                    GUILayout.EndVertical();
                    GUILayout.Space(4f);
                }
                
                GUILayout.EndScrollView();
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Card ids not in the catalog draw nothing. A card counts as unlocked from rank Iniciado
        /// upward. Hovering sets both hoveredMastery and selectedMastery, so the selection follows
        /// the mouse.
        /// </summary>
        private void DrawMasteryCard(Rect r, MasteryId id, Player player, MasteryId s1, MasteryId s2)
        {
            if (!MasteriesSystem.Catalog.TryGetValue(id, out var def)) return;
            MasteryRank rank = def.GetRank(player);
            bool unlocked = rank >= MasteryRank.Iniciado;

            bool isS1 = (s1 == id);
            bool isS2 = (s2 == id);
            bool isEquipped = isS1 || isS2;

            if (r.Contains(Event.current.mousePosition))
            {
                hoveredMastery = id;
                selectedMastery = id; 

                // Right-click with shift or control resets that mastery through
                // MasteriesSystem.ResetMastery and consumes the event.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 1)
                {
                    if (Event.current.shift || Event.current.control)
                    {
                        MasteriesSystem.ResetMastery(player, id);
                        Event.current.Use();
                    }
                }
            }

            string label;
            if (!unlocked)
            {
                label = SoldaVia.ModLanguage.IsEnglish ? "🔒 LOCKED" : "🔒 BLOQUEADA";
            }
            else
            {
                string stars = "";
                // One star per rank step. Example: a rank with integer value 3 gives three stars.
                for (int i = 0; i < (int)rank; i++) stars += "★";
                string tagS1 = SoldaVia.ModLanguage.IsEnglish ? "[SLOT I]" : "[RANURA I]";
                string tagS2 = SoldaVia.ModLanguage.IsEnglish ? "[SLOT II]" : "[RANURA II]";
                
                // An equipped card shows its slot tag instead of stars and name.
                label = isS1 ? tagS1 : (isS2 ? tagS2 : $"{stars} {def.GetName()}");
            }

            // The button is drawn with empty content. The highlight, icon, rank badge and caption
            // are layered over it afterwards. A click always calls ToggleMastery, locked or not,
            // and the outcome is left to MasteriesSystem.
            if (GUI.Button(r, GUIContent.none, buttonCardStyle))
            {
                selectedMastery = id;
                MasteriesSystem.ToggleMastery(player, id);
            }

            // The selection outline is drawn after the button so it appears on top. The previous
            // GUI.color is restored afterwards.
            if (selectedMastery == id)
            {
                Color oldC = GUI.color;
                GUI.color = new Color(1.0f, 0.85f, 0.30f, 0.85f);
                GUI.Box(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), GUIContent.none);
                GUI.color = oldC;
            }

            float texSize = 96f;
            Rect texRect = new Rect(r.x + (r.width - texSize) / 2f, r.y + 8f, texSize, texSize);
            if (def.IconTexture != null)
            {
                // Locked icons are greyed out. The colour is then reset to plain white, not to its
                // earlier value.
                if (!unlocked) GUI.color = new Color(0.40f, 0.40f, 0.40f, 0.7f);
                GUI.DrawTexture(texRect, def.IconTexture, ScaleMode.ScaleToFit);
                GUI.color = Color.white;
            }

            if (unlocked)
            {
                // GranMaestro shows a starred V; every other unlocked rank shows R and its integer
                // value.
                string rankIndicator = rank == MasteryRank.GranMaestro ? "★ V" : $"R {(int)rank}";
                GUI.color = rank == MasteryRank.GranMaestro ? new Color(1.0f, 0.85f, 0.20f) : Color.white;
                GUI.Box(new Rect(r.x + r.width - 34f, r.y + 4f, 30f, 18f), rankIndicator);
                GUI.color = Color.white;
            }

            Rect titleR = new Rect(r.x + 4f, r.y + texSize + 12f, r.width - 8f, 26f);
            if (isEquipped)
            {
                // Caption colour marks slot I, slot II and locked cards differently. Unequipped
                // unlocked cards keep white.
                GUI.color = isS1 ? new Color(1.0f, 0.82f, 0.20f) : new Color(0.20f, 0.85f, 1.0f);
            }
            else if (!unlocked)
            {
                GUI.color = new Color(0.85f, 0.45f, 0.45f);
            }
            GUI.Label(titleR, label, buttonCardStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Describes the hovered mastery, or the selected one when nothing is hovered, with three
        /// layouts: locked, at or above GranMaestro, and in progress. Some masteries add an extra
        /// status line. BeastShaman below GranMaestro also gets a ritual button drawn over the
        /// panel.
        /// </summary>
        private void DrawDescriptionPanel(Rect r, Player player, bool isEs)
        {
            MasteryId active = (hoveredMastery != MasteryId.None) ? hoveredMastery : selectedMastery;
            MasteryDefinition def = null;
            if (active != MasteryId.None)
                MasteriesSystem.Catalog.TryGetValue(active, out def);

            string desc;
            if (def != null)
            {
                MasteryRank rank = def.GetRank(player);
                MasteryRankInfo currInfo = def.GetCurrentRankInfo(player);
                MasteryRankInfo nextInfo = def.GetNextRankInfo(player);
                int progress = def.GetProgress(player);
                
                if (rank == MasteryRank.Locked)
                {
                    MasteryRankInfo iniciado = def.Ranks.ContainsKey(MasteryRank.Iniciado) ? def.Ranks[MasteryRank.Iniciado] : null;
                    // Without an Iniciado entry in Ranks, the target falls back to 25 and the
                    // quest text and perks to empty. Perk newlines are flattened so the text fits
                    // the 95 px panel.
                    int targetReq = iniciado != null ? iniciado.RequiredAmount : 25;
                    string targetDesc = iniciado != null ? iniciado.GetQuestDesc() : "";
                    string targetPerks = iniciado != null ? iniciado.GetPerks() : "";

                    desc = string.Format(isEs ? "<b><color=#FF5555>🔒 {0}: {1}</color></b>  <i><color=#A0A0A0>({2})</color></i>\n" +
                                     "<b><color=#FFD700>Hazaña para Rango I (Iniciado):</color></b> {3}\n" +
                                     "<b><color=#55FF88>Progreso Cuantitativo:</color></b> {4} / {5}  |  <color=#88D888>Poder al desbloquear: {6}</color>"
                                     : "<b><color=#FF5555>🔒 {0}: {1}</color></b>  <i><color=#A0A0A0>({2})</color></i>\n" +
                                     "<b><color=#FFD700>Feat for Rank I (Initiate):</color></b> {3}\n" +
                                     "<b><color=#55FF88>Quantitative Progress:</color></b> {4} / {5}  |  <color=#88D888>Power on unlock: {6}</color>",
                                     isEs ? "MAESTRÍA BLOQUEADA" : "LOCKED MASTERY",
                                     def.GetName(), def.GetCategory(),
                                     targetDesc,
                                     progress, targetReq,
                                     targetPerks.Replace("\n", " "));
                }
                else if (rank >= MasteryRank.GranMaestro)
                {
                    desc = string.Format(isEs ? "<b><color=#FFD700>👑 {0}: {1} (GRAN MAESTRO ★★★★★)</color></b>  <i><color=#A0A0A0>({2})</color></i>\n" +
                                     "<b><color=#55FF88>¡Dominio Supremo Alcanzado!</color></b> {3}\n" +
                                     "<color=#FFD700>{4}</color>"
                                     : "<b><color=#FFD700>👑 {0}: {1} (GRANDMASTER ★★★★★)</color></b>  <i><color=#A0A0A0>({2})</color></i>\n" +
                                     "<b><color=#55FF88>Supreme Mastery Achieved!</color></b> {3}\n" +
                                     "<color=#FFD700>{4}</color>",
                                     def.GetName(), currInfo != null ? currInfo.GetTitle() : (isEs ? "Gran Maestro" : "Grandmaster"), def.GetCategory(),
                                     def.GetSummary(),
                                     currInfo != null ? currInfo.GetPerks().Replace("\n", "  |  ") : "");
                }
                else
                {
                    // When there is no next rank info, the target equals current progress, so the
                    // line reads as n / n.
                    int targetVal = nextInfo != null ? nextInfo.RequiredAmount : progress;
                    string targetDesc = nextInfo != null ? nextInfo.GetQuestDesc() : "";
                    string targetPerks = nextInfo != null ? nextInfo.GetPerks().Replace("\n", " ") : "";

                    desc = string.Format(isEs ? "<b><color=#55FF88>✔ {0}: {1} (Rango {2})</color></b>  <i><color=#A0A0A0>({3})</color></i>\n" +
                                     "<b>Poderes Activos:</b> <color=#FFD700>{4}</color>\n" +
                                     "<b><color=#55FF88>Siguiente Rango ({5}):</color></b> {6}  [Progreso: {7} / {8}]\n" +
                                     "<color=#88D888>Próximo Poder: {9}</color>"
                                     : "<b><color=#55FF88>✔ {0}: {1} (Rank {2})</color></b>  <i><color=#A0A0A0>({3})</color></i>\n" +
                                     "<b>Active Powers:</b> <color=#FFD700>{4}</color>\n" +
                                     "<b><color=#55FF88>Next Rank ({5}):</color></b> {6}  [Progress: {7} / {8}]\n" +
                                     "<color=#88D888>Next Power: {9}</color>",
                                     def.GetName(), currInfo != null ? currInfo.GetTitle() : rank.ToString(), (int)rank, def.GetCategory(),
                                     currInfo != null ? currInfo.GetPerks().Replace("\n", "  |  ") : "",
                                     nextInfo != null ? nextInfo.GetTitle() : "",
                                     targetDesc,
                                     progress, targetVal,
                                     targetPerks);
                }

                if (def.Id == MasteryId.ApexTracker)
                {
                    // The 15, 20, 3 and 2 targets appear here only as text; the counters are read
                    // from the player's custom data.
                    string extra = string.Format(isEs ? "\n<color=#A0FFA0>🎯 Remates Proyectil: {0}/15  |  Enemigos 1★+: {1}/20  |  Biomas: {2}/3  |  Jefes Distancia: {3}/2</color>"
                                                 : "\n<color=#A0FFA0>🎯 Projectile Finishes: {0}/15  |  1★+ Foes: {1}/20  |  Biomes: {2}/3  |  Ranged Bosses: {3}/2</color>",
                                                 MasteryDefinition.GetCustomInt(player, "TM_Apex_ProjectileKills"),
                                                 MasteryDefinition.GetCustomInt(player, "TM_Apex_StarKills"),
                                                 MasteryDefinition.GetCustomInt(player, "TM_Apex_BiomeCount"),
                                                 MasteryDefinition.GetCustomInt(player, "TM_Apex_BossCount"));
                    desc += extra;
                }
                else if (def.Id == MasteryId.BeastShaman)
                {
                    // A missing pact time becomes -2000, so the remaining cooldown is 0 whenever
                    // SavedClock is at least 0. Example: rank 5 with a clock of 1000 and a last
                    // pact at 700 gives 600 - 300 = 300, shown as "300s CD".
                    float lastPactTime = player.m_customData.ContainsKey("TM_LastPactTime") ? float.Parse(player.m_customData["TM_LastPactTime"]) : -2000f;
                    float cooldownMax = (int)rank >= 5 ? 600f : 900f;
                    float remaining = Mathf.Max(0f, cooldownMax - (MasteriesGameplayPatches.SavedClock - lastPactTime));
                    string cdStr = remaining > 0 ? $"{remaining:F0}s CD" : (isEs ? "Listo" : "Ready");
                    
                    // The first three entries here only test whether the custom-data key exists.
                    string extra = string.Format(isEs ? "\n<color=#80D8FF>🌿 Ofrenda: {0}  |  Consagración: {1}  |  Ritual Protección: {2}  |  Pacto de Vida: {3}</color>"
                                                 : "\n<color=#80D8FF>🌿 Offering: {0}  |  Consecration: {1}  |  Protection Ritual: {2}  |  Life Pact: {3}</color>",
                                                 player.m_customData.ContainsKey("TM_Shaman_Ritual_Offering") ? "✔" : (isEs ? "Pendiente" : "Pending"),
                                                 player.m_customData.ContainsKey("TM_Shaman_Ritual_Consecration") ? "✔" : (isEs ? "Pendiente" : "Pending"),
                                                 player.m_customData.ContainsKey("TM_Shaman_Ritual_Protection") ? "✔" : (isEs ? "Pendiente" : "Pending"),
                                                 cdStr);
                    desc += extra;
                }
                else if (def.Id == MasteryId.MasterTamer)
                {
                    int speciesCount = MasteryDefinition.GetCustomInt(player, "TM_TamedSpeciesCount");
                    bool advBeast = player.m_customData.ContainsKey("TM_Tamed_AdvancedBeast");
                    bool eliteFeat = player.m_customData.ContainsKey("TM_Tamed_EliteFeat");
                    string extra = string.Format(isEs ? "\n<color=#A0E8FF>🐾 Especies Domesticadas: {0}/3  |  Bestia Avanzada: {1}  |  Doma Excepcional: {2}</color>"
                                                 : "\n<color=#A0E8FF>🐾 Tamed Species: {0}/3  |  Advanced Beast: {1}  |  Exceptional Taming: {2}</color>",
                                                 speciesCount,
                                                 advBeast ? "✔" : (isEs ? "Pendiente" : "Pending"),
                                                 eliteFeat ? "✔" : (isEs ? "Pendiente" : "Pending"));
                    desc += extra;
                }
            }
            else
            {
                desc = isEs ? "<color=#888888>Pasa el cursor sobre un medallón rúnico para ver sus 5 rangos, progreso acumulativo y poderes.\nHaz clic en cualquier maestría desbloqueada para equiparla en la Ranura I o II del Códice.</color>"
                            : "<color=#888888>Hover over any runic medallion to inspect its 5 ranks, cumulative progress, and powers.\nClick any unlocked mastery to equip it to Slot I or II in the Codex.</color>";
            }

            // The box is drawn first so the ritual button placed in its top-right corner renders
            // over the text.
            GUI.Box(r, desc, tooltipBoxStyle);

            // Ritual buttons appear only for BeastShaman below GranMaestro, and only when the next
            // rank is Veterano or higher. The rank is re-read here because the earlier local
            // variable is scoped to the text block.
            if (def != null && def.Id == MasteryId.BeastShaman)
            {
                MasteryRank rank = def.GetRank(player);
                if (rank < MasteryRank.GranMaestro)
                {
                    MasteryRank targetRank = rank + 1;
                    if (targetRank >= MasteryRank.Veterano)
                    {
                        Rect btnR = new Rect(r.x + r.width - 245f, r.y + 6f, 235f, 28f);
                        bool isCompleted = false;
                        bool traitMet = false;
                        string btnLabel = "";

                        if (targetRank == MasteryRank.Veterano)
                        {
                            // Completion here requires the stored value to be exactly "true",
                            // while the status line above accepts any stored value for the same
                            // key.
                            isCompleted = player.m_customData.ContainsKey("TM_Shaman_Ritual_Offering") && player.m_customData["TM_Shaman_Ritual_Offering"] == "true";
                            int distinctCount = MasteriesSystem.CountDistinctTrophies(player);
                            // The Veterano ritual asks for at least three distinct trophies,
                            // counted by MasteriesSystem.CountDistinctTrophies.
                            traitMet = distinctCount >= 3;
                            btnLabel = isCompleted ? (isEs ? "✔ Ofrenda Consumada" : "✔ Offering Completed") : (isEs ? $"★ Ofrenda ({distinctCount}/3 Trofeos)" : $"★ Offering ({distinctCount}/3 Trophies)");
                        }
                        else if (targetRank == MasteryRank.Experto)
                        {
                            isCompleted = player.m_customData.ContainsKey("TM_Shaman_Ritual_Consecration") && player.m_customData["TM_Shaman_Ritual_Consecration"] == "true";
                            traitMet = MasteriesSystem.HasAdvancedTrophy(player);
                            btnLabel = isCompleted ? (isEs ? "✔ Consagración Realizada" : "✔ Consecration Done") : (traitMet ? (isEs ? "★ Consagración Espiritual" : "★ Spiritual Consecration") : (isEs ? "★ Consagración (Falta Trofeo)" : "★ Consecration (Need Trophy)"));
                        }
                        else if (targetRank == MasteryRank.Maestro)
                        {
                            isCompleted = player.m_customData.ContainsKey("TM_Shaman_Ritual_Protection") && player.m_customData["TM_Shaman_Ritual_Protection"] == "true";
                            traitMet = MasteriesSystem.HasBossTrophy(player);
                            btnLabel = isCompleted ? (isEs ? "✔ Pacto Sellado" : "✔ Pact Sealed") : (traitMet ? (isEs ? "★ Ritual de Protección" : "★ Protection Ritual") : (isEs ? "★ Ritual (Falta Trofeo Jefe)" : "★ Ritual (Need Boss Trophy)"));
                        }
                        else if (targetRank == MasteryRank.GranMaestro)
                        {
                            isCompleted = player.m_customData.ContainsKey("TM_Shaman_Ritual_SupremeCommunion") && player.m_customData["TM_Shaman_Ritual_SupremeCommunion"] == "true";
                            btnLabel = isCompleted ? (isEs ? "✔ Comunión Suprema" : "✔ Supreme Communion") : (isEs ? "★ Consumar Comunión" : "★ Consummate Communion");
                            // For GranMaestro the label depends only on completion, while the
                            // requirement flag affects only the button colour.
                            traitMet = player.m_customData.ContainsKey("TM_Shaman_PactTriggered") && player.m_customData["TM_Shaman_PactTriggered"] == "true";
                        }

                        Color oldC = GUI.color;
                        // Green means done, amber means the requirement is not yet met, and gold
                        // means ready. The button stays clickable in every case.
                        if (isCompleted) GUI.color = new Color(0.40f, 0.90f, 0.50f, 0.90f);
                        else if (!traitMet) GUI.color = new Color(0.90f, 0.75f, 0.40f, 0.95f);
                        else GUI.color = new Color(1.0f, 0.85f, 0.25f, 1.0f);

                        if (GUI.Button(btnR, btnLabel, buttonCardStyle))
                        {
                            if (isCompleted)
                            {
                                // An already-completed ritual only re-runs the rank check, so a
                                // rank that was not granted earlier can still be awarded.
                                def.CheckRankUp(player);
                                player.Message(MessageHud.MessageType.Center, isEs ? "Este ritual ya fue consumado. Rango evaluado." : "This ritual has already been consummated. Rank evaluated.");
                            }
                            else
                            {
                                // TryPerformShamanRitual decides whether the ritual succeeds.
                                // Success is announced in the centre and triggers a rank check;
                                // failure messages go to the top-left.
                                bool success = MasteriesSystem.TryPerformShamanRitual(player, targetRank, out string msg);
                                player.Message(success ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, msg);
                                if (success)
                                {
                                    def.CheckRankUp(player);
                                }
                            }
                        }
                        // Restores the tint saved before the button so later GUI drawing is
                        // unaffected.
                        GUI.color = oldC;
                    }
                }
            }
        }
    }
}
