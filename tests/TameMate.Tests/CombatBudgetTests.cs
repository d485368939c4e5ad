using TameMate.SoldaVia;
using Xunit;

namespace TameMate.Tests
{
    // Wild creature damage to the player is bounded by the difficulty's budget.
    public class CombatBudgetTests
    {
        [Fact]
        public void GrownWildDamageKeepsOnlyTheAllowedGrowth()
        {
            // Normal (1), no stars, damage observed at twice its base: only 1.15x may reach the player.
            float factor = CombatBudgetPolicy0738.Factor(1, 0, false, 2f, 1f);
            Assert.Equal(1.15f, factor * 2f, 3);
            // Invalid growth leaves damage unchanged.
            Assert.Equal(1f, CombatBudgetPolicy0738.Factor(1, 0, false, float.NaN, 1f));
        }

        [Fact]
        public void LevelsAboveTheDifficultyCapAreLowered()
        {
            // Hard (2): 8 stars for creatures, 4 for bosses; lower levels and exempt ones are kept.
            Assert.Equal(9, GlobalBalancePolicy.Limit(12, 2, false, false));
            Assert.Equal(5, GlobalBalancePolicy.Limit(7, 2, true, false));
            Assert.Equal(12, GlobalBalancePolicy.Limit(12, 2, false, true));
            Assert.Equal(3, GlobalBalancePolicy.Limit(3, 2, false, false));
        }
    }
}
