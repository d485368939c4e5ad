using TameMate.Lineages;
using Xunit;

namespace TameMate.Tests
{
    // Rules of the core and of Lineages that the difficulty and taming jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void DifficultyNamesParseInBothLanguages()
        {
            // `tm difficulty <x>` and `/dificultad <x>`.
            Assert.True(DifficultyManager.TryParseDifficulty(" HARD ", out GameDifficulty d));
            Assert.Equal(GameDifficulty.Dificil, d);
            Assert.True(DifficultyManager.TryParseDifficulty("supremo", out d));
            Assert.Equal(GameDifficulty.Supreme, d);
            Assert.False(DifficultyManager.TryParseDifficulty("imposible", out d));
            Assert.Equal(GameDifficulty.Normal, d);
        }

        [Fact]
        public void CombatTamingNeedsTheDifficultyHoldTime()
        {
            // The subdue hold lasts 4 s on Hard (2) for a creature, 15 s for a boss, and
            // breaks when the last step is older than 15 s.
            Assert.False(TamingPolicy0740.Mature(3f, 0f, 3f, 2, false));
            Assert.True(TamingPolicy0740.Mature(4f, 0f, 4f, 2, false));
            Assert.False(TamingPolicy0740.Mature(14f, 0f, 4f, 2, true));
            Assert.False(TamingPolicy0740.Mature(40f, 0f, 20f, 2, false));
            // Only tier-1 living starter animals are peaceful.
            Assert.True(TamingPolicy0740.Peaceful("deer", 1, false));
            Assert.False(TamingPolicy0740.Peaceful("Deer", 1, true));
        }
    }
}
