/*
 * Holds one catalog record per translatable text: the source string, its Spanish and English
 * renderings, and the localization token they are registered under.
 */
namespace TameMate.SoldaVia
{
    internal static partial class LanguageCatalog
    {
        internal sealed class Entry
        {
            public string Source;
            public string Spanish;
            public string English;
            public string Token;

            /// <summary>
            /// Stores the arguments as given, without null checks.
            /// </summary>
            public Entry(string source, string spanish, string english, string token)
            {
                Source = source;
                Spanish = spanish;
                English = english;
                Token = token;
            }
        }
    }
}
