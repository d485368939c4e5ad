/*
 * Periodically adds a species-specific item to the saddlebag container of tamed creatures that
 * this client owns. Install binds the config entries, turns two static methods of a saddlebag type
 * from another assembly into delegates, and patches BaseAI.UpdateAI with a postfix. The postfix
 * limits each creature to one check every 5 to 7.5 seconds through NextCheckTimes.
 * ProcessGeneration then compares a timestamp stored on the creature's ZDO with the interval to
 * count elapsed cycles, which are capped by the offline and storage limits. ResolveResource
 * chooses the item name, and an external hook can override the built-in catalogue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    public static class PassiveResourceGeneration
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate PassiveGen");
        private static Harmony harmony;
        /// <summary>
        /// UpdateAIPostfix checks this flag, so clearing it in Uninstall stops all generation.
        /// </summary>
        private static bool isInstalled = false;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> IntervalSeconds;
        public static ConfigEntry<int> MaxStorageCap;
        public static ConfigEntry<int> MaxOfflineCycles;
        /// <summary>
        /// ResolveResource consults this first with the prefab name and character; a null or empty
        /// result falls through to the catalogue.
        /// </summary>
        public static CustomResourceDelegate CustomResourceHook;
        
        /// <summary>
        /// Bound in Install from the saddlebag type's Ensure(Character) method. If that method is
        /// not found this stays null, and ProcessGeneration returns before adding anything.
        /// </summary>
        private static Func<Character, Container> EnsureContainer;
        /// <summary>
        /// Optional. When it is null, items are still added to the container but no save call is
        /// made.
        /// </summary>
        private static Action<Character> SaveSaddlebags;
        /// <summary>
        /// Keyed by Unity instance ID, with values that are Time.time deadlines. This is only an
        /// in-memory throttle; the generation timestamp that persists lives on the ZDO.
        /// </summary>
        private static readonly Dictionary<int, float> NextCheckTimes = new Dictionary<int, float>();

        /// <summary>
        /// Maps creature prefab names to item prefab names looked up in ObjectDB. The
        /// case-insensitive comparer makes "boar" match "Boar". An entry whose item is not found in
        /// ObjectDB is skipped at generation time.
        /// </summary>
        private static readonly Dictionary<string, string> ResourceCatalogue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boar", "Mushroom" },
            { "Boar_Piggy", "Mushroom" },
            { "Neck", "Flint" },
            { "Deer", "Dandelion" },
            { "Greydwarf", "Resin" },
            { "Greydwarf_Shaman", "Thistle" },
            { "Greydwarf_Elite", "Wood" },
            { "Skeleton", "BoneFragments" },
            { "Skeleton_Poison", "BoneFragments" },
            { "Troll", "Coins" },

            { "Blob", "Guck" },
            { "BlobElite", "Guck" },
            { "Draugr", "Entrails" },
            { "Draugr_Elite", "Entrails" },
            { "Draugr_Ranged", "Entrails" },
            { "Surtling", "Coal" },
            { "Wraith", "Feather" },
            { "Leech", "Bloodbag" },
            { "Abomination", "Root" },

            { "Wolf", "WolfClaw" },
            { "WolfCub", "WolfClaw" },

            { "StoneGolem", "Crystal" },
            { "Bat", "Obsidian" },
            { "Fenring", "WolfHair" },
            { "Fenring_Cultist", "WolfHair" },

            { "Hatchling", "Feather" },
            { "Lox", "Cloudberry" },
            { "LoxCalf", "Cloudberry" },
            { "Goblin", "Coins" },
            { "GoblinBrute", "Stone" },
            { "GoblinShaman", "Barley" },

            { "Deathsquito", "Needle" },
            { "Seeker", "Sap" },
            { "SeekerSoldier", "BlackMarble" },
            { "SeekerBrood", "Softtissue" },
            { "Tick", "Bloodbag" },
            { "Gjall", "Bilebag" },
            { "Dverger", "Softtissue" },
            { "DvergerMage", "Softtissue" },
            { "Asksvin", "Ashwood" },
            { "Asksvin_Calf", "Ashwood" },
            { "Charred_Melee", "Coal" },
            { "Charred_Archer", "Coal" },
            { "Charred_Mage", "BoneFragments" },
            { "Charred_Twitcher", "Coal" },
            { "Morgen", "Grausten" },
            { "FallenValkyrie", "Feather" },

            { "BonemawSerpent", "BoneFragments" },
            { "Serpent", "SerpentScale" },

            // Classic Bosses
            { "Eikthyr", "Acorn" },
            { "gd_king", "ElderBark" },
            { "TheElder", "ElderBark" },
            { "Bonemass", "Chain" },
            { "Dragon", "FreezeGland" },
            { "Moder", "FreezeGland" },
            { "GoblinKing", "Tar" },
            { "Yagluth", "Tar" },
            { "SeekerQueen", "RoyalJelly" },
            { "TheQueen", "RoyalJelly" },
            { "Fader", "Sulfur" },

            { "Asmodeus", "AncientSeed" },
            { "Asmodeus_TW", "AncientSeed" },
            { "BossAsmodeus_TW", "AncientSeed" },
            { "BossSvalt_TW", "FineWood" },
            { "Svalt_TW", "FineWood" },
            { "Svalt", "FineWood" },
            { "BossVrykolathas_TW", "WitheredBone" },
            { "Vrykolathas_TW", "WitheredBone" },
            { "Vrykolathas", "WitheredBone" },

            { "Shark_TW", "Chitin" },
            { "Orca_TW", "FishRaw" },
            { "GrizzlyBear_TW", "Honey" },
            { "BlackBear_TW", "Raspberry" },
            { "SilvertipBear_TW", "Blueberries" },
            { "Fox_TW", "Dandelion" },
            { "Crawler_TW", "Resin" },
            { "Prowler_TW", "BoneFragments" },
            { "Razorback_TW", "Carrot" },
            { "RottingElk_TW", "BoneFragments" },
            { "SkeletonMage_TW", "BoneFragments" },
            { "GhostWarrior_TW", "BoneFragments" },
            { "ObsidianGolem_TW", "Obsidian" },
            { "FrostSerpent_TW", "SerpentScale" },
            { "LavaGolem_TW", "Grausten" },
            { "Surtr_TW", "Coal" },

            { "Bjorn", "Honey" },
            { "BjornCub", "Honey" },
            { "Unbjorn", "BoneFragments" },
            { "NeckLord", "Flint" },
            { "GreydwarfShamanLord", "Thistle" },
            { "DraugrEliteLord", "Entrails" },
            { "FenringLord", "WolfHair" },
            { "LoxLord", "Cloudberry" },
            { "SeekerLord", "BlackMarble" },
            { "FallerValkyrieLord", "Feather" },
            { "GammeltrollLord", "Coins" }
        };
        
        public static void Install(Harmony h, Assembly coreAssembly, ConfigFile config)
        {
            // A repeat call returns without binding the config again or adding a second patch.
            if (isInstalled) return;

            Enabled = config.Bind("Passive Resource Generation", "PassiveGenerationEnabled", true, "Enables passive resource generation in tamed companion saddlebags over time.");
            IntervalSeconds = config.Bind("Passive Resource Generation", "PassiveGenerationInterval", 300f, "Time in seconds between resource generation cycles (default 300s = 5 minutes).");
            MaxStorageCap = config.Bind("Passive Resource Generation", "PassiveGenerationStorageCap", 20, "Maximum quantity of the creature's generated resource stored in saddlebags before generation pauses.");
            MaxOfflineCycles = config.Bind("Passive Resource Generation", "PassiveGenerationMaxOfflineCycles", 6, "Maximum offline/catch-up cycles awarded when returning to unloaded companions (default 6 = up to 30 mins).");

            // Passing true makes GetType throw if the type is absent, so Install fails before any
            // patch is applied and isInstalled stays false.
            Type saddlebagsType = coreAssembly.GetType("TameMate.CompanionSaddlebags", true);
            
            // Both lookups use exact parameter lists. Delegate.CreateDelegate without a target
            // needs static methods whose signatures match the delegate types, otherwise it throws.
            var ensureMi = AccessTools.Method(saddlebagsType, "Ensure", new Type[] { typeof(Character) });
            var saveMi = AccessTools.Method(saddlebagsType, "SaveNow", new Type[] { typeof(Character) });
            
            if (ensureMi != null)
            {
                EnsureContainer = (Func<Character, Container>)Delegate.CreateDelegate(typeof(Func<Character, Container>), ensureMi);
            }
            if (saveMi != null)
            {
                SaveSaddlebags = (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>), saveMi);
            }

            // The postfix runs after every UpdateAI call on every BaseAI, which is why
            // UpdateAIPostfix puts its cheap checks first.
            var updateAiMi = AccessTools.Method(typeof(BaseAI), "UpdateAI", new Type[] { typeof(float) });
            if (updateAiMi != null)
            {
                h.Patch(
                    original: updateAiMi,
                    postfix: new HarmonyMethod(typeof(PassiveResourceGeneration), nameof(UpdateAIPostfix))
                );
            }

            harmony = h;
            isInstalled = true;
            Log.LogInfo("TameMate 0.7.43 Passive Resource Generation installed successfully.");
        }

        /// <summary>
        /// Clears the per-creature throttles and the delegates. The config entries and
        /// CustomResourceHook are left as they are.
        /// </summary>
        public static void Uninstall()
        {
            if (!isInstalled) return;
            NextCheckTimes.Clear();
            EnsureContainer = null;
            SaveSaddlebags = null;
            isInstalled = false;
        }

        /// <summary>
        /// Lookup order is the hook, then an exact catalogue match, then the name with "(Clone)"
        /// and everything after it removed. The hook is called even when prefabName is null.
        /// </summary>
        public static string ResolveResource(string prefabName, Character character)
        {
            string res;
            if (CustomResourceHook != null)
            {
                res = CustomResourceHook(prefabName, character);
                if (!string.IsNullOrEmpty(res)) return res;
            }

            if (string.IsNullOrEmpty(prefabName)) return null;

            if (ResourceCatalogue.TryGetValue(prefabName, out res))
                return res;

            // For example, "Greydwarf(Clone)" gives cloneIdx 9 and baseName "Greydwarf", which
            // maps to "Resin". Requiring cloneIdx > 0 means a name that starts with "(Clone)" is
            // not stripped.
            int cloneIdx = prefabName.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (cloneIdx > 0)
            {
                string baseName = prefabName.Substring(0, cloneIdx).Trim();
                if (ResourceCatalogue.TryGetValue(baseName, out res))
                    return res;
            }

            return null;
        }

        public static void UpdateAIPostfix(BaseAI __instance, float dt)
        {
            // After Uninstall the patch may still fire, so isInstalled is checked here.
            if (!Enabled.Value || !isInstalled || __instance == null) return;

            Character c = __instance.GetComponent<Character>();
            if (c == null || !c.IsTamed() || c.IsDead()) return;
            // Only the owning peer goes on, so a single peer writes the ZDO timestamp and fills
            // the container.
            if (!c.IsOwner()) return;

            int instId = c.GetInstanceID();
            float now = Time.time;
            
            // A creature with no entry yet is checked at once.
            if (NextCheckTimes.TryGetValue(instId, out float nextTime))
            {
                if (now < nextTime) return;
            }

            // The random 5 to 7.5 second delay staggers checks across creatures. Most checks end
            // early in ProcessGeneration because the interval has not yet passed.
            NextCheckTimes[instId] = now + UnityEngine.Random.Range(5f, 7.5f);
            ProcessGeneration(c);
        }

        /// <summary>
        /// Per-creature step that uses the ZDO key "TameMate_LastPassiveGen" as persisted state.
        /// </summary>
        public static void ProcessGeneration(Character c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return;

            string prefabName = Utils.GetPrefabName(c.gameObject);
            string resourceName = ResolveResource(prefabName, c);
            if (string.IsNullOrEmpty(resourceName)) return;

            if (ObjectDB.instance == null) return;
            GameObject resPrefab = ObjectDB.instance.GetItemPrefab(resourceName);
            if (resPrefab == null) return;
            ItemDrop idrop = resPrefab.GetComponent<ItemDrop>();
            if (idrop == null || idrop.m_itemData == null) return;

            // Uses network time when ZNet exists and falls back to Time.time otherwise, truncated
            // to whole seconds.
            long nowSeconds = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : (long)Time.time;
            long lastGen = zdo.GetLong("TameMate_LastPassiveGen", 0L);
            // On the first sighting the code only stamps the time, so a newly tamed or newly seen
            // creature produces nothing until one full interval has passed.
            if (lastGen <= 0L)
            {
                zdo.Set("TameMate_LastPassiveGen", nowSeconds);
                return;
            }

            // The interval is floored at 30 seconds, so a config value of 10 acts as 30.
            long intervalSecs = (long)Mathf.Max(30f, IntervalSeconds.Value);
            long diff = nowSeconds - lastGen;
            if (diff < intervalSecs) return;

            // For example, an interval of 300 and a diff of 1000 give 3 cycles. The leftover 100
            // seconds are lost because the timestamp is reset to now at the end.
            int numCycles = (int)(diff / intervalSecs);
            if (numCycles <= 0) return;

            // The cap is at least 1. With the default of 6, a four-hour absence still yields only
            // 6 cycles.
            int maxOfflineCyclesClamped = Mathf.Max(1, MaxOfflineCycles.Value);
            if (numCycles > maxOfflineCyclesClamped) numCycles = maxOfflineCyclesClamped;

            if (EnsureContainer == null) return;
            Container cont = EnsureContainer(c);
            if (cont == null) return;

            Inventory inv = cont.GetInventory();
            if (inv == null) return;

            int maxCap = Mathf.Max(1, MaxStorageCap.Value);
            // Items are counted by the shared display name, so matching items the player put in
            // the bags count toward the cap too.
            string itemName = idrop.m_itemData.m_shared.m_name;
            int curCount = inv.CountItems(itemName);

            // While the bags are full the timestamp still moves forward, so time spent at the cap
            // does not build up.
            if (curCount >= maxCap)
            {
                zdo.Set("TameMate_LastPassiveGen", nowSeconds);
                return;
            }

            // Level 1 gives 1 per cycle. Level 2 gives a 50% chance of 2. Level 3 and above, or
            // any boss, gives 2. The roll is made once per call and applies to all cycles.
            int levelMod = c.GetLevel() - 1;
            int basePerCycle = 1;
            if (c.IsBoss() || levelMod >= 2)
            {
                basePerCycle = 2;
            }
            else if (levelMod == 1)
            {
                basePerCycle = UnityEngine.Random.value < 0.50f ? 2 : 1;
            }

            int totalGenAmt = basePerCycle * numCycles;
            int capRemaining = maxCap - curCount;
            // For example, 2 per cycle times 3 cycles is 6, but with a cap of 20 and 17 already
            // stored only 3 are added.
            int dropAmt = Math.Min(totalGenAmt, capRemaining);

            if (dropAmt > 0)
            {
                // If AddItem reports failure, nothing is saved or logged, but the timestamp below
                // still moves forward.
                bool success = inv.AddItem(resPrefab, dropAmt);
                if (success)
                {
                    if (SaveSaddlebags != null) SaveSaddlebags(c);
                    Log.LogInfo($"[TameMate PassiveGen] {c.GetHoverName()} ({prefabName}) generated {dropAmt}x {itemName} into saddlebags ({curCount + dropAmt}/{maxCap}).");
                }
            }
            
            zdo.Set("TameMate_LastPassiveGen", nowSeconds);
        }

        /// <summary>
        /// Drops the throttle entry for a destroyed creature so NextCheckTimes does not keep stale
        /// IDs. Removing an absent key does nothing.
        /// </summary>
        public static void OnCharacterDestroyed(int instanceID)
        {
            NextCheckTimes.Remove(instanceID);
        }
    }
}
