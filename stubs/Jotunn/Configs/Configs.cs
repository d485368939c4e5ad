// Stand-in for Jotunn's config classes: plain descriptions of items, recipes, pieces, requirements and skills.
using System.Collections.Generic;
using System.Linq;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; } = string.Empty;

        public int Amount { get; set; } = 1;

        public int AmountPerLevel { get; set; }

        public bool Recover { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string CraftingStation { get; set; } = string.Empty;

        public int MinStationLevel { get; set; } = 1;

        public int Amount { get; set; } = 1;

        public bool RequireOnlyOneIngredient { get; set; }

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RecipeConfig
    {
        public string Name { get; set; }

        public string Item { get; set; }

        public string CraftingStation { get; set; } = string.Empty;

        public int MinStationLevel { get; set; } = 1;

        public int Amount { get; set; } = 1;

        public bool RequireOnlyOneIngredient { get; set; }

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement == null) return;
            Requirements = (Requirements ?? new RequirementConfig[0]).Concat(new[] { requirement }).ToArray();
        }
    }

    public class PieceConfig
    {
        public bool Enabled { get; set; } = true;

        public string Name { get; set; }

        public string Description { get; set; }

        public string PieceTable { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class SkillConfig
    {
        public string Identifier { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public float IncreaseStep { get; set; } = 1f;
    }

    // Prefab names of the game's crafting stations.
    public static class CraftingStations
    {
        /// <summary>
        /// This stub names only the workbench and the cauldron. Jotunn's class also names the
        /// game's other stations, such as the forge and the stonecutter.
        /// </summary>
        public static string Workbench => "piece_workbench";

        public static string Cauldron => "piece_cauldron";
    }
}
