// Stand-in for the game's Localization (assembly_guiutils): a word table that replaces $tokens.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (s_instance == null) s_instance = new Localization();
            return s_instance;
        }
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>
    /// Only records the name, with null or empty meaning English, and always returns true. The
    /// game's version also loads that language's word table.
    /// </summary>
    public bool SetupLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
        return true;
    }

    public void AddWord(string key, string value)
    {
        if (key == null) return;
        if (key.StartsWith("$")) key = key.Substring(1);
        m_translations[key] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '$')
            {
                int j = i + 1;
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                string key = text.Substring(i + 1, j - i - 1);
                // A word may itself be a token (a skill's name), which is looked up once more.
                if (key.Length > 0 && m_translations.TryGetValue(key, out var word)) sb.Append(word.StartsWith("$") && word != text ? Localize(word) : word);
                else sb.Append(text, i, j - i);
                i = j;
            }
            else { sb.Append(c); i++; }
        }
        return sb.ToString();
    }
}
