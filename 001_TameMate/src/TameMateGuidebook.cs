/*
 * Draws a modal in-game codex with Unity's immediate-mode GUI. It has a header with language and
 * global difficulty selectors, a row of eight tabs (an index page 0 and chapters 1–7), a scrolling
 * body and a footer. Static fields hold the open flag, the current page, the scroll offset and the
 * cursor state saved at opening, so every caller and every instance share one codex. Update
 * handles the F11 toggle and keyboard navigation and keeps the cursor free while open. OnGUI
 * redraws the window on each GUI event and gets chapter text from GetChapterSpanish, which passes
 * base text through ModLanguage.Text and then through several guide hooks.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TameMate
{
    /// <summary>
    /// TameMateGuidebook — elegant, interactive in-game guide codex.
    /// Features: Clickable index homepage, 7-chapter guide (English & Spanish),
    /// interactive Back / Previous / Next buttons, and a global difficulty selector.
    /// </summary>
    public sealed class TameMateGuidebook : MonoBehaviour
    {
        /// <summary>
        /// The order of the values matters: OnGUI casts ModLanguage.Index() straight to this enum,
        /// and the language buttons cast it back. Index 0 must mean Spanish and 1 must mean
        /// English.
        /// </summary>
        private enum GuideLanguage { Spanish, English }
        /// <summary>
        /// Reassigned from ModLanguage.Index() at the start of every OnGUI call, even while the
        /// codex is closed, so this initial value only lasts until the first GUI event.
        /// </summary>
        private static GuideLanguage currentLanguage = GuideLanguage.Spanish;
        /// <summary>
        /// Static, so the last page viewed survives closing and reopening. The wrap arithmetic, tab
        /// loop, index buttons and Previous/Next limits all keep it within 0–7.
        /// </summary>
        private static int currentChapter = 0; // 0: Index, 1-7: Chapters
        /// <summary>
        /// Reset to zero at every page change so a newly chosen chapter always starts at its top
        /// instead of reusing the previous chapter's scroll offset.
        /// </summary>
        private static Vector2 scrollPos = Vector2.zero;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; if more than one component exists, the one that
        /// woke last is the one stored here.
        /// </summary>
        public static TameMateGuidebook Instance { get; private set; }
        /// <summary>
        /// Gates both the keyboard navigation in Update and all drawing in OnGUI; only Open and
        /// Close change it.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Filled by Open just before it unlocks the cursor, and read back by Close. Together with
        /// prevLockMode it lets the codex return the cursor to whatever state the game had.
        /// </summary>
        private static bool prevCursorVisible;
        private static CursorLockMode prevLockMode;

        /// <summary>
        /// All eight styles are built together by EnsureStyles and kept in static fields, so they
        /// are created once and then shared by every later GUI event.
        /// </summary>
        private static GUIStyle windowStyle, titleStyle, sectionHeaderStyle, bodyStyle, buttonStyle, activeButtonStyle, tabStyle, activeTabStyle;

        private void Awake() { Instance = this; }
        /// <summary>
        /// Closing on destroy matters because IsOpen and the cursor overrides are static. Without
        /// it the flag would stay true and the cursor would stay unlocked with no component left to
        /// draw the codex or restore the cursor.
        /// </summary>
        private void OnDestroy()
        {
            if (IsOpen) Close();
            Instance = null;
        }

        /* ---------------------------------------------------------------- OPEN / CLOSE */

        public static void Open()
        {
            // PassiveGuide is invalidated at each opening, before OnGUI builds any chapter text.
            // Every chapter build calls PassiveGuide.TryChapter, so it starts from a fresh state
            // for this viewing.
            TameMate.SoldaVia.PassiveGuide.Invalidate();
            // The inventory panel is hidden first so it is not left open underneath the codex
            // window; the instance null check guards the call when no inventory GUI exists.
            if (InventoryGui.IsVisible() && InventoryGui.instance != null) InventoryGui.instance.Hide();

            IsOpen = true;
            // The cursor state is captured before the two lines below change it. Close restores
            // exactly these values, so this capture has to come first.
            prevCursorVisible = Cursor.visible;
            prevLockMode = Cursor.lockState;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // A short input delay blocks game input right away on the opening frame; Update then
            // renews a 0.15 s delay on every frame while the codex stays open.
            Character.SetTakeInputDelay(0.2f);
            // The compendium entries are written again on every opening rather than once, so they
            // pick up whatever text ModLanguage.Text yields at that moment.
            RegisterValheimCompendiumLore();
        }

        /// <summary>
        /// Only the open flag and cursor are restored here. Nothing resets the input delay, so the
        /// last delay set by Update or Open is what remains after closing.
        /// </summary>
        public static void Close()
        {
            IsOpen = false;
            Cursor.visible = prevCursorVisible;
            Cursor.lockState = prevLockMode;
        }

        /// <summary>
        /// The same entry point is used by the F11 key in Update; it flips between the two states
        /// based on the static IsOpen flag.
        /// </summary>
        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        private void Update()
        {
            // F11 can always close the codex, but it only opens it when
            // CommandWheel.IsTypingOrUiActive() is false. The early return keeps the same frame
            // from also running Escape or navigation handling on the toggle.
            if (Input.GetKeyDown(KeyCode.F11) && (IsOpen || !CommandWheel.IsTypingOrUiActive())) { Toggle(); return; }
            if (!IsOpen) return;

            // Block game input while reading codex
            Character.SetTakeInputDelay(0.15f);
            // The cursor is forced free on every frame while open, and again in OnGUI, so it stays
            // unlocked and visible even if something changes it between frames.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Escape is checked before any navigation key, so pressing it closes the codex without
            // also changing the page on that frame.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

            // Keyboard Shortcuts 1-8 for sub-chapters
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { currentChapter = (currentChapter - 1 + 8) % 8; scrollPos = Vector2.zero; return; }
            // The arrows cycle through all eight pages, including the index. LeftArrow from 0
            // gives (0 - 1 + 8) % 8 = 7, and RightArrow from 7 gives 8 % 8 = 0. The +8 keeps the
            // left operand non-negative, since in C# -1 % 8 is -1.
            if (Input.GetKeyDown(KeyCode.RightArrow)) { currentChapter = (currentChapter + 1) % 8; scrollPos = Vector2.zero; return; }

            // Number key n selects page n - 1: key 1 opens the index, key 2 chapter 1 and key 8
            // chapter 7, which is why the index page prompts for keys 2 to 8. This relies on
            // Alpha1–Alpha8 and Keypad1–Keypad8 being consecutive KeyCode values.
            for (int idx = 0; idx < 8; ++idx)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + idx) || Input.GetKeyDown(KeyCode.Keypad1 + idx))
                {
                    currentChapter = idx;
                    scrollPos = Vector2.zero;
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no local player, for example before a character is loaded.
        /// Any exception from AddKnownText is swallowed, so opening the codex never fails because
        /// of this step.
        /// </summary>
        public static void RegisterValheimCompendiumLore()
        {
            if (!Player.m_localPlayer) return;
            try
            {
                // Two compendium entries are added under fixed labels. The English entry reads
                // FullGuideEnglishText, which returns the same ModLanguage.Text result as the
                // Spanish getter.
                Player.m_localPlayer.AddKnownText("TameMate (Español)", FullGuideSpanishText);
                Player.m_localPlayer.AddKnownText("TameMate (English)", FullGuideEnglishText);
            }
            catch { }
        }

        /// <summary>
        /// Must run inside OnGUI because Unity's GUI.skin is only usable there, which is why this
        /// is not done in Awake. The windowStyle null check guards all eight assignments, since
        /// they are always set together.
        /// </summary>
        private void EnsureStyles()
        {
            if (windowStyle != null) return;
            windowStyle = new GUIStyle(GUI.skin.window) { padding = new RectOffset(16, 16, 16, 16) };
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = new Color(1f, 0.84f, 0f);
            sectionHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = true };
            sectionHeaderStyle.normal.textColor = new Color(0.2f, 0.9f, 1f);
            bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = true };
            bodyStyle.normal.textColor = Color.white;
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold, richText = true };
            buttonStyle.normal.textColor = Color.white;
            // Copying buttonStyle keeps its font size, bold face and rich text, so the active
            // variant differs only in text colour. The tab pair at activeTabStyle works the same
            // way.
            activeButtonStyle = new GUIStyle(buttonStyle);
            activeButtonStyle.normal.textColor = Color.yellow;
            tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 11, fontStyle = FontStyle.Bold, wordWrap = true };
            tabStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            activeTabStyle = new GUIStyle(tabStyle);
            activeTabStyle.normal.textColor = new Color(1f, 0.88f, 0.2f);
        }

        private void OnGUI()
        {
            // Re-read on every GUI event, even before the IsOpen check, so a language change made
            // anywhere through ModLanguage shows up on the next event.
            currentLanguage = (GuideLanguage)TameMate.SoldaVia.ModLanguage.Index();
            if (!IsOpen) return;
            EnsureStyles();

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The panel is capped at 760×580 and keeps a 20 px margin on smaller screens. On
            // 1920×1080 it is 760×580 at (580, 250); on a 700 px wide screen the width becomes 660
            // and px becomes 20.
            float width = Mathf.Min(760f, Screen.width - 40f);
            float height = Mathf.Min(580f, Screen.height - 40f);
            float px = (Screen.width - width) * 0.5f;
            float py = (Screen.height - height) * 0.5f;

            // This dark tint is applied before the Box, and it is also the value that oldBg
            // captures below.
            GUI.backgroundColor = new Color(0.08f, 0.10f, 0.12f, 0.97f);
            GUI.Box(new Rect(px, py, width, height), GUIContent.none, windowStyle);

            // The layout area sits 14 px inside the box on every side, which is why 28 is taken
            // off the width and height. Every later layout call is relative to this area until
            // EndArea.
            GUILayout.BeginArea(new Rect(px + 14f, py + 14f, width - 28f, height - 28f));

            // HEADER
            GUILayout.BeginHorizontal();
            GUILayout.Label((currentLanguage == GuideLanguage.Spanish) ? TameMate.SoldaVia.ModLanguage.Text("📜 CÓDICE DE TAMEMATE v0.7.45 · GUÍA Y CONFIGURACIÓN") : "📜 TAMEMATE CODEX v0.7.45 · GUIDE & SETTINGS", titleStyle);
            // oldBg holds the dark panel tint set above, not the tint from before OnGUI ran. Every
            // later restore in this method and in DrawInteractiveIndex returns to that panel tint.
            var oldBg = GUI.backgroundColor;
            GUI.backgroundColor = (currentLanguage == GuideLanguage.Spanish) ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.2f, 0.2f, 0.2f);
            if (GUILayout.Button("🇪🇸 Español", (currentLanguage == GuideLanguage.Spanish) ? activeButtonStyle : buttonStyle, GUILayout.Width(85f), GUILayout.Height(26f)))
            {
                currentLanguage = GuideLanguage.Spanish;
                // Writing the choice back to ModLanguage is required. Without it, the assignment
                // at the top of OnGUI would read the old index on the next event and undo the
                // click.
                TameMate.SoldaVia.ModLanguage.Select((int)currentLanguage);
            }
            GUI.backgroundColor = (currentLanguage == GuideLanguage.English) ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.2f, 0.2f, 0.2f);
            if (GUILayout.Button("🇬🇧 English", (currentLanguage == GuideLanguage.English) ? activeButtonStyle : buttonStyle, GUILayout.Width(85f), GUILayout.Height(26f)))
            {
                currentLanguage = GuideLanguage.English;
                TameMate.SoldaVia.ModLanguage.Select((int)currentLanguage);
            }
            GUI.backgroundColor = new Color(0.8f, 0.2f, 0.2f);
            if (GUILayout.Button("✕", buttonStyle, GUILayout.Width(30f), GUILayout.Height(26f))) Close();
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            var en = currentLanguage == GuideLanguage.English;
            var diff = DifficultyManager.Current;
            GUILayout.BeginHorizontal();
            GUILayout.Label(en ? "<b>⚔ Global Difficulty:</b>" : TameMate.SoldaVia.ModLanguage.Text("<b>⚔ Dificultad Global:</b>"), bodyStyle, GUILayout.Width(135f));
            // One button is drawn per difficulty, and the current one gets the gold tint and
            // active style. A click calls SetDifficulty(option, true) even when that option is
            // already selected.
            foreach (var option in new[] { GameDifficulty.Facil, GameDifficulty.Normal, GameDifficulty.Dificil, GameDifficulty.Supreme })
            {
                var selected2 = diff == option;
                GUI.backgroundColor = selected2 ? new Color(0.95f, 0.7f, 0.15f) : new Color(0.16f, 0.20f, 0.24f);
                if (GUILayout.Button(DifficultyManager.GetDisplayName(option, en), selected2 ? activeButtonStyle : buttonStyle, GUILayout.Height(25f))) DifficultyManager.SetDifficulty(option, true);
            }
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();
            // The summary is wrapped in colour and size rich-text tags, which only render because
            // bodyStyle has richText enabled.
            GUILayout.Label("<color=#B8E2F2><size=11>" + DifficultyManager.GetSummaryDescription(diff, en) + "</size></color>", bodyStyle);

            GUILayout.Space(6f);

            // TABS
            string[] tabNames = (currentLanguage == GuideLanguage.Spanish)
                ? new string[] { TameMate.SoldaVia.ModLanguage.Text("📋 Índice"), TameMate.SoldaVia.ModLanguage.Text("1. Teclas"), TameMate.SoldaVia.ModLanguage.Text("2. Duelos"), TameMate.SoldaVia.ModLanguage.Text("3. Rueda 'U'"), TameMate.SoldaVia.ModLanguage.Text("4. Equipar"), TameMate.SoldaVia.ModLanguage.Text("5. Alforjas"), "6. Tiers", TameMate.SoldaVia.ModLanguage.Text("7. Pasivas") }
                : new string[] { "📋 Index", "1. Hotkeys", "2. Dueling", "3. 'U' Wheel", "4. Equip", "5. Bags", "6. Tiers", "7. Bosses" };

            GUILayout.BeginHorizontal();
            // Both tab arrays have eight entries, so tab i maps straight to page i and matches the
            // 0–7 range used by the keyboard handling.
            for (int i = 0; i < tabNames.Length; i++)
            {
                var selected = currentChapter == i;
                GUI.backgroundColor = selected ? new Color(0.9f, 0.65f, 0.15f) : new Color(0.18f, 0.22f, 0.25f);
                if (GUILayout.Button(tabNames[i], selected ? activeTabStyle : tabStyle, GUILayout.Height(28f)))
                {
                    currentChapter = i;
                    scrollPos = Vector2.zero;
                    // ExitGUI ends the rest of this GUI event right after a tab change. The body
                    // is then not drawn for the new chapter in an event whose layout pass was
                    // measured with the old one.
                    GUIUtility.ExitGUI();
                }
            }
            GUI.backgroundColor = oldBg;
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);

            // SCROLLABLE CONTENT
            var evt = Event.current;
            // Wheel input is added to the offset by hand before BeginScrollView, at 32 px per unit
            // of delta; a delta.y of 3 moves the view 96 px.
            if (evt != null && evt.type == EventType.ScrollWheel) scrollPos.y += evt.delta.y * 32f;
            // The second and third arguments hide the horizontal scrollbar and always show the
            // vertical one; the returned offset is stored back for the next event.
            scrollPos = GUILayout.BeginScrollView(scrollPos, false, true);

            // Page 0 draws the clickable index, and pages 1–7 draw a title, a body and the
            // navigation row.
            if (currentChapter == 0)
            {
                DrawInteractiveIndex(oldBg);
            }
            else
            {
                // These initial values never reach the screen, because both getters assign the out
                // parameters on every path.
                string title = "";
                string content = "";
                if (currentLanguage == GuideLanguage.Spanish) GetChapterSpanish(currentChapter, out title, out content);
                else GetChapterEnglish(currentChapter, out title, out content);

                GUILayout.Label(title, sectionHeaderStyle);
                GUILayout.Space(6f);
                GUILayout.Label(content, bodyStyle);
                GUILayout.Space(14f);

                // INTERACTIVE EXIT BUTTONS (Back / Previous / Next)
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.22f, 0.32f, 0.42f);
                // The Back button sets page 0 without calling ExitGUI, so the index appears on the
                // next GUI event.
                if (GUILayout.Button((currentLanguage == GuideLanguage.Spanish) ? TameMate.SoldaVia.ModLanguage.Text("⬅ Volver al Índice") : "⬅ Back to Index", buttonStyle, GUILayout.Width(160f), GUILayout.Height(28f)))
                {
                    currentChapter = 0;
                    scrollPos = Vector2.zero;
                }
                GUILayout.FlexibleSpace();
                // Previous is shown only from chapter 2 upward, so it never leads to the index
                // page; from chapter 1 the Back button does that.
                if (currentChapter > 1)
                {
                    if (GUILayout.Button((currentLanguage == GuideLanguage.Spanish) ? TameMate.SoldaVia.ModLanguage.Text("◀ Anterior") : "◀ Previous", buttonStyle, GUILayout.Width(110f), GUILayout.Height(28f)))
                    {
                        currentChapter--;
                        scrollPos = Vector2.zero;
                        GUIUtility.ExitGUI();
                    }
                }
                // Next is shown for chapters 1 to 6. Chapter 7 is the last page, so currentChapter
                // never goes past 7 through this button.
                if (currentChapter < 7)
                {
                    GUI.backgroundColor = new Color(0.85f, 0.6f, 0.15f);
                    if (GUILayout.Button((currentLanguage == GuideLanguage.Spanish) ? TameMate.SoldaVia.ModLanguage.Text("Siguiente ▶") : "Next ▶", activeButtonStyle, GUILayout.Width(110f), GUILayout.Height(28f)))
                    {
                        currentChapter++;
                        scrollPos = Vector2.zero;
                    }
                }
                GUI.backgroundColor = oldBg;
                GUILayout.EndHorizontal();
            }

            GUILayout.EndScrollView();
            GUILayout.Space(8f);

            // FOOTER
            GUILayout.BeginHorizontal();
            // The footer hint is drawn outside the scroll view, so it stays visible whatever the
            // scroll position.
            GUILayout.Label((currentLanguage == GuideLanguage.Spanish) ? TameMate.SoldaVia.ModLanguage.Text("<color=#AAAAAA>Haz clic en cualquier sección o usa las flechas ◀ ▶ / teclas 1-8. Presiona ESC para cerrar.</color>") : "<color=#AAAAAA>Click any section or use ◀ ▶ arrows / keys 1-8. Press ESC to close.</color>", bodyStyle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button((currentLanguage == GuideLanguage.Spanish) ? TameMate.SoldaVia.ModLanguage.Text("Cerrar") : "Close", buttonStyle, GUILayout.Width(90f), GUILayout.Height(24f))) Close();
            GUILayout.EndHorizontal();

            // Closes the area opened with the 14 px inset. The BeginHorizontal/EndHorizontal and
            // scroll view pairs above must stay balanced inside it, or Unity's layout reports
            // mismatched groups.
            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws a heading, a prompt and one tall button per chapter. The caller's panel tint is
        /// passed in so the background colour can be restored after the loop.
        /// </summary>
        private void DrawInteractiveIndex(Color oldBg)
        {
            var es = (currentLanguage == GuideLanguage.Spanish);
            GUILayout.Label(es ? TameMate.SoldaVia.ModLanguage.Text("📋 ÍNDICE INTERACTIVO DEL CÓDICE (HAZ CLIC PARA ABRIR EL CAPÍTULO)") : "📋 INTERACTIVE CODEX INDEX (CLICK ANY TOPIC TO OPEN CHAPTER)", sectionHeaderStyle);
            GUILayout.Space(6f);
            GUILayout.Label(es ? TameMate.SoldaVia.ModLanguage.Text("Selecciona cualquiera de los capítulos inferiores con el clic izquierdo del ratón (o pulsa las teclas <b>2 al 8</b>):") : "Click any chapter button below with your left mouse button (or press keys <b>2 to 8</b>):", bodyStyle);
            GUILayout.Space(10f);

            string[] indexList = es ? new string[] {
                TameMate.SoldaVia.ModLanguage.Text("1. ⚡ Teclas Rápidas y Controles de Montura — Rueda 'U', Alforjas (Mayús+E), Recolección (Clic Der.) y Ataque/Minería (Clic Izq.)"),
                TameMate.SoldaVia.ModLanguage.Text("2. 🐺 Domesticación Universal y Duelos de Honor — Cómo domar cualquier bestia de Valheim o Monstrum por comida o combate (<30% HP)"),
                TameMate.SoldaVia.ModLanguage.Text("3. 🎺 Rueda de Silbidos y Comandos Tácticos ('U') — Órdenes, Conductas, Formaciones, Grupos 1-8 y Atributos RPG"),
                TameMate.SoldaVia.ModLanguage.Text("4. ⚔️ Equipamiento por Barra Rápida (1-8) y Minería Montada — Armas, picos y armaduras visibles por nivel en humanoides"),
                TameMate.SoldaVia.ModLanguage.Text("5. 🎒 Alforjas e Inventario Universal — Capacidad dinámica de 6 a 32 casillas y protección total de botín al morir"),
                TameMate.SoldaVia.ModLanguage.Text("6. 🧬 Jerarquía de los 11 Tiers, Elixires y No-Muertos (Undead) — Evolución permanente, Luna de Sangre y forma espectral"),
                TameMate.SoldaVia.ModLanguage.Text("7. Pasivas de jefes: beneficios de cada rango, tu estado y consagración")
            } : new string[] {
                "1. ⚡ Hotkeys & Mount Controls — 'U' Wheel, Saddlebags (Shift+E), Smooth Foraging (Right Click) & Attack/Mining (Left Click)",
                "2. 🐺 Universal Taming & Combat Dueling — How to tame any Valheim or Monstrum beast via food or combat duel (<30% HP)",
                "3. 🎺 Whistle Wheel & Tactical Commands ('U') — Orders, Stances, Formations, Squad Groups 1-8 & RPG Attributes",
                "4. ⚔️ Quick Hotbar Equipping (1-8) & Mounted Mining — Visible weapons, pickaxes, and level-gated armor on humanoids",
                "5. 🎒 Universal Saddlebags & Storage — Dynamic 6 to 32 slot inventories and full loot drop protection on death",
                "6. 🧬 The 11 Biome Tiers, Ascension Elixirs & Undead — Permanent evolution, Blood Moon events, and spectral form",
                "7. 👑 Passive Boss Powers, Deep North Lord & Jörmungandr — Permanent pack buffs and the coastal Tide Altar"
            };

            for (int i = 0; i < indexList.Length; i++)
            {
                // Button i opens chapter i + 1, because page 0 is this index. Both language arrays
                // have seven entries, matching chapters 1–7.
                int chapterNum = i + 1;
                GUI.backgroundColor = new Color(0.16f, 0.24f, 0.32f, 0.95f);
                if (GUILayout.Button(indexList[i], buttonStyle, GUILayout.Height(38f)))
                {
                    currentChapter = chapterNum;
                    scrollPos = Vector2.zero;
                }
                GUILayout.Space(5f);
            }
            GUI.backgroundColor = oldBg;
        }

        /// <summary>
        /// Each case passes its base text through ModLanguage.Text and then calls three hooks in a
        /// fixed order. PassiveGuide.TryChapter gets title and content by ref,
        /// CreatureStamina.AppendGuide returns new content, and AscensionRuntime0736.GuideChapter
        /// gets both by ref. Each hook sees the output of the ones before it, so reordering them
        /// changes the final text.
        /// </summary>
        private static void GetChapterSpanish(int chapter, out string title, out string content)
        {
            switch (chapter)
            {
                case 1:
                    title = TameMate.SoldaVia.ModLanguage.Text("1. ⚡ TECLAS RÁPIDAS Y CONTROL PRINCIPAL");
                    content = TameMate.SoldaVia.ModLanguage.Text(
                        "<b>[ U ]</b> : Abre la Rueda Rúnica de Órdenes. (Mientras esté abierta, presionar los números del 1 al 8 elige directamente la orden sin consumir pociones ni cambiar armas de tu barra rápida).\n" +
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
                        "<b>[ Espacio / C ] (volando)</b> : Ascenso y descenso en monturas aladas."
                    );
                    // These three hook calls are repeated in the same order in every case,
                    // including the default one; any change to the sequence has to be made in all
                    // eight places.
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;

                case 2:
                    title = TameMate.SoldaVia.ModLanguage.Text("2. 🐺 DOMESTICACIÓN UNIVERSAL Y DUELOS DE COMBATE");
                    content = TameMate.SoldaVia.ModLanguage.Text(
                        "TameMate te permite domesticar criaturas compatibles (excepto los jefes de BiomeLords) de Valheim con reglas limpias, transparentes y sin accidentes:\n\n" +
                        "<b>1. Insignias Visuales de Doma en Vista Previa (Hover):</b>\n" +
                        "• <b>🔒 [DOMA BLOQUEADA]:</b> Requiere derrotar al jefe del bioma o alcanzar el nivel necesario antes de someterla.\n" +
                        "• <b>🌾 [DOMA PACÍFICA CON COMIDA]:</b> Fauna pequeña de farmeo (Jabalíes, Cuellos, Ciervos, Gallinas). Se domestican pacíficamente con comida favorita en corrales, suelo o cofres (o noqueándolos a puño limpio desarmado). Con armas y con tu ejército mueren al instante para farmearse limpiamente.\n" +
                        "• <b>⚔️ [REQUIERE PORTAR SU TROFEO]:</b> Para someter a una bestia fuerte (Trolls, Lobos, Lox, Abominaciones, Tiers superiores), debes llevar en tu inventario el Trofeo de su especie como símbolo de supremacía vikinga.\n" +
                        "• <b>⚔️ [DOMA POR COMBATE AUTORIZADA]:</b> Llevas el trofeo en tu inventario. Lucha en combate cuerpo a cuerpo y reduce su salud a <b>menos del 35%</b> (25% en jefes) sin matarla: ¡se rendirá ante tu poder y jurará lealtad inmediata!\n\n" +
                        "<b>2. Farmeo Total sin Domas Accidentales:</b>\n" +
                        "Si no portas el trofeo de una criatura fuerte o si tu ejército ataca fauna salvaje, lucharán a muerte para que puedas recolectar pieles, carne y trofeos sin que se te unan compañeros no deseados. Se ha eliminado por completo la doma pasiva por proximidad: ninguna criatura se domesticará jamás simplemente por caminar o correr cerca de ella."
                    );
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;

                case 3:
                    title = TameMate.SoldaVia.ModLanguage.Text("3. 🎺 RUEDA DE SILBIDOS Y COMANDOS TÁCTICOS (TECLA 'U')");
                    content = TameMate.SoldaVia.ModLanguage.Text(
                        "Presiona <b>U</b> apuntando a una criatura o al suelo para ordenar a tu manada:\n\n" +
                        "• <b>Selección Directa 1 al 8 (Protección de Barra Rápida):</b> Mientras la rueda está abierta, puedes presionar directamente las teclas numéricas del 1 al 8 para elegir tu orden al instante. TameMate aísla la barra rápida para que nunca consumas comida, pociones ni cambies de arma por error mientras das órdenes.\n" +
                        "• <b>Órdenes:</b> Sígueme, Quédate, Ve allí, Ataca, Protege, A casa, Patrulla y <b>Reunir</b>.\n" +
                        "• <b>🚪 Rescate de Cuevas y Mazmorras ('Reunir'):</b> Si tus compañeros quedan rezagados o atrapados dentro de cuevas o criptas, selecciona <b>'Reunir'</b> (o emite el silbido de reagrupación): el mod los rescatará inmediatamente teletransportándolos a tu lado en la superficie.\n" +
                        "• <b>🛡️ Conducta Defensiva Estricta (Zero-GC):</b> Tus compañeros escoltan en cuña detrás de ti respetando tu espacio personal, no persiguen enemigos por proximidad ni consumen CPU en reposo; se lanzan al combate únicamente cuando tú o la manada es atacada, o cuando tú golpeas a un enemigo.\n" +
                        "• <b>Formaciones:</b> Libre, Cuña (V), Línea, Círculo, y distancias de seguimiento (Cerca 3m, Media 7m, Lejos 12m).\n" +
                        "• <b>Grupos y Atributos:</b> Asigna escuadrones del 1 al 8 e invierte puntos RPG en Salud, Aguante, Daño, Defensa, Velocidad y Alimento."
                    );
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;

                case 4:
                    title = TameMate.SoldaVia.ModLanguage.Text("4. ⚔️ EQUIPAMIENTO Y MINERÍA MONTADA");
                    content = TameMate.SoldaVia.ModLanguage.Text(
                        "<b>¿Qué criaturas pueden equiparse?</b>\n" +
                        "Cualquier compañero humanoide (Trolls, Enanos Grises, Draugr, Esqueletos, Fuling, etc.).\n\n" +
                        "<b>¿Cómo equiparlos fácilmente?</b>\n" +
                        "• <b>Barra Rápida (1 al 8):</b> Coloca el arma, pico, escudo, casco o armadura (pecho/piernas) en tu barra rápida (1-8). Apunta al compañero humanoide y pulsa el número: ¡se lo equipará y se verá físicamente en su modelo!\n" +
                        "• <b>Alforjas y Auto-Equipar por Nivel:</b> Abre sus alforjas con <b>Mayús + E</b> y deposita armaduras o armas. Tu compañero se equipará automáticamente el mejor equipo compatible con su Nivel RPG.\n" +
                        "• <b>Requisitos de Nivel:</b> Las armas y armaduras avanzadas exigen nivel de compañero según su protección y poder.\n" +
                        "• <b>Desequipar Todo:</b> Pulsa <b>Alt + E</b> apuntando al compañero para recuperar todo su equipamiento a tu inventario.\n\n" +
                        "<b>Recolección y Minería desde la Montura:</b>\n" +
                        "• <b>Clic Derecho montado:</b> Tu humanoide recoge directamente del suelo berries, piedras, diente de león, ramas y setas (lo que normalmente recoges con E), enviándolos a tu inventario o a sus alforjas limpiamente sin golpes ni temblores.\n" +
                        "• <b>Clic Izquierdo montado con Arma/Herramienta:</b> Con un pico o hacha equipada, tu Troll o humanoide utiliza su ataque normal golpeando vetas de Cobre, Estaño o árboles para extraer minerales sin bajarte de la montura."
                    );
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;

                case 5:
                    title = TameMate.SoldaVia.ModLanguage.Text("5. 🎒 ALFORJAS E INVENTARIO UNIVERSAL");
                    content = TameMate.SoldaVia.ModLanguage.Text(
                        "<b>Todas las criaturas tameadas</b> poseen alforjas nativas:\n\n" +
                        "• <b>Apertura Inmediata:</b> Apunta al compañero y presiona <b>Mayús + E</b> (o agáchate + E).\n" +
                        "• <b>📦 Sinergia de Depósito en Base [J]:</b> Al volver de una expedición y presionar [J] cerca de los cofres de base, las alforjas de todos tus compañeros que te siguen se vacían de forma inteligente y automática en los cofres clasificados.\n" +
                        "• <b>Capacidad Dinámica por Tamaño:</b>\n" +
                        "  - <i>Pequeñas (Jabalí, Cuello, Lobo, Liebre):</i> 6 casillas (3x2).\n" +
                        "  - <i>Medianas (Asksvin, Ciervo, Oso joven):</i> 12 casillas (4x3).\n" +
                        "  - <i>Grandes (Lox, Caballos):</i> 24 casillas (6x4).\n" +
                        "  - <i>Colosos (Troll, Abominación, Titanes):</i> 32 casillas (8x4, ¡un cofre andante!).\n" +
                        "• <b>💀 Preservación Total en Ultratumba:</b> Si tu compañero cae en combate y renace como No-Muerto leal, su inventario en alforjas se clona directamente (`item.Clone()`) a su nuevo cuerpo sin perder un solo ítem. Y si no pudiera llevar contenedor, el botín cae intacto a tus pies (DropOnDeath)."
                    );
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;

                case 6:
                    title = TameMate.SoldaVia.ModLanguage.Text("6. 🧬 JERARQUÍA DE TIERS, ELIXIRES Y NO-MUERTOS (UNDEAD)");
                    content = TameMate.SoldaVia.ModLanguage.Text(
                        "Las criaturas poseen 11 rangos de poder que determinan sus auras y estadísticas:\n\n" +
                        "<b>Tiers:</b> Feral → Alpha → Apex → Frostborn → Primal → Astral → Infernal → Ancestral → Supreme → Cataclysmic → Undead.\n\n" +
                        "<b>💀 Rebalanceo de No-Muertos (Undead):</b>\n" +
                        "Tasas de reaparición equilibradas (3% Fácil, 5% Normal, 7% Difícil, 10% Supreme). Conservan de forma legítima su nivel y estrellas originales sin inflación artificial, y su salud calibrada a +45% los hace desafiantes pero perfectamente derrotables.\n\n" +
                        "<b>No-Muertos (Undead) Leales Persistentes:</b>\n" +
                        "Conservan de forma permanente su forma espectral necrótica, 100% de lealtad a tu facción, 15% de robo de vida por golpe e inmunidad total al veneno y escarcha.\n\n" +
                        "<b>Elixires de Evolución y Luna de Sangre:</b>\n" +
                        "Forja elixires en el banco o caldero para ascender criaturas permanentemente. Cada 5 días el cielo carmesí dobla las mutaciones al criar."
                    );
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;

                case 7:
                    title = TameMate.SoldaVia.ModLanguage.Text("7. 👑 PODERES PASIVOS DE JEFES Y ASCENSIÓN DE BIOMAS POR TIERS");
                    // Chapter 7's base text is wrapped by three appenders from the inside out:
                    // BiomeProgression.AppendGuide first, then SpecialTiers.AppendGuide, then
                    // GlobalBalance.AppendGuide. After that it goes through the same three hooks
                    // as every other chapter.
                    content = TameMate.SoldaVia.GlobalBalance.AppendGuide(TameMate.SoldaVia.SpecialTiers.AppendGuide(TameMate.SoldaVia.BiomeProgression.AppendGuide(TameMate.SoldaVia.ModLanguage.Text(
                        "Derrotar a los Jefes de Valheim, Monstrum y BiomeLords imbuye pasivas y <b>asciende la dificultad de cada bioma en Tiers acumulativos</b>:\n\n" +
                        "• <b>Praderas:</b> Eikthyr (Nv 1) → Asmodeus (Nv 2) → Neck Lord (Nv 3).\n" +
                        "• <b>Bosque Negro:</b> El Sabio (Nv 1) → Svalt (Nv 2) → Greydwarf Lord (Nv 3).\n" +
                        "• <b>Pantano:</b> Masaósea (Nv 1) → Vrykolathas (Nv 2) → Draugr Lord (Nv 3).\n" +
                        "• <b>Montaña:</b> Moder (Nv 1) → Brutalis (Nv 2) → Fenring Lord (Nv 3).\n" +
                        "• <b>Planicies:</b> Yagluth (Nv 1) → Sythrak (Nv 2) → Lox Lord (Nv 3).\n" +
                        "• <b>Brumas, Cenizas y Norte:</b> Reina, Fader, Frozen King y Señores de Bioma ascienden a Nv 1 y 2.\n\n" +
                        "<b>Escala de Dificultad y Tiers por Jefe Derrotado:</b>\n" +
                        "Cada jefe derrotado suma un escalón de daño salvaje en su bioma (+5% en Fácil, +15% en Normal, +25% en Difícil, +40% en Supreme por jefe) y promueve a las criaturas salvajes a Tiers superiores (Alpha, Apex, Frostborn, Primal, Astral, Ancestral, Supreme).\n\n" +
                        "🌊 <b>Jefe Océano (Jörmungandr):</b> Derrota al Abismal Jörmungandr en el Norte Profundo y obtén su Trofeo.\n\n" +
                        "<b>Consagración de pasivas (rangos 1-3):</b> lleva los trofeos requeridos en tu inventario (salvo el Jörmungandr, que se usa desde el banco o consola) y pulsa el trofeo de la pasiva en la pestaña <i>Poderes Pasivos</i>. Los trofeos se consumen solo en la consagración en vida; si un No-Muerto o Undead conserva las mismas pasivas, las obtiene sin volver a pagar. <b>⚠️ Importante:</b> la Corona de Valheim de la Reina ahuyenta permanentemente a todas las criaturas en las pruebas de combate por tameado.\n\n" +
                        "Para consagrar estos poderes con trofeos locales, los poderes se heredan de forma permanente e imperecedera por cada linaje tameado."
                    ))));
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;

                // Any number outside 1–7, including 0, gets a placeholder title and prompt. It
                // still runs all three hooks with that chapter number, so they can supply text for
                // it.
                default:
                    title = TameMate.SoldaVia.ModLanguage.Text("📜 CÓDICE DE TAMEMATE");
                    content = TameMate.SoldaVia.ModLanguage.Text("Selecciona un capítulo superior para explorar la guía.");
                    TameMate.SoldaVia.PassiveGuide.TryChapter(chapter, ref title, ref content);
                    content = TameMate.SoldaVia.CreatureStamina.AppendGuide(chapter, content);
                    TameMate.SoldaVia.AscensionRuntime0736.GuideChapter(chapter, ref title, ref content);
                    break;
            }
        }

        private static void GetChapterEnglish(int chapter, out string title, out string content)
        {
            // Match the Spanish content while the native ModLanguage dictionary supplies English text.
            GetChapterSpanish(chapter, out title, out content);
        }

        /// <summary>
        /// A condensed version of the guide used for the compendium entries. It goes through
        /// ModLanguage.Text on every read, so the stored text depends on the language selected when
        /// RegisterValheimCompendiumLore runs.
        /// </summary>
        private static string FullGuideSpanishText
        {
            get { return TameMate.SoldaVia.ModLanguage.Text(
                "CÓDICE DE TAMEMATE v0.7.45 (GUÍA EN ESPAÑOL)\n" +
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
                "• Elixires y No-Muertos: 11 Tiers con forma Undead permanente, 100% lealtad y 15% robo de vida."
            ); }
        }

        /// <summary>
        /// Returns the Spanish getter's result, so both compendium entries get the same
        /// ModLanguage.Text output for the language active at registration.
        /// </summary>
        private static string FullGuideEnglishText
        {
            get { return FullGuideSpanishText; }
        }
    }
}
