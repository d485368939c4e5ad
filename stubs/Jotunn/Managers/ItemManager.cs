// Stand-in for Jotunn's ItemManager: holds the mods' items and recipes and puts them into the game's ObjectDB and ZNetScene.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();

        private ItemManager() { }

        // False when the item has no prefab or an item of that name is already added.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null) return false;
            if (items.Any(i => i.ItemPrefab != null && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                PrefabManager.Log("An item named " + customItem.ItemPrefab.name + " was already added");
                return false;
            }
            items.Add(customItem);
            if (customItem.Recipe != null) recipes.Add(customItem.Recipe);
            RegisterWithGame();
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || customRecipe.RecipeConfig == null) return false;
            if (recipes.Contains(customRecipe)) return false;
            recipes.Add(customRecipe);
            RegisterWithGame();
            return true;
        }

        // Puts what is added into the live ObjectDB and ZNetScene, when they exist; what is already there stays once.
        internal void RegisterWithGame()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            foreach (CustomItem item in items)
            {
                if (db != null && !db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (scene != null && scene.GetPrefab(item.ItemPrefab.name) != item.ItemPrefab) scene.AddPrefab(item.ItemPrefab);
            }
            if (db == null) return;
            db.UpdateRegisters();
            foreach (CustomRecipe recipe in recipes)
            {
                if (recipe.Recipe != null && db.m_recipes.Contains(recipe.Recipe)) continue;
                Recipe made = MakeRecipe(recipe.RecipeConfig);
                if (made == null) continue;
                recipe.Recipe = made;
                db.m_recipes.Add(made);
            }
        }

        private static Recipe MakeRecipe(RecipeConfig config)
        {
            GameObject itemPrefab = PrefabManager.Instance.GetPrefab(config.Item);
            ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                PrefabManager.Log("Recipe " + config.Name + ": no item named " + config.Item);
                return null;
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(config.Name) ? "Recipe_" + config.Item : config.Name;
            recipe.m_item = drop;
            recipe.m_amount = config.Amount;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_requireOnlyOneIngredient = config.RequireOnlyOneIngredient;
            GameObject station = string.IsNullOrEmpty(config.CraftingStation) ? null : PrefabManager.Instance.GetPrefab(config.CraftingStation);
            recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            recipe.m_resources = Requirements(config.Requirements);
            return recipe;
        }

        // The game's requirement list; an ingredient the game does not know is left out (and logged).
        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (RequirementConfig rc in configs ?? new RequirementConfig[0])
            {
                if (rc == null || string.IsNullOrEmpty(rc.Item)) continue;
                GameObject prefab = PrefabManager.Instance.GetPrefab(rc.Item);
                ItemDrop res = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (res == null)
                {
                    PrefabManager.Log("Requirement " + rc.Item + " is not a known item");
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = res, m_amount = rc.Amount, m_amountPerLevel = rc.AmountPerLevel, m_recover = rc.Recover });
            }
            return list.ToArray();
        }
    }
}
