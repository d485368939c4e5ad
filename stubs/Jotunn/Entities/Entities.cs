// Stand-in for Jotunn's entities: custom items, recipes, pieces and creatures built from the game's prefabs, and console commands.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // A copy of the base prefab under the new name, with the config's name and description.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null && ItemDrop.m_itemData != null && ItemDrop.m_itemData.m_shared != null)
            {
                if (ItemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = ItemConfig.Name;
                if (ItemConfig.Description != null) ItemDrop.m_itemData.m_shared.m_description = ItemConfig.Description;
            }
            if (ItemConfig.Requirements != null && ItemConfig.Requirements.Length > 0)
            {
                Recipe = new CustomRecipe(new RecipeConfig
                {
                    Name = "Recipe_" + name,
                    Item = name,
                    CraftingStation = ItemConfig.CraftingStation,
                    MinStationLevel = ItemConfig.MinStationLevel,
                    Amount = ItemConfig.Amount,
                    RequireOnlyOneIngredient = ItemConfig.RequireOnlyOneIngredient,
                    Requirements = ItemConfig.Requirements,
                });
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public ItemConfig ItemConfig { get; }

        // The recipe made from the config's requirements; null when it has none.
        public CustomRecipe Recipe { get; }
    }

    public class CustomRecipe
    {
        /// <summary>
        /// The game's Recipe is not built here but when ItemManager registers it, so Recipe stays
        /// null until then. Jotunn's CustomRecipe builds it from the config in its constructor.
        /// </summary>
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            RecipeConfig = recipeConfig;
        }

        public RecipeConfig RecipeConfig { get; }

        // The game's recipe, made when the recipe is registered with ObjectDB.
        public Recipe Recipe { get; internal set; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            PieceConfig = pieceConfig ?? new PieceConfig();
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            if (Piece != null)
            {
                if (PieceConfig.Name != null) Piece.m_name = PieceConfig.Name;
                if (PieceConfig.Description != null) Piece.m_description = PieceConfig.Description;
            }
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public PieceConfig PieceConfig { get; }

        public bool FixReference { get; }
    }

    public class CustomCreature
    {
        public CustomCreature(GameObject creaturePrefab, bool fixReference)
        {
            Prefab = creaturePrefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }

        public bool FixReference { get; }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }
}
