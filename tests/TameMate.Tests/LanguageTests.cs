using TameMate.Host;
using Xunit;

namespace TameMate.Tests
{
    // The mod's language (setting, F11 buttons) through LanguageCatalog's texts and tokens.
    [Collection("Host")]
    public class LanguageTests
    {
        private readonly HostSession host;

        public LanguageTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void EnglishAndSpanishSwitchTextsAndTokens()
        {
            try
            {
                host.Run("config 0 - Language Language English");
                host.Run("pos 0 0");
                host.Run("spawn Boar 1 0 3 as LB");
                host.Run("console tame");
                // A Text source: the companion hover and `tm status`.
                Assert.Contains("Order:", host.Run("look LB"));
                host.Run("tick 1");
                Assert.Contains("level=", host.Run("console tm status"));
                // The difficulty line names the preset in the mod's language.
                Assert.Contains("Current difficulty: " + DifficultyManager.GetDisplayName(DifficultyManager.Current, true) + " (" + DifficultyManager.GetSummaryDescription(DifficultyManager.Current, true), host.Run("console tm difficulty"));
                // A token: the elixir's $tm071_text_N name.
                host.Run("give TM_Elixir_Alpha");
                Assert.Contains("Alpha Ascension Elixir (TM_Elixir_Alpha)", host.Run("inv"));
                host.Run("key F11");
                host.Run("tick 1");
                Assert.Contains("GUIDE & SETTINGS", host.Run("screen"));
                // The guidebook's button switches the language.
                host.Run("click Español");
                host.Run("tick 1");
                Assert.Contains("GUÍA Y CONFIGURACIÓN", host.Run("screen"));
                Assert.Contains("Orden:", host.Run("look LB"));
                Assert.Contains("Elixir de Ascensión Alpha (TM_Elixir_Alpha)", host.Run("inv"));
            }
            finally
            {
                host.Run("key Escape");
                host.Run("tick 1");
                host.Run("drop TM_Elixir_Alpha");
                host.Run("config 0 - Language Language Auto");
            }
        }
    }
}
