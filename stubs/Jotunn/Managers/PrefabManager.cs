// Stand-in for Jotunn's PrefabManager: finds the game's prefabs by name, makes named copies of them, and tells mods
// when the game's prefabs are available.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        private PrefabManager() { }

        // Copies are kept under an inactive object, so they stay prefabs: none of their Awake runs.
        private Transform Container
        {
            get
            {
                if (container == null)
                {
                    container = new GameObject("JotunnPrefabs");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        // The mods' own prefabs first, then the game's network prefabs, then its items.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab;
            if (prefabs.TryGetValue(name, out prefab) && prefab != null) return prefab;
            if (ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            if (ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null) return prefab;
            }
            return null;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                Log("Could not clone " + baseName + " as " + name + ": no prefab of that name");
                return null;
            }
            GameObject existing;
            if (prefabs.TryGetValue(name, out existing) && existing != null)
            {
                Log("A prefab named " + name + " already exists");
                return existing;
            }
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab, Container);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }

        // Stand-in only (the host's call, once the game's ObjectDB and ZNetScene hold their prefabs):
        // runs every OnVanillaPrefabsAvailable handler, then registers the mods' content with the game.
        public void RaiseVanillaPrefabsAvailable()
        {
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Action handler in handlers.GetInvocationList())
                {
                    try { handler(); }
                    catch (Exception e) { Log("Exception in OnVanillaPrefabsAvailable handler " + handler.Method.DeclaringType + "." + handler.Method.Name + ": " + e); }
                }
            }
            ItemManager.Instance.RegisterWithGame();
            PieceManager.Instance.RegisterWithGame();
            CreatureManager.Instance.RegisterWithGame();
        }

        internal static readonly BepInEx.Logging.ManualLogSource Logger = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        internal static void Log(string message)
        {
            Logger.LogWarning(message);
        }
    }
}
