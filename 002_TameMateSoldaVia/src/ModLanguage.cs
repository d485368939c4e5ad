/*
 * Chooses whether the mod shows English or Spanish text, and pushes that choice into the game's
 * localization table and into string lookups. When the config setting is bound, it decides the
 * language: Select writes to it, its change event calls Refresh, and a Harmony postfix on
 * Localization.SetupLanguage calls Refresh again so Auto follows the game language. Text and Array
 * translate strings through LanguageCatalog for the current language.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace TameMate.SoldaVia
{
    public static class ModLanguage
    {
        private static bool english = true;
        private static ConfigEntry<string> setting;
        private static Action invalidateHover;
        /// <summary>
        /// Keys are compared by array reference, not contents, so each distinct source array gets
        /// its own translated copy. Keeping one cache per language means a language switch needs no
        /// clearing.
        /// </summary>
        private static readonly Dictionary<string[], string[]> EnglishArrays = new Dictionary<string[], string[]>();
        private static readonly Dictionary<string[], string[]> SpanishArrays = new Dictionary<string[], string[]>();
        /// <summary>
        /// Open-instance delegate to Localization.AddWord, found by reflection and built once when
        /// the class is initialized.
        /// </summary>
        private static readonly Action<Localization, string, string> AddWord = (Action<Localization, string, string>)Delegate.CreateDelegate(typeof(Action<Localization, string, string>), AccessTools.Method(typeof(Localization), "AddWord", new Type[] { typeof(string), typeof(string) }, null));

        public static bool IsEnglish { get { return english; } }

        public static int Index()
        {
            // 1 means English and 0 means Spanish, which is the same index Select accepts.
            return english ? 1 : 0;
        }

        public static void Configure(ConfigFile config, Action invalidate)
        {
            invalidateHover = invalidate;
            // Binds the setting only once. Later calls only replace the hover callback and
            // refresh.
            if (setting == null && config != null)
            {
                setting = config.Bind("0 - Language", "Language", "Auto", new ConfigDescription("TameMate text language: Auto follows Valheim; English or Spanish overrides only this mod. F11 language buttons also update this setting.", new AcceptableValueList<string>("Auto", "English", "Spanish")));
                setting.SettingChanged += (_, __) => Refresh();
            }
            Refresh();
        }

        public static void Select(int index)
        {
            string value = index == 0 ? "Spanish" : "English";
            if (setting != null)
            {
                // Assigning the value raises SettingChanged, which runs Refresh. Without a
                // setting, the choice is applied directly below.
                if (setting.Value != value) setting.Value = value;
            }
            else
            {
                english = index != 0;
                RegisterWords();
                PassiveGuide.Invalidate();
                if (invalidateHover != null) invalidateHover();
            }
        }

        internal static void Refresh()
        {
            string choice = setting == null ? "Auto" : setting.Value;
            bool next;
            // In Auto mode the text is English unless the game's selected language is exactly
            // "Spanish". It is also English when no Localization instance exists yet.
            if (choice == "Spanish") next = false;
            else if (choice == "English") next = true;
            else next = Localization.instance == null || Localization.instance.GetSelectedLanguage() != "Spanish";
            bool changed = english != next;
            english = next;
            // Words are registered again even when the language is unchanged, so a newly set up
            // Localization table also receives them.
            RegisterWords();
            if (changed) PassiveGuide.Invalidate();
            if (changed && invalidateHover != null) invalidateHover();
        }

        private static void RegisterWords()
        {
            var loc = Localization.instance;
            if (loc == null || AddWord == null) return;
            foreach (var e in LanguageCatalog.Entries) AddWord(loc, e.Token, english ? e.English : e.Spanish);
            AscensionRuntime0736.RegisterWords();
        }

        public static string Text(string source)
        {
            if (source == null) return null;
            LanguageCatalog.Entry entry;
            // Strings missing from the catalog come back unchanged.
            return LanguageCatalog.Lookup.TryGetValue(source, out entry) ? (english ? entry.English : entry.Spanish) : source;
        }

        public static string[] Array(string[] source)
        {
            if (source == null) return null;
            var cache = english ? EnglishArrays : SpanishArrays;
            string[] result;
            if (cache.TryGetValue(source, out result)) return result;
            result = new string[source.Length];
            // Example: for {"A","B"} with only "A" in the catalog, the result holds A's
            // translation and "B" as it is.
            for (int i = 0; i < source.Length; i++) result[i] = Text(source[i]);
            cache.Add(source, result);
            return result;
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class TameMateNativeLanguageChanged
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            ModLanguage.Refresh();
        }
    }
}
