/*
 * Compile-time string constants for the mod's version, plugin identity and bilingual Spanish and
 * English UI copy, each built by concatenating literals and other constants so the compiler folds
 * it into a single literal. The version parts feed the public, display and assembly strings, while
 * the codex, welcome and Hugin texts embed CopyVersion instead, so they change only when
 * CopyVersion does. Because these are constants, their values are copied into any assembly that
 * references them, and such assemblies need rebuilding after an edit.
 */
namespace TameMate
{
    // Single point of truth for dynamic mod versioning and localized UX copy.
    public static class TameMateVersion
    {
        /// <summary>
        /// Changing Major, Minor or Patch updates PublicVersion, DisplayVersion, FullTitle and
        /// AssemblyVersionString together.
        /// </summary>
        public const string Major = "0";
        public const string Minor = "8";
        public const string Patch = "5";
        public const string ReleaseStage = "HOTFIX";

        public const string PublicVersion = Major + "." + Minor + "." + Patch;
        public const string DisplayVersion = Major + "." + Minor + "." + Patch;
        public const string UpdateTitle = "GP-04 Compatibility Hotfix";
        /// <summary>
        /// Traces to "TameMate 0.8.5 — " followed by UpdateTitle.
        /// </summary>
        public const string FullTitle = "TameMate " + DisplayVersion + " — " + UpdateTitle;

        // Backward-safe assembly/UI identifier.
        public const string AssemblyVersionString = Major + "." + Minor + "." + Patch + ".0";

        // Backward-safe plugin ID.
        public const string PluginGuid = "solrerex.tamemate.lineages";
        public const string PluginName = "TameMate Lineages Compatibility";

        // 0.8.4 complete bilingual release-aligned copy.
        public const string CopyVersion = "0.8.4";

        /// <summary>
        /// The codex titles in both languages embed CopyVersion, so with its current value they
        /// read v0.8.4.
        /// </summary>
        public const string GuidebookTitleSpanish = "📜 CÓDICE DE TAMEMATE v" + CopyVersion + " · GUÍA Y CONFIGURACIÓN";
        public const string GuidebookTitleEnglish = "📜 TAMEMATE CODEX v" + CopyVersion + " · GUIDE & SETTINGS";
        public const string DifficultyCodexTitle = "📜 CÓDICE DE DIFICULTAD Y EXPERIENCIA v" + CopyVersion;
        public const string DifficultyCodexTitleEn = "📜 DIFFICULTY & EXPERIENCE CODEX v" + CopyVersion;
        public const string RpgCodexTitleSpanish = "Códice del Personaje | Adaptive RPG Archetypes (v" + CopyVersion + ")";
        public const string RpgCodexTitleEnglish = "Character Codex | Adaptive RPG Archetypes (v" + CopyVersion + ")";
        public const string MasteriesTitleSpanish = "CÓDICE DE MAESTRÍAS Y DOMA v" + CopyVersion;
        public const string MasteriesTitleEnglish = "MASTERY & TAMING CODEX v" + CopyVersion;

        /// <summary>
        /// Unity rich-text tags set colour and size. The key names in brackets are literal text, so
        /// a change of key binding also means editing these strings.
        /// </summary>
        public const string WelcomeTitleEs = "<color=#FFD700>⚔ ¡Bienvenido a TameMate " + CopyVersion + "!</color>";
        public const string WelcomeSubtitleEs = "<size=15>Pulsa <color=#55FF88>[F11]</color> para Dificultad, <color=#55FF88>[F10]</color> para Arquetipos RPG o <color=#55FF88>[F7]</color> para Maestrías.</size>";
        /// <summary>
        /// Joins the title and subtitle with a newline, which gives a two-line message.
        /// </summary>
        public const string WelcomeMessageEs = WelcomeTitleEs + "\n" + WelcomeSubtitleEs;
        public const string WelcomeTitleEn = "<color=#FFD700>⚔ Welcome to TameMate " + CopyVersion + "!</color>";
        public const string WelcomeSubtitleEn = "<size=15>Press <color=#55FF88>[F11]</color> for Difficulty, <color=#55FF88>[F10]</color> for RPG Archetypes or <color=#55FF88>[F7]</color> for Masteries.</size>";
        public const string WelcomeMessageEn = WelcomeTitleEn + "\n" + WelcomeSubtitleEn;

        public const string HuginTitleEs = "<color=#FFD700>⚔ TameMate " + CopyVersion + " · Community Hotfix & Cataclysm Integration</color>";
        public const string HuginTitleEn = "<color=#FFD700>⚔ TameMate " + CopyVersion + " · Community Hotfix & Cataclysm Integration</color>";
        /// <summary>
        /// Adjacent literals are joined with + into one constant. Each bullet ends with "\n", and
        /// "\n\n" leaves a blank line after the greeting and another before the closing bullet.
        /// </summary>
        public const string HuginTextEs = "¡Saludos, noble guerrero! Has despertado bajo el manto de Odín con el don de vincularte con las bestias del décimo mundo.\n\n" +
            "• Pulsa <color=#55FF88>[F11]</color> en cualquier momento para ajustar la <color=#FFD700>Dificultad Personalizada</color> (Fácil, Normal, Difícil, Supreme), consultar la Guía del Códice y calibrar estrellas SLS.\n" +
            "• Pulsa <color=#55FF88>[F10]</color> para abrir el <color=#FFD700>Códice del Personaje</color> (Adaptive RPG Archetypes) e inspeccionar tu afinidad, especializaciones híbridas y desglose de combate.\n" +
            "• Pulsa <color=#55FF88>[F7]</color> para acceder al <color=#FFD700>Códice de Maestrías Nórdicas</color>, equipar sendas rúnicas y realizar rituales chamánicos.\n" +
            "• Rueda <color=#55FF88>[U]</color>: tus compañeros en postura <color=#55FF88>Defensiva</color> escoltan en cuña sin estorbar y solo atacan si tú o ellos son agredidos, o si tú golpeas a un enemigo.\n" +
            "• <color=#55FF88>[F9]</color>: rescata compañeros caídos en tu tumba con protección divina.\n\n" +
            "• Consagra pasivas con trofeos: consulta Jefes en F11. El trofeo oceánico se usa desde inventario.";
        /// <summary>
        /// English counterpart of HuginTextEs, with the same keys in the same order.
        /// </summary>
        public const string HuginTextEn = "Greetings, noble warrior! You have awoken under Odin's mantle with the gift of bonding with the beasts of the tenth realm.\n\n" +
            "• Press <color=#55FF88>[F11]</color> at any time to adjust <color=#FFD700>Custom Difficulty</color> (Easy, Normal, Hard, Supreme), browse the Codex Guide, and calibrate SLS stars.\n" +
            "• Press <color=#55FF88>[F10]</color> to open the <color=#FFD700>Character Codex</color> (Adaptive RPG Archetypes) and inspect your affinity, hybrid specializations, and combat breakdown.\n" +
            "• Press <color=#55FF88>[F7]</color> for the <color=#FFD700>Norse Masteries Codex</color>, equipping runic paths and conducting shamanic rituals.\n" +
            "• Wheel <color=#55FF88>[U]</color>: your companions in <color=#55FF88>Defensive</color> posture escort in wedge formation without crowding and only attack if you or they are hit, or if you strike first.\n" +
            "• <color=#55FF88>[F9]</color>: rescue fallen companions at your tombstone with divine shielding.\n\n" +
            "• Consecrate boss passives with trophies: check Bosses in F11. The soldavia is used from inventory.";
    }
}
