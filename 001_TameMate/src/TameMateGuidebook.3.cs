/*
 * Shows an in-game bilingual guide window for the TameMate companion features, drawn with Unity's
 * immediate-mode GUI. A static open flag and static chapter, language and scroll state are shared
 * by the key handling in Update and the drawing in OnGUI, so they survive reopening and are common
 * to every instance. Opening saves the cursor state, frees the cursor, calls
 * SoldaVia.PassiveGuide.Invalidate and registers two plain-text summaries as known texts on the
 * local player; closing restores the saved cursor. OnGUI draws a header with language, close and
 * difficulty controls, eight tabs, and a scroll view holding either the clickable index or one
 * chapter, whose text comes from GetChapterSpanish or GetChapterEnglish.
 */
using System;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Only the Unity callbacks Awake, OnDestroy, Update and OnGUI are per instance; all guide
    /// state is static, so two live instances would both draw the window and both react to F11 in
    /// the same frame.
    /// </summary>
    public sealed class TameMateGuidebook : MonoBehaviour
    {
        /// <summary>
        /// The values are only compared for equality to pick strings, styles and button tints;
        /// their numeric order plays no part.
        /// </summary>
        private enum GuideLanguage
        {
            Spanish,
            English
        }

        /// <summary>
        /// Static, so the language chosen with the header buttons carries over after closing and
        /// reopening; it starts as Spanish each time the program loads.
        /// </summary>
        private static GuideLanguage currentLanguage = GuideLanguage.Spanish;
        /// <summary>
        /// Index 0 is the interactive index and 1 to 7 are chapters; every assignment in this class
        /// keeps it within 0 to 7 (wraps modulo 8, number keys 0 to 7, Previous only above 1, Next
        /// only below 7).
        /// </summary>
        private static int currentChapter = 0;
        /// <summary>
        /// Reset to zero on every chapter change so a newly opened chapter starts at its top
        /// instead of at the previous chapter's offset.
        /// </summary>
        private static Vector2 scrollPos = Vector2.zero;

        /// <summary>
        /// Set by Awake and cleared by OnDestroy, so with several instances it refers to the one
        /// whose Awake ran last until any of them is destroyed.
        /// </summary>
        public static TameMateGuidebook Instance { get; private set; }
        /// <summary>
        /// Gates the per-frame cursor and navigation work in Update and the whole of OnGUI; only
        /// Open sets it true and only Close sets it false.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Together with prevLockMode this holds the cursor state captured by Open, which Close
        /// writes back; before any Open they hold false and CursorLockMode.None, the defaults.
        /// </summary>
        private static bool prevCursorVisible;
        private static CursorLockMode prevLockMode;
        /// <summary>
        /// Built lazily by EnsureStyles the first time OnGUI draws and then kept for the program's
        /// lifetime, since they are static and never reset.
        /// </summary>
        private static GUIStyle windowStyle, titleStyle, sectionHeaderStyle, bodyStyle, buttonStyle, activeButtonStyle, tabStyle, activeTabStyle;

        /// <summary>
        /// Exposes this component as the shared Instance; nothing else is initialised here because
        /// the GUI styles need GUI.skin, which is only available during OnGUI.
        /// </summary>
        void Awake() { Instance = this; }
        /// <summary>
        /// Closing first means the cursor is put back to its saved state if the object is destroyed
        /// while the guide is showing, before Instance is cleared.
        /// </summary>
        void OnDestroy() { if (IsOpen) Close(); Instance = null; }

        /// <summary>
        /// The cursor state is captured on every call, so it holds the pre-open state only when
        /// IsOpen was false; Toggle calls Open only in that case, and the F11 path goes through
        /// Toggle.
        /// </summary>
        public static void Open()
        {
            // This runs first on every opening, before any chapter text is requested from
            // SoldaVia.PassiveGuide.
            SoldaVia.PassiveGuide.Invalidate();
            // The inventory is hidden only when it reports itself visible and its instance exists,
            // so the call is skipped during scenes where InventoryGui has no instance.
            if (InventoryGui.IsVisible() && InventoryGui.instance != null) InventoryGui.instance.Hide();
            // Set before the cursor is captured and changed; the order among these assignments
            // does not matter since none of them reads IsOpen.
            IsOpen = true;
            // Saved before the two lines below overwrite them, otherwise Close would restore the
            // freed, visible cursor instead of the game's own state.
            prevCursorVisible = Cursor.visible;
            prevLockMode = Cursor.lockState;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Update repeats this call with 0.15 on every frame while the guide is open, so this
            // first value covers the opening frame.
            Character.SetTakeInputDelay(0.2f);
            // Runs on every opening, re-adding the same two keyed texts each time.
            RegisterValheimCompendiumLore();
        }

        /// <summary>
        /// Only the cursor is restored; the input delay, the hidden inventory and the chapter,
        /// language and scroll position are left as they are, so the next Open resumes on the same
        /// chapter.
        /// </summary>
        public static void Close()
        {
            IsOpen = false;
            Cursor.visible = prevCursorVisible;
            Cursor.lockState = prevLockMode;
        }

        /// <summary>
        /// Used by the F11 handler in Update; because it calls Open only when closed, Open's cursor
        /// snapshot is never taken from the guide's own unlocked cursor on this path.
        /// </summary>
        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        /// <summary>
        /// Polls keys every frame on each instance, whether or not the window is open, so F11 works
        /// as an opener even while nothing is drawn.
        /// </summary>
        void Update()
        {
            // F11 is ignored whenever CommandWheel.IsTypingOrUiActive returns true; the return
            // stops the same frame from also treating other keys as guide navigation after the
            // toggle.
            if (Input.GetKeyDown(KeyCode.F11) && !CommandWheel.IsTypingOrUiActive())
            {
                Toggle();
                return;
            }

            if (IsOpen)
            {
                // Re-applied every frame because other game code may lock or hide the cursor again
                // while the guide is showing; OnGUI does the same on each GUI event.
                Character.SetTakeInputDelay(0.15f);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                // Escape is checked before the navigation keys and returns at once, so a frame
                // that closes the guide never also changes chapter.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    Close();
                    return;
                }

                // Arrow navigation between capítulos 0-7
                if (Input.GetKeyDown(KeyCode.LeftArrow))
                {
                    // Adding 8 before the modulo keeps the result non-negative: from chapter 0, (0
                    // - 1 + 8) % 8 = 7, so Left wraps from the index to the last chapter.
                    currentChapter = (currentChapter - 1 + 8) % 8;
                    scrollPos = Vector2.zero;
                    return;
                }
                if (Input.GetKeyDown(KeyCode.RightArrow))
                {
                    // Wraps the other way: from chapter 7, (7 + 1) % 8 = 0 returns to the index.
                    currentChapter = (currentChapter + 1) % 8;
                    scrollPos = Vector2.zero;
                    return;
                }

                // Number keys 1 to 8 jump directly to tabs 1 - 8 (index first)
                for (int i = 0; i < 8; i++)
                {
                    // Unity's KeyCode values for Alpha1 to Alpha8 and for Keypad1 to Keypad8 are
                    // consecutive, so adding i picks the i-th key; key 1 gives chapter 0 (the
                    // index) and key 8 gives chapter 7.
                    if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                    {
                        currentChapter = i;
                        scrollPos = Vector2.zero;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Registers the two summary texts under fixed titles; it does nothing without a local
        /// player, so opening the guide from a menu before a player exists skips it.
        /// </summary>
        public static void RegisterValheimCompendiumLore()
        {
            // Unity's overloaded bool conversion treats a destroyed player object as false, not
            // only a null reference.
            if (!Player.m_localPlayer) return;
            // Any exception from AddKnownText is swallowed, so a failure here never stops the
            // guide from opening; it is the last step of Open.
            try
            {
                // Both languages are registered on every call, independent of currentLanguage,
                // each under its own fixed title.
                Player.m_localPlayer.AddKnownText("TameMate (Español)", FullGuideSpanishText);
                Player.m_localPlayer.AddKnownText("TameMate (English)", FullGuideEnglishText);
            }
            catch {}
        }

        /// <summary>
        /// Builds every style together, keyed on windowStyle alone, so either all eight exist or
        /// none do; it must run inside OnGUI because GUI.skin is only valid there.
        /// </summary>
        private void EnsureStyles()
        {
            // Returns early after the first successful build, so later changes to GUI.skin have no
            // effect on these cached styles.
            if (windowStyle != null) return;

            windowStyle = new GUIStyle(GUI.skin.window) { padding = new RectOffset(16, 16, 16, 16) };
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = new Color(1f, 0.84f, 0f); // Valheim Gold

            sectionHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = true };
            sectionHeaderStyle.normal.textColor = new Color(0.2f, 0.9f, 1f); // Cyan Header pops clearly against dark slate

            bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = true };
            bodyStyle.normal.textColor = Color.white; // Pure White for maximum readability

            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold, richText = true };
            buttonStyle.normal.textColor = Color.white;

            // Copying buttonStyle carries its font size, bold weight and rich text over, so the
            // active variant differs only in its yellow text.
            activeButtonStyle = new GUIStyle(buttonStyle);
            activeButtonStyle.normal.textColor = Color.yellow;

            tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 11, fontStyle = FontStyle.Bold, wordWrap = true };
            tabStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);

            // Copied from tabStyle after its colour is set, then only the text colour is replaced,
            // so active and inactive tabs share size and wrapping.
            activeTabStyle = new GUIStyle(tabStyle);
            activeTabStyle.normal.textColor = new Color(1f, 0.88f, 0.2f);
        }

        /// <summary>
        /// Unity calls this several times per frame for layout, input and repaint events; the same
        /// GUILayout calls must be made in each pass, which is why chapter switches from tabs end
        /// the pass early.
        /// </summary>
        void OnGUI()
        {
            if (!IsOpen) return;
            EnsureStyles();
            // Repeats Update's cursor forcing on every GUI event, so the cursor stays usable even
            // on frames where another script changes it after Update.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The window is capped at 760 by 580 and keeps a 20-pixel margin each side on small
            // screens; on 1920x1080 this gives w = 760, h = 580, x = 580, y = 250, and on a
            // 700-pixel-wide screen w = 660 and x = 20.
            float w = Mathf.Min(760f, Screen.width - 40f);
            float h = Mathf.Min(580f, Screen.height - 40f);
            float x = (Screen.width - w) * 0.5f;
            float y = (Screen.height - h) * 0.5f;

            // Solid background box
            GUI.backgroundColor = new Color(0.08f, 0.10f, 0.12f, 0.97f);
            // Drawn with an absolute rectangle before the layout area begins, so the box sits
            // behind all layout content; the tint set just above applies to it.
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, windowStyle);

            // The 14-pixel inset on every side keeps controls inside the box's border; all
            // GUILayout positions below are relative to this area.
            GUILayout.BeginArea(new Rect(x + 14f, y + 14f, w - 28f, h - 28f));

            // Top Bar: Title & Language Toggle & Close
            GUILayout.BeginHorizontal();
            GUILayout.Label(currentLanguage == GuideLanguage.Spanish ? "📜 CÓDICE DE TAMEMATE v0.6.8 · GUÍA Y CONFIGURACIÓN" : "📜 TAMEMATE CODEX v0.6.8 · GUIDE & SETTINGS", titleStyle);
            // oldBg captures the dark slate tint set before the box, so each later restore returns
            // to that tint rather than to whatever colour was active before OnGUI started.
            Color oldBg = GUI.backgroundColor;
            GUI.backgroundColor = currentLanguage == GuideLanguage.Spanish ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.2f, 0.2f, 0.2f);
            // The highlight style is chosen from the language before the click is handled, so a
            // language change shows its new highlight from the next GUI pass onward.
            if (GUILayout.Button("🇪🇸 Español", currentLanguage == GuideLanguage.Spanish ? activeButtonStyle : buttonStyle, GUILayout.Width(85), GUILayout.Height(26))) currentLanguage = GuideLanguage.Spanish;
            GUI.backgroundColor = currentLanguage == GuideLanguage.English ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.2f, 0.2f, 0.2f);
            if (GUILayout.Button("🇬🇧 English", currentLanguage == GuideLanguage.English ? activeButtonStyle : buttonStyle, GUILayout.Width(85), GUILayout.Height(26))) currentLanguage = GuideLanguage.English;
            GUI.backgroundColor = new Color(0.8f, 0.2f, 0.2f);
            // Close only clears IsOpen and restores the cursor; the rest of this pass still draws,
            // and the next OnGUI call returns at its first check.
            if (GUILayout.Button("✕", buttonStyle, GUILayout.Width(30), GUILayout.Height(26))) Close();
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            // Global Difficulty Row
            bool en = currentLanguage == GuideLanguage.English;
            // Read once before the buttons, so a click in this pass still highlights the old
            // difficulty until the next pass reads the new value.
            GameDifficulty currentDiff = DifficultyManager.Current;
            GUILayout.BeginHorizontal();
            GUILayout.Label(en ? "<b>⚔ Global Difficulty:</b>" : "<b>⚔ Dificultad Global:</b>", bodyStyle, GUILayout.Width(135));
            // Only these four values get buttons, in this fixed order.
            foreach (GameDifficulty diff in new[] { GameDifficulty.Facil, GameDifficulty.Normal, GameDifficulty.Dificil, GameDifficulty.Supreme })
            {
                bool active = currentDiff == diff;
                GUI.backgroundColor = active ? new Color(0.95f, 0.7f, 0.15f) : new Color(0.16f, 0.20f, 0.24f);
                // DifficultyManager.SetDifficulty is called with the clicked value and true, even
                // when that value is already the current one.
                if (GUILayout.Button(DifficultyManager.GetDisplayName(diff, en), active ? activeButtonStyle : buttonStyle, GUILayout.Height(25f))) DifficultyManager.SetDifficulty(diff, true);
            }
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();
            // The description is wrapped in rich-text colour and size tags, which render because
            // bodyStyle enables richText.
            GUILayout.Label("<color=#B8E2F2><size=11>" + DifficultyManager.GetSummaryDescription(currentDiff, en) + "</size></color>", bodyStyle);

            GUILayout.Space(6f);

            // Category Tabs (Index + 7 Capítulos)
            string[] tabs = currentLanguage == GuideLanguage.Spanish ? 
                new[] { "📋 Índice", "1. Teclas", "2. Duelos", "3. Rueda 'U'", "4. Equipar", "5. Alforjas", "6. Tiers", "7. Pasivas" } : 
                new[] { "📋 Index", "1. Hotkeys", "2. Dueling", "3. 'U' Wheel", "4. Equip", "5. Bags", "6. Tiers", "7. Bosses" };

            // Both tab arrays hold eight labels, matching the modulo 8 and the eight number keys
            // in Update, with entry 0 being the index.
            GUILayout.BeginHorizontal();
            for (int i = 0; i < tabs.Length; i++)
            {
                bool active = currentChapter == i;
                GUI.backgroundColor = active ? new Color(0.9f, 0.65f, 0.15f) : new Color(0.18f, 0.22f, 0.25f);
                if (GUILayout.Button(tabs[i], active ? activeTabStyle : tabStyle, GUILayout.Height(28f)))
                {
                    currentChapter = i;
                    scrollPos = Vector2.zero;
                    // GUIUtility.ExitGUI aborts the rest of this GUI pass; the chapter has changed
                    // mid-event, so drawing on would produce different controls than the layout
                    // pass measured.
                    GUIUtility.ExitGUI();
                }
            }
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);

            // Scrollview Content Container
            Event evc = Event.current;
            // Wheel movement is added by hand before BeginScrollView so the view opens at the
            // updated offset; each wheel step is scaled by 32, so a delta of 3 moves 96 pixels.
            if (evc != null && evc.type == EventType.ScrollWheel)
            {
                scrollPos.y += evc.delta.y * 32f;
            }
            // The two flags leave the horizontal bar automatic and always show the vertical bar;
            // the returned position is stored back so manual and dragged scrolling persist between
            // passes.
            scrollPos = GUILayout.BeginScrollView(scrollPos, false, true);

            // Chapter 0 is the only value routed to the index; 1 to 7 go to the chapter getters,
            // which is why their default branches are not reached from here.
            if (currentChapter == 0)
            {
                DrawInteractiveIndex(oldBg);
            }
            else
            {
                // These starting values are overwritten by both getters, which assign both out
                // parameters on every path.
                string chTitle = "";
                string chBody = "";
                if (currentLanguage == GuideLanguage.Spanish)
                {
                    GetChapterSpanish(currentChapter, out chTitle, out chBody);
                }
                else
                {
                    GetChapterEnglish(currentChapter, out chTitle, out chBody);
                }

                GUILayout.Label(chTitle, sectionHeaderStyle);
                GUILayout.Space(6f);
                // bodyStyle's rich text renders the bold and italic tags in the chapter strings,
                // and its word wrap lets long lines fit the scroll view's width.
                GUILayout.Label(chBody, bodyStyle);
                GUILayout.Space(14f);

                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.22f, 0.32f, 0.42f);
                // Returning to the index resets the scroll so the index list starts at its top.
                if (GUILayout.Button(currentLanguage == GuideLanguage.Spanish ? "⬅ Volver al Índice" : "⬅ Back to Index", buttonStyle, GUILayout.Width(160), GUILayout.Height(28f)))
                {
                    currentChapter = 0;
                    scrollPos = Vector2.zero;
                }
                GUILayout.FlexibleSpace();
                // Previous is drawn only from chapter 2 upward, so from chapter 1 the way back is
                // the Back to Index button.
                if (currentChapter > 1)
                {
                    if (GUILayout.Button(currentLanguage == GuideLanguage.Spanish ? "◀ Anterior" : "◀ Previous", buttonStyle, GUILayout.Width(110), GUILayout.Height(28f)))
                    {
                        currentChapter--;
                        scrollPos = Vector2.zero;
                        GUIUtility.ExitGUI();
                    }
                }
                // Next is drawn only below chapter 7, so the last chapter has no forward button
                // and does not wrap to the index the way the Right arrow does.
                if (currentChapter < 7)
                {
                    GUI.backgroundColor = new Color(0.85f, 0.60f, 0.15f);
                    if (GUILayout.Button(currentLanguage == GuideLanguage.Spanish ? "Siguiente ▶" : "Next ▶", activeButtonStyle, GUILayout.Width(110), GUILayout.Height(28f)))
                    {
                        currentChapter++;
                        scrollPos = Vector2.zero;
                    }
                }
                GUI.backgroundColor = oldBg;
                GUILayout.EndHorizontal();
            }

            // Closes the scroll view opened above for both the index and the chapter branch,
            // keeping Begin and End calls paired.
            GUILayout.EndScrollView();

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // The hint mentions keys 1 to 8 because Update maps them to tabs 0 to 7, with key 1
            // opening the index itself.
            GUILayout.Label(currentLanguage == GuideLanguage.Spanish ? "<color=#AAAAAA>Haz clic en cualquier sección o usa las flechas ◀ ▶ / teclas 1-8. Presiona ESC para cerrar.</color>" : "<color=#AAAAAA>Click any section or use ◀ ▶ arrows / keys 1-8. Press ESC to close.</color>", bodyStyle);
            GUILayout.FlexibleSpace();
            // A second close control at the footer, behaving exactly like the header's cross
            // button.
            if (GUILayout.Button(currentLanguage == GuideLanguage.Spanish ? "Cerrar" : "Close", buttonStyle, GUILayout.Width(90), GUILayout.Height(24f))) Close();
            GUILayout.EndHorizontal();

            // Closes the area begun after the background box; every Begin call in this method is
            // matched before it.
            GUILayout.EndArea();
        }

        /// <summary>
        /// oldBg is passed in so the tint can be restored after the index buttons change it,
        /// matching the rest of OnGUI.
        /// </summary>
        private void DrawInteractiveIndex(Color oldBg)
        {
            bool isSpanish = currentLanguage == GuideLanguage.Spanish;
            GUILayout.Label(isSpanish ? "📋 ÍNDICE INTERACTIVO DEL CÓDICE (HAZ CLIC PARA ABRIR EL CAPÍTULO)" : "📋 INTERACTIVE CODEX INDEX (CLICK ANY TOPIC TO OPEN CHAPTER)", sectionHeaderStyle);
            GUILayout.Space(6f);
            // The text names keys 2 to 8 because key n selects chapter n - 1 in Update, so
            // chapters 1 to 7 sit on keys 2 to 8.
            GUILayout.Label(isSpanish ? "Selecciona cualquiera de los capítulos inferiores con el clic izquierdo del ratón (o pulsa las teclas <b>2 al 8</b>):" : "Click any chapter button below with your left mouse button (or press keys <b>2 to 8</b>):", bodyStyle);
            GUILayout.Space(10f);

            string[] chapterTitles = isSpanish ? new[] {
                "1. ⚡ Teclas Rápidas y Controles de Montura — Rueda 'U', Alforjas (Mayús+E), Recolección (Clic Der.) y Ataque/Minería (Clic Izq.)",
                "2. 🐺 Domesticación Universal y Duelos de Honor — Cómo domar cualquier bestia de Valheim o Monstrum por comida o combate (<30% HP)",
                "3. 🎺 Rueda de Silbidos y Comandos Tácticos ('U') — Órdenes, Conductas, Formaciones, Grupos 1-8 y Atributos RPG",
                "4. ⚔️ Equipamiento por Barra Rápida (1-8) y Minería Montada — Armas, picos y armaduras visibles por nivel en humanoides",
                "5. 🎒 Alforjas e Inventario Universal — Capacidad dinámica de 6 a 32 casillas y protección total de botín al morir",
                "6. 🧬 Jerarquía de los 11 Tiers, Elixires y No-Muertos (Undead) — Evolución permanente, Luna de Sangre y forma espectral",
                "7. Pasivas de jefes: beneficios de cada rango, tu estado y consagración"
            } : new[] {
                "1. ⚡ Hotkeys & Mount Controls — 'U' Wheel, Saddlebags (Shift+E), Smooth Foraging (Right Click) & Attack/Mining (Left Click)",
                "2. 🐺 Universal Taming & Combat Dueling — How to tame any Valheim or Monstrum beast via food or combat duel (<30% HP)",
                "3. 🎺 Whistle Wheel & Tactical Commands ('U') — Orders, Stances, Formations, Squad Groups 1-8 & RPG Attributes",
                "4. ⚔️ Quick Hotbar Equipping (1-8) & Mounted Mining — Visible weapons, pickaxes, and level-gated armor on humanoids",
                "5. 🎒 Universal Saddlebags & Storage — Dynamic 6 to 32 slot inventories and full loot drop protection on death",
                "6. 🧬 The 11 Biome Tiers, Ascension Elixirs & Undead — Permanent evolution, Blood Moon events, and spectral form",
                "7. 👑 Passive Boss Powers, Deep North Lord & Jörmungandr — Permanent pack buffs and the coastal Tide Altar"
            };

            // Seven titles give buttons for chapters 1 to 7; the button index i maps to chapter i
            // + 1 because chapter 0 is this index.
            for (int i = 0; i < chapterTitles.Length; i++)
            {
                int chapNum = i + 1;
                GUI.backgroundColor = new Color(0.16f, 0.24f, 0.32f, 0.95f);
                // The title is shown whole on each button at a fixed 38-pixel height; long entries
                // are not wrapped since buttonStyle leaves wordWrap off.
                if (GUILayout.Button(chapterTitles[i], buttonStyle, GUILayout.Height(38f)))
                {
                    currentChapter = chapNum;
                    scrollPos = Vector2.zero;
                }
                GUILayout.Space(5f);
            }
            GUI.backgroundColor = oldBg;
        }

        /// <summary>
        /// Fills the title and text for a Spanish chapter from literals; chapter 7 and the default
        /// branch also pass their strings through SoldaVia hooks that may change them.
        /// </summary>
        private static void GetChapterSpanish(int chapter, out string title, out string content)
        {
            switch (chapter)
            {
                case 1:
                    title = "1. ⚡ TECLAS RÁPIDAS Y CONTROL PRINCIPAL";
                    content = "<b>[ U ]</b> : Abre la Rueda Rúnica de Órdenes. (Mientras esté abierta, presionar los números del 1 al 8 elige directamente la orden sin consumir pociones ni cambiar armas de tu barra rápida).\n" +
                              "<b>[ Mayús + E ] (o Agacharse + E)</b> : Abre las Alforjas e inventario universal del compañero apuntado.\n" +
                              "<b>[ Teclas 1 al 8 apuntando a un humanoide ]</b> : Equipa directamente el arma, herramienta, escudo o armadura de esa ranura de tu barra rápida en tu compañero humanoide.\n" +
                              "<b>[ Alt + E ]</b> : Desequipa todo el equipo de tu compañero humanoide y lo devuelve a tu inventario.\n" +
                              "<b>[ J ] (Sinergia CofreFijo)</b> : Al guardar en tus cofres de base, ¡las alforjas de todos tus compañeros que te siguen también se vacían automáticamente en sus respectivos cofres!\n" +
                              "<b>[ F9 ] (Sinergia RegresoAlCadaver)</b> : Al volver a tu cadáver, tus compañeros reciben 15s de escudo divino y son rescatados a tu lado.\n" +
                              "<b>[ F ]</b> : Montar o desmontar cualquier criatura tameada (incluso no humanoides o voladoras compatibles).\n" +
                              "<b>[ Clic Izquierdo montado ]</b> : Ataque normal. ¡Si tu humanoide lleva arma o pico/hacha, atacará y minará menas o talará madera con su ataque normal!\n" +
                              "<b>[ Clic Derecho montado ]</b> : Recolección ágil humanoide. Recolecta del suelo berries (frambuesas, arándanos), piedras, madera/ramas, diente de león y setas sin ningún impacto destructivo ni tener que bajarte jamás.\n" +
                              "<b>[ F8 ]</b> : Evalúa la preparación de bioma y consejos tácticos para el siguiente Jefe.\n" +
                              "<b>[ Espacio ] (montado)</b> : Salto con aguante de montura.\n" +
                              "<b>[ Espacio / C ] (volando)</b> : Ascenso y descenso en monturas aladas.";
                    break;
                case 2:
                    title = "2. 🐺 DOMESTICACIÓN UNIVERSAL Y DUELOS DE COMBATE";
                    content = "TameMate te permite domesticar criaturas compatibles (excepto los jefes de BiomeLords) de Valheim con reglas limpias, transparentes y sin accidentes:\n\n" +
                              "<b>1. Insignias Visuales de Doma en Vista Previa (Hover):</b>\n" +
                              "• <b>🔒 [DOMA BLOQUEADA]:</b> Requiere derrotar al jefe del bioma o alcanzar el nivel necesario antes de someterla.\n" +
                              "• <b>🌾 [DOMA PACÍFICA CON COMIDA]:</b> Fauna pequeña de farmeo (Jabalíes, Cuellos, Ciervos, Gallinas). Se domestican pacíficamente con comida favorita en corrales, suelo o cofres (o noqueándolos a puño limpio desarmado). Con armas y con tu ejército mueren al instante para farmearse limpiamente.\n" +
                              "• <b>⚔️ [REQUIERE PORTAR SU TROFEO]:</b> Para someter a una bestia fuerte (Trolls, Lobos, Lox, Abominaciones, Tiers superiores), debes llevar en tu inventario el Trofeo de su especie como símbolo de supremacía vikinga.\n" +
                              "• <b>⚔️ [DOMA POR COMBATE AUTORIZADA]:</b> Llevas el trofeo en tu inventario. Lucha en combate cuerpo a cuerpo y reduce su salud a <b>menos del 35%</b> (25% en jefes) sin matarla: ¡se rendirá ante tu poder y jurará lealtad inmediata!\n\n" +
                              "<b>2. Farmeo Total sin Domas Accidentales:</b>\n" +
                              "Si no portas el trofeo de una criatura fuerte o si tu ejército ataca fauna salvaje, lucharán a muerte para que puedas recolectar pieles, carne y trofeos sin que se te unan compañeros no deseados. Se ha eliminado por completo la doma pasiva por proximidad: ninguna criatura se domesticará jamás simplemente por caminar o correr cerca de ella.";
                    break;
                case 3:
                    title = "3. 🎺 RUEDA DE SILBIDOS Y COMANDOS TÁCTICOS (TECLA 'U')";
                    content = "Presiona <b>U</b> apuntando a una criatura o al suelo para ordenar a tu manada:\n\n" +
                              "• <b>Selección Directa 1 al 8 (Protección de Barra Rápida):</b> Mientras la rueda está abierta, puedes presionar directamente las teclas numéricas del 1 al 8 para elegir tu orden al instante. TameMate aísla la barra rápida para que nunca consumas comida, pociones ni cambies de arma por error mientras das órdenes.\n" +
                              "• <b>Órdenes:</b> Sígueme, Quédate, Ve allí, Ataca, Protege, A casa, Patrulla y <b>Reunir</b>.\n" +
                              "• <b>🚪 Rescate de Cuevas y Mazmorras ('Reunir'):</b> Si tus compañeros quedan rezagados o atrapados dentro de cuevas o criptas, selecciona <b>'Reunir'</b> (o emite el silbido de reagrupación): el mod los rescatará inmediatamente teletransportándolos a tu lado en la superficie.\n" +
                              "• <b>🛡️ Conducta Defensiva Estricta (Zero-GC):</b> Tus compañeros escoltan en cuña detrás de ti respetando tu espacio personal, no persiguen enemigos por proximidad ni consumen CPU en reposo; se lanzan al combate únicamente cuando tú o la manada es atacada, o cuando tú golpeas a un enemigo.\n" +
                              "• <b>Formaciones:</b> Libre, Cuña (V), Línea, Círculo, y distancias de seguimiento (Cerca 3m, Media 7m, Lejos 12m).\n" +
                              "• <b>Grupos y Atributos:</b> Asigna escuadrones del 1 al 8 e invierte puntos RPG en Salud, Aguante, Daño, Defensa, Velocidad y Alimento.";
                    break;
                case 4:
                    title = "4. ⚔️ EQUIPAMIENTO Y MINERÍA MONTADA";
                    content = "<b>¿Qué criaturas pueden equiparse?</b>\nCualquier compañero humanoide (Trolls, Enanos Grises, Draugr, Esqueletos, Fuling, etc.).\n\n" +
                              "<b>¿Cómo equiparlos fácilmente?</b>\n" +
                              "• <b>Barra Rápida (1 al 8):</b> Coloca el arma, pico, escudo, casco o armadura (pecho/piernas) en tu barra rápida (1-8). Apunta al compañero humanoide y pulsa el número: ¡se lo equipará y se verá físicamente en su modelo!\n" +
                              "• <b>Alforjas y Auto-Equipar por Nivel:</b> Abre sus alforjas con <b>Mayús + E</b> y deposita armaduras o armas. Tu compañero se equipará automáticamente el mejor equipo compatible con su Nivel RPG.\n" +
                              "• <b>Requisitos de Nivel:</b> Las armas y armaduras avanzadas exigen nivel de compañero según su protección y poder.\n" +
                              "• <b>Desequipar Todo:</b> Pulsa <b>Alt + E</b> apuntando al compañero para recuperar todo su equipamiento a tu inventario.\n\n" +
                              "<b>Recolección y Minería desde la Montura:</b>\n" +
                              "• <b>Clic Derecho montado:</b> Tu humanoide recoge directamente del suelo berries, piedras, diente de león, ramas y setas (lo que normalmente recoges con E), enviándolos a tu inventario o a sus alforjas limpiamente sin golpes ni temblores.\n" +
                              "• <b>Clic Izquierdo montado con Arma/Herramienta:</b> Con un pico o hacha equipada, tu Troll o humanoide utiliza su ataque normal golpeando vetas de Cobre, Estaño o árboles para extraer minerales sin bajarte de la montura.";
                    break;
                case 5:
                    title = "5. 🎒 ALFORJAS E INVENTARIO UNIVERSAL";
                    content = "<b>Todas las criaturas tameadas</b> poseen alforjas nativas:\n\n" +
                              "• <b>Apertura Inmediata:</b> Apunta al compañero y presiona <b>Mayús + E</b> (o agáchate + E).\n" +
                              "• <b>📦 Sinergia de Depósito en Base [J]:</b> Al volver de una expedición y presionar [J] cerca de los cofres de base, las alforjas de todos tus compañeros que te siguen se vacían de forma inteligente y automática en los cofres clasificados.\n" +
                              "• <b>Capacidad Dinámica por Tamaño:</b>\n" +
                              "  - <i>Pequeñas (Jabalí, Cuello, Lobo, Liebre):</i> 6 casillas (3x2).\n" +
                              "  - <i>Medianas (Asksvin, Ciervo, Oso joven):</i> 12 casillas (4x3).\n" +
                              "  - <i>Grandes (Lox, Caballos):</i> 24 casillas (6x4).\n" +
                              "  - <i>Colosos (Troll, Abominación, Titanes):</i> 32 casillas (8x4, ¡un cofre andante!).\n" +
                              "• <b>💀 Preservación Total en Ultratumba:</b> Si tu compañero cae en combate y renace como No-Muerto leal, su inventario en alforjas se clona directamente (`item.Clone()`) a su nuevo cuerpo sin perder un solo ítem. Y si no pudiera llevar contenedor, el botín cae intacto a tus pies (DropOnDeath).";
                    break;
                case 6:
                    title = "6. 🧬 JERARQUÍA DE TIERS, ELIXIRES Y NO-MUERTOS (UNDEAD)";
                    content = "Las criaturas poseen 11 rangos de poder que determinan sus auras y estadísticas:\n\n" +
                              "<b>Tiers:</b> Feral → Alpha → Apex → Frostborn → Primal → Astral → Infernal → Ancestral → Supreme → Cataclysmic → Undead.\n\n" +
                              "<b>💀 Rebalanceo de No-Muertos (Undead):</b>\n" +
                              "Tasas de reaparición equilibradas (3% Fácil, 5% Normal, 7% Difícil, 10% Supreme). Conservan de forma legítima su nivel y estrellas originales sin inflación artificial, y su salud calibrada a +45% los hace desafiantes pero perfectamente derrotables.\n\n" +
                              "<b>No-Muertos (Undead) Leales Persistentes:</b>\n" +
                              "Conservan de forma permanente su forma espectral necrótica, 100% de lealtad a tu facción, 15% de robo de vida por golpe e inmunidad total al veneno y escarcha.\n\n" +
                              "<b>Elixires de Evolución y Luna de Sangre:</b>\n" +
                              "Forja elixires en el banco o caldero para ascender criaturas permanentemente. Cada 5 días el cielo carmesí dobla las mutaciones al criar.";
                    break;
                case 7:
                    title = "7. 👑 PODERES PASIVOS DE JEFES Y ASCENSIÓN DE BIOMAS POR TIERS";
                    content = "Derrotar a los Jefes de Valheim, Monstrum y BiomeLords imbuye pasivas y <b>asciende la dificultad de cada bioma en Tiers acumulativos</b>:\n\n" +
                              "• <b>Praderas:</b> Eikthyr (Nv 1) → Asmodeus (Nv 2) → Neck Lord (Nv 3)\n" +
                              "• <b>Bosque Negro:</b> El Sabio (Nv 1) → Svalt (Nv 2) → Greydwarf Lord (Nv 3)\n" +
                              "• <b>Pantano:</b> Masaósea (Nv 1) → Vrykolathas (Nv 2) → Draugr Lord (Nv 3)\n" +
                              "• <b>Montaña:</b> Moder (Nv 1) → Brutalis (Nv 2) → Fenring Lord (Nv 3)\n" +
                              "• <b>Planicies:</b> Yagluth (Nv 1) → Sythrak (Nv 2) → Lox Lord (Nv 3)\n" +
                              "• <b>Brumas, Cenizas y Norte:</b> Reina, Fader, Frozen King y Señores de Bioma ascienden a Nv 1 y 2.\n\n" +
                              "<b>Escala de Dificultad y Tiers por Jefe Derrotado:</b>\n" +
                              "Cada jefe derrotado suma un escalón de daño salvaje en su bioma (+5% en Fácil, +15% en Normal, +25% en Difícil, +40% en Supreme por jefe) y promueve a las criaturas salvajes a Tiers superiores (Alpha, Apex, Frostborn, Primal, Astral, Ancestral, Supreme).\n\n" +
                              "🌊 <b>Jefe Océano (Jörmungandr):</b> fabrica el Cuerno de las Mareas en banco nivel 1 (15 piedras, 4 quitinas, 1 núcleo de surtling y 2 trofeos de serpiente) y úsalo en el Océano. Su trofeo flota.\n\n" +
                              "<b>Consagración de pasivas (rangos 1-3):</b> lleva los trofeos en inventario y consulta el coste de Consagrar. En un trofeo colgado usa Mayús+E. El Trofeo de Jörmungandr se usa directamente desde inventario o barra rápida para mejorar Dominio Abisal. Los trofeos se consumen solo si tienes la cantidad necesaria y la Corona de Valheim puede hacer huir a las criaturas durante las pruebas.";
                    // The fixed Spanish chapter 7 text is only a base. SoldaVia.PassiveGuide may
                    // replace title and content through the refs before the appends below run.
                    SoldaVia.PassiveGuide.TryChapter(7, ref title, ref content);
                    // The appends nest from the inside out: GlobalBalance runs first on the
                    // chapter text, SpecialTiers on its result, and BiomeProgression last, so
                    // their additions stack in that order.
                    content = SoldaVia.BiomeProgression.AppendGuide(SoldaVia.SpecialTiers.AppendGuide(SoldaVia.GlobalBalance.AppendGuide(content)));
                    break;
                default:
                    title = "📜 CÓDICE DE TAMEMATE";
                    content = "Selecciona un capítulo superior para explorar la guía.";
                    // Any chapter number outside 1 to 7 gets a placeholder that
                    // SoldaVia.PassiveGuide.TryChapter may still replace, receiving the number
                    // unchanged.
                    SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    break;
            }
        }

        /// <summary>
        /// Unlike the Spanish version, the English chapters go through no SoldaVia hooks. Their
        /// text is exactly the literals below.
        /// </summary>
        private static void GetChapterEnglish(int chapter, out string title, out string content)
        {
            // Each case assigns both out parameters, so callers can read title and content
            // whatever chapter number arrives.
            switch (chapter)
            {
                case 1:
                    title = "1. ⚡ HOTKEYS & CORE CONTROLS";
                    content = "<b>[ U ]</b> : Open the Runic Command Wheel. (While open, pressing numbers 1-8 selects orders directly without consuming potions, foods, or switching hotbar weapons).\n" +
                              "<b>[ Shift + E ] (or Crouch + E)</b> : Open the targeted companion's Saddlebags container.\n" +
                              "<b>[ Keys 1 to 8 while aiming at a humanoid ]</b> : Directly equip the weapon, pickaxe, shield, or armor from that hotbar slot onto your humanoid companion.\n" +
                              "<b>[ Alt + E ]</b> : Unequip all gear from your humanoid companion back into your inventory.\n" +
                              "<b>[ J ] (CofreFijo Synergy)</b> : When depositing at base chests, your following companions' saddlebags also automatically offload into matching categorized chests!\n" +
                              "<b>[ F9 ] (RegresoAlCadaver Synergy)</b> : Teleporting to your corpse grants your battle companions a 15s divine invulnerability shield and regroups them safely by your side.\n" +
                              "<b>[ F ]</b> : Mount or dismount any tamed creature (including humanoids and flying mounts).\n" +
                              "<b>[ Left Click while mounted ]</b> : Normal attack. If your humanoid has an equipped weapon or tool (pickaxe/axe), it attacks and mines ore or chops trees with their normal attack swing!\n" +
                              "<b>[ Right Click while mounted ]</b> : Smooth humanoid forage. Gathers berries, stones, dandelions, wood/branches, and mushrooms without any ground-smashing impact or having to dismount!\n" +
                              "<b>[ F8 ]</b> : Evaluate biome boss readiness and tactical advice.\n" +
                              "<b>[ Spacebar ] (mounted)</b> : Mount jump.\n" +
                              "<b>[ Space / C ] (flying)</b> : Ascend and descend on winged creatures.";
                    break;
                case 2:
                    title = "2. 🐺 UNIVERSAL TAMING & COMBAT DUELS";
                    content = "TameMate allows you to tame compatible creatures (excluding BiomeLords bosses) in Valheim with clean mechanics and zero accidental taming:\n\n" +
                              "<b>1. Real-time Hover Badges:</b>\n" +
                              "• <b>🔒 [TAMING LOCKED]:</b> Boss defeat or required level needed before submission.\n" +
                              "• <b>🌾 [PEACEFUL FOOD TAMING]:</b> Small farm wildlife (Boars, Necks, Deer, Hens). Tamed peacefully with favorite food in pens, ground, or chests (or unarmed knockout). Weapons and companion armies kill them cleanly for farming.\n" +
                              "• <b>⚔️ [REQUIRES SPECIES TROPHY]:</b> To subdue a strong combat beast (Trolls, Wolves, Lox, Abominations, higher Tiers), you must carry its species Trophy in your inventory as proof of Viking supremacy.\n" +
                              "• <b>⚔️ [COMBAT TAMING AUTHORIZED]:</b> Trophy detected in inventory! Weaken the beast below <b>35% health</b> in melee combat to force immediate submission!\n\n" +
                              "<b>2. Clean Farming & Zero Accidental Tames:</b>\n" +
                              "Without carrying the trophy, wild beasts fight to the death so you can farm meat and materials. Proximity passive taming has been completely removed: no creature will ever tame just by running or circling around it.";
                    break;
                case 3:
                    title = "3. 🎺 WHISTLE WHEEL & COMMANDS (KEY 'U')";
                    content = "Press <b>U</b> while aiming at a companion or ground to order your pack:\n\n" +
                              "• <b>Direct 1 to 8 Selection (Hotbar Protection):</b> While the runic wheel is open, pressing 1 through 8 selects orders instantly. TameMate completely protects your hotbar so you never consume potions, foods, or switch weapons by accident.\n" +
                              "• <b>Orders:</b> Follow, Stay, Move To, Attack, Guard, Home, Patrol, and <b>Regroup</b>.\n" +
                              "• <b>🚪 Dungeon Rescue ('Regroup'):</b> If companions are left behind or stranded inside caves, crypts, or dungeons, select <b>'Regroup'</b> on the runic wheel to immediately rescue and teleport them to your side outside.\n" +
                              "• <b>🛡️ Strict Defensive Stance (Zero-GC):</b> Companions escort in a clean wedge formation respecting your personal space, do not chase nearby threats, and consume zero CPU in idle, engaging ONLY when the master/pack is attacked or you strike an enemy.\n" +
                              "• <b>Formations:</b> Free, Wedge (V), Line, Circle, and follow distances (Close 3m, Mid 7m, Far 12m).\n" +
                              "• <b>Groups & Attributes:</b> Assign squads 1-8 and invest RPG points in Health, Stamina, Damage, Defense, Speed, and Food.";
                    break;
                case 4:
                    title = "4. ⚔️ EQUIPMENT & MOUNTED MINING";
                    content = "<b>Which creatures can hold equipment?</b>\nAny humanoid companion (Trolls, Greydwarfs, Draugr, Skeletons, Fulings, etc.).\n\n" +
                              "<b>How to equip them easily:</b>\n" +
                              "• <b>Quick Hotbar (1 to 8):</b> Place any weapon, pickaxe, shield, helmet, or armor (chest/legs) in your hotbar (1-8). Look at your humanoid companion and press the hotbar number: it equips directly with full visible gear on the model!\n" +
                              "• <b>Saddlebags & Auto-Equip by Level:</b> Open their saddlebags with <b>Shift + E</b> and deposit armors or weapons. Companions automatically evaluate and equip the best gear matching their RPG Level.\n" +
                              "• <b>Level Requirements:</b> Advanced equipment requires companion level matching the item's protection and power tier.\n" +
                              "• <b>Unequip All:</b> Press <b>Alt + E</b> while aiming at your companion to return all gear safely to your inventory.\n\n" +
                              "<b>Foraging & Mining while Mounted:</b>\n" +
                              "• <b>Right Click while mounted:</b> Your humanoid smoothly gathers berries, stones, dandelions, branches, and mushrooms from the ground (everything you pick up with E) straight into inventory without violent stomps or screen shake.\n" +
                              "• <b>Left Click while mounted with Weapon/Tool:</b> With an equipped pickaxe, axe, or weapon, standard attack swings strike ore veins (Copper, Tin) and trees to harvest materials seamlessly while riding.";
                    break;
                case 5:
                    title = "5. 🎒 UNIVERSAL SADDLEBAGS & STORAGE";
                    content = "<b>Every tamed creature</b> features native saddlebag storage:\n\n" +
                              "• <b>Quick Open:</b> Aim at your companion and press <b>Shift + E</b> (or crouch + E).\n" +
                              "• <b>📦 Base Chest Offload Synergy [J]:</b> Returning to base and pressing [J] near storage chests intelligently offloads both your inventory and all following companions' saddlebags directly into organized chests.\n" +
                              "• <b>Dynamic Sizing by Creature Scale:</b>\n" +
                              "  - <i>Small (Boar, Neck, Wolf, Hare):</i> 6 slots (3x2).\n" +
                              "  - <i>Medium (Asksvin, Deer, Young Bear):</i> 12 slots (4x3).\n" +
                              "  - <i>Large (Lox, Horses):</i> 24 slots (6x4).\n" +
                              "  - <i>Colossi (Trolls, Abominations, Titans):</i> 32 slots (8x4, a true mobile cart!).\n" +
                              "• <b>💀 Total Undead Inventory Preservation:</b> If a companion falls in battle and rises as a loyal Undead, all saddlebag items clone directly (`item.Clone()`) into its new body so you never lose your gear, with a safe ground drop fallback.";
                    break;
                case 6:
                    title = "6. 🧬 TIERS, ASCENSION ELIXIRS & UNDEAD";
                    content = "Creatures possess 11 tiers of power determining their visual auras and stats:\n\n" +
                              "<b>Hierarchy:</b> Feral → Alpha → Apex → Frostborn → Primal → Astral → Infernal → Ancestral → Supreme → Cataclysmic → Undead.\n\n" +
                              "<b>💀 Calibrated Undead Rebalance:</b>\n" +
                              "Controlled spawn rates (3% Easy, 5% Normal, 7% Hard, 10% Supreme). Reanimated creatures retain their legitimate original stars without artificial inflation, and health scaled to +45% makes them challenging but fair.\n\n" +
                              "<b>Persistent Undead Loyalty:</b>\n" +
                              "Undead companions permanently keep their necrotic spectral form, 100% player faction loyalty, 15% life leech on hit, and full poison/frost immunity.\n\n" +
                              "<b>Ascension Elixirs & Blood Moon:</b>\n" +
                              "Craft elixirs to permanently evolve companions. Crimson skies double breeding mutations every 5 days.";
                    break;
                case 7:
                    title = "7. 👑 PASSIVE BOSS POWERS & OCEAN OVERLORD";
                    content = "Defeating Valheim bosses grants permanent passive pack powers:\n\n" +
                              "• <b>Eikthyr:</b> -30% running and jumping stamina drain.\n" +
                              "• <b>The Elder:</b> +40% woodcutting damage.\n" +
                              "• <b>Bonemass:</b> +25% physical and poison resistance.\n" +
                              "• <b>Moder:</b> +25% bow and projectile damage.\n" +
                              "• <b>Yagluth:</b> Fire damage and elemental mitigation.\n" +
                              "• <b>The Queen:</b> +35% pickaxe mining speed.\n" +
                              "• <b>Fader:</b> +20% raw physical damage.\n" +
                              "• <b>Deep North Lord:</b> Arctic freeze immunity.\n\n" +
                              "🌊 <b>Ocean Boss (Jörmungandr):</b> Craft the reusable Tides Horn at a level 1 workbench and use it in the Ocean to summon the Serpent Overlord.\n\n" +
                              "<b>Passive consecration (ranks 1-3):</b> carry the boss trophies and check the offering cost. Use Shift + E on a mounted trophy. Use Jormungandr's trophy directly from inventory or the hotbar to upgrade Abyssal Dominion. Trophies are consumed only when the required amount is available. Summon the ocean boss with the reusable Tides Horn, crafted at workbench level 1 for Stone15/Chitin4/SurtlingCore1/TrophySerpent2; no extra items are required to summon.";
                    break;
                default:
                    title = "📜 TAMEMATE CODEX";
                    content = "Select a chapter above to explore the guide.";
                    break;
            }
        }

        /// <summary>
        /// Built from literals on every read; it is read only when RegisterValheimCompendiumLore
        /// adds it as the Spanish known text.
        /// </summary>
        private static string FullGuideSpanishText
        {
            get
            {
                return "CÓDICE DE TAMEMATE v0.5.9 (GUÍA EN ESPAÑOL)\n" +
                       "-------------------------------------------\n" +
                       "• Tecla U: Rueda de Silbidos y Comandos tácticos.\n" +
                       "• Mayús + E: Abrir Alforjas del compañero.\n" +
                       "• Teclas 1-8 (apuntando al humanoide): Equipar arma, herramienta o armadura desde tu barra rápida.\n" +
                       "• Alt + E: Desequipar todo el equipo del compañero.\n" +
                       "• F: Montar / Desmontar criatura.\n" +
                       "• Clic Izquierdo montado: Ataque normal y picar menas/talar árboles si lleva pico o hacha.\n" +
                       "• Clic Derecho montado: Recolección limpia de berries, piedras, ramas, diente de león y setas sin impacto.\n" +
                       "• F8: Análisis de preparación para el Jefe de bioma.\n" +
                       "• Domesticación: Comida pacífica o Duelo por sumisión en combate (<30% salud).\n" +
                       "• Alforjas: Desde 6 casillas (jabalí) hasta 32 casillas (trolls) con auto-equipado por nivel.\n" +
                       "• Elixires y No-Muertos: 11 Tiers con forma Undead permanente, 100% lealtad y 15% robo de vida.";
            }
        }

        /// <summary>
        /// The English counterpart, read only by RegisterValheimCompendiumLore and stored under the
        /// English title, whichever language the window currently shows.
        /// </summary>
        private static string FullGuideEnglishText
        {
            get
            {
                return "TAMEMATE CODEX v0.5.9 (ENGLISH GUIDE)\n" +
                       "-------------------------------------\n" +
                       "• Key U: Whistle Wheel & Tactical Command Menu.\n" +
                       "• Shift + E: Open companion's Saddlebags storage.\n" +
                       "• Keys 1-8 (aiming at humanoid): Equip weapon, tool, or armor directly from your hotbar.\n" +
                       "• Alt + E: Unequip all gear from the companion.\n" +
                       "• F: Mount / Dismount creature.\n" +
                       "• Mounted Left-Click: Normal attack and mine ores/chop wood when holding a pickaxe or axe.\n" +
                       "• Mounted Right-Click: Smooth foraging of berries, stones, branches, dandelions, and mushrooms.\n" +
                       "• F8: Biome & Boss readiness report.\n" +
                       "• Taming: Peaceful food taming or Combat duel submission (<30% health).\n" +
                       "• Saddlebags: 6 slots (boar) up to 32 slots (trolls) with level-based auto-equip.\n" +
                       "• Elixirs & Undead: 11 Tiers with persistent Undead form, 100% loyalty, and 15% life leech.";
            }
        }
    }
}
