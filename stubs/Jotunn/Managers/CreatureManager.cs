// Stand-in for Jotunn's CreatureManager: holds the mods' creatures and puts their prefabs into the game's ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        private readonly List<CustomCreature> creatures = new List<CustomCreature>();

        private CreatureManager() { }

        // False when the creature has no prefab or one of that name is already added.
        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || customCreature.Prefab == null) return false;
            if (creatures.Exists(c => c.Prefab.name == customCreature.Prefab.name)) return false;
            creatures.Add(customCreature);
            RegisterWithGame();
            return true;
        }

        internal void RegisterWithGame()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (CustomCreature creature in creatures)
                if (scene.GetPrefab(creature.Prefab.name) != creature.Prefab) scene.AddPrefab(creature.Prefab);
        }
    }
}
