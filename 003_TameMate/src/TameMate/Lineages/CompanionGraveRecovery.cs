using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using TameMate;
using UnityEngine;

namespace TameMate.Lineages {
    /// <summary>
    /// Defensive, idempotent fallen companion grave / death recovery subsystem.
    /// Instantiates native TombStone prefabs on the server or owning client and fills them
    /// with the companion's saddlebag contents and equipped gear.
    /// Exposes shared primitives (token tracking, custody ledger, inventory collection,
    /// grave spawning) so that each destroyed companion gets at most one grave.
    /// </summary>
    public static class CompanionGraveRecovery {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.Graves");
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Cached reflection tokens to avoid per-call GetField lookups. Inventory m_width/m_height
        // are set for capacity expansion, and Container.Save() is invoked to flush the grave
        // inventory to the TombStone's ZDO.
        private static readonly FieldInfo InvWidthField = typeof(Inventory).GetField("m_width", MemberFlags);
        private static readonly FieldInfo InvHeightField = typeof(Inventory).GetField("m_height", MemberFlags);
        private static readonly MethodInfo ContainerSaveMethod = typeof(Container).GetMethod(
            "Save", MemberFlags, null, Type.EmptyTypes, null);

        // Configuration field exposing grave functionality toggle (defaults to false to maintain stock behavior).
        public static ConfigEntry<bool> EnableCompanionGraves;

        // Idempotency flag key written to the creature's ZDO after a grave is successfully
        // created, so duplicates are suppressed across world reloads.
        public static readonly int GraveCreatedKey = "tm_grave_created".GetStableHashCode();
        /// <summary>
        /// These sets live only in memory and are empty after a restart. The "tm_grave_created"
        /// flag on the creature ZDO is what lets them be rebuilt.
        /// </summary>
        private static readonly HashSet<ZDOID> s_processedGraves = new HashSet<ZDOID>();
        /// <summary>
        /// This is kept apart from s_processedGraves so a caller can tell an attempt-guard hit from
        /// a committed grave.
        /// </summary>
        private static readonly Dictionary<ZDOID, bool> s_graveSuccessTokens = new Dictionary<ZDOID, bool>();

        /// <summary>
        /// Holds the items of a companion that got no grave. There is one record per creature id.
        /// </summary>
        public sealed class RetainedCustodyRecord {
            public ZDOID CreatureId;
            public List<ItemDrop.ItemData> Items;
            public Vector3 DropPosition;
            public long OwnerPlayerId;
            public string CreatureName;
            /// <summary>
            /// Set once, in UTC, when the record is built.
            /// </summary>
            public DateTime Timestamp = DateTime.UtcNow;
        }

        // Secondary safety ledger. Retains belonging items for destroyed companions that did not
        // receive a grave, preventing silent item losses.
        private static readonly Dictionary<ZDOID, RetainedCustodyRecord> s_serverCustodyLedger = new Dictionary<ZDOID, RetainedCustodyRecord>();

        /// <summary>
        /// Registers the config flag for companion grave recovery.
        /// </summary>
        public static void InitConfig(ConfigFile config) {
            if (config == null) return;
            EnableCompanionGraves = config.Bind(
                "Companion.Graves",
                "EnableCompanionGraves",
                false,
                "When enabled, fallen companions leave a single persistent tombstone containing all belongings (saddlebags and equipment) upon death or undead reanimation.");
        }

        public static bool IsGraveEnabled() {
            return EnableCompanionGraves != null && EnableCompanionGraves.Value;
        }

        /// <summary>
        /// The in-memory set is checked first. The ZDO marker is read only when a ZDO is passed,
        /// and a hit copies it into both caches so later checks need no ZDO.
        /// </summary>
        public static bool HasGraveBeenProcessed(ZDOID creatureId, ZDO zdo = null) {
            if (s_processedGraves.Contains(creatureId))
                return true;

            // Query persistent ZDO idempotency markers to suppress duplicates across world save/load reloads.
            if (zdo != null && zdo.GetInt(GraveCreatedKey, 0) == 1) {
                s_processedGraves.Add(creatureId);
                s_graveSuccessTokens[creatureId] = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Distinguishes a successful grave commit from the generic "already attempted" idempotency guard,
        /// so callers can gate one-shot side effects on real success.
        /// </summary>
        public static bool WasGraveSuccessfullyCreated(ZDOID creatureId, ZDO zdo = null) {
            if (s_graveSuccessTokens.TryGetValue(creatureId, out bool committed) && committed)
                return true;

            if (zdo != null && zdo.GetInt(GraveCreatedKey, 0) == 1) {
                s_graveSuccessTokens[creatureId] = true;
                s_processedGraves.Add(creatureId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// This clears only the in-memory state. A ZDO that still carries the marker will mark the
        /// creature again on the next check that passes that ZDO.
        /// </summary>
        public static void ClearGraveToken(ZDOID creatureId) {
            s_processedGraves.Remove(creatureId);
            s_graveSuccessTokens.Remove(creatureId);
        }

        /// <summary>
        /// Marks a creature as grave-processed WITHOUT attempting grave creation.
        /// </summary>
        public static void MarkGraveProcessed(ZDOID creatureId) {
            // ZDOID.None is never recorded, so creatures without an id are never blocked by this
            // marker.
            if (creatureId == ZDOID.None)
                return;
            s_processedGraves.Add(creatureId);
            s_graveSuccessTokens[creatureId] = true;
        }

        /// <summary>
        /// A second call for the same creature replaces the earlier record. The list is stored as
        /// passed, not copied, so later changes to it show in the record. A null list or ZDOID.None
        /// records nothing.
        /// </summary>
        public static void RetainInServerCustody(ZDOID creatureId, List<ItemDrop.ItemData> items, Vector3 pos, long ownerId, string name) {
            if (creatureId == ZDOID.None || items == null)
                return;

            s_serverCustodyLedger[creatureId] = new RetainedCustodyRecord {
                CreatureId = creatureId,
                Items = items,
                DropPosition = pos,
                OwnerPlayerId = ownerId,
                CreatureName = name
            };
            Log.LogWarning($"[CompanionGraveRecovery] Retained {items.Count} items in safe server custody for creature {creatureId} ('{name}').");
        }

        public static bool HasRetainedCustody(ZDOID creatureId) {
            return s_serverCustodyLedger.ContainsKey(creatureId);
        }

        public static RetainedCustodyRecord GetRetainedCustody(ZDOID creatureId) {
            s_serverCustodyLedger.TryGetValue(creatureId, out var record);
            return record;
        }

        /// <summary>
        /// Lookup order is the add-on's "tm_owner" value, then the game's owner field, then the
        /// local player, then the creator (server only). 0 means no owner was found, including for
        /// a null character or an invalid view.
        /// </summary>
        public static long GetCompanionOwnerPlayerId(Character c) {
            if (c == null) return 0L;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0L;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return 0L;

            // The key hash is recomputed on every call.
            int ownerKey = "tm_owner".GetStableHashCode();
            long storedOwner = zdo.GetLong(ownerKey, 0L);
            if (storedOwner != 0L)
                return storedOwner;

            long persistentOwner = zdo.GetLong(ZDOVars.s_owner, 0L);
            if (persistentOwner != 0L)
                return persistentOwner;

            // Any process with a local player returns that player's id here. So the creator branch
            // is reached only when there is no local player.
            if (Player.m_localPlayer != null)
                return Player.m_localPlayer.GetPlayerID();

            if (ZNet.instance != null && ZNet.instance.IsServer()) {
                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creator != 0L)
                    return creator;
            }

            return 0L;
        }

        /// <summary>
        /// Collects belonging items from the creature's saddlebag container (cloned) and equipped gear ZDO payloads.
        /// </summary>
        public static List<ItemDrop.ItemData> CollectRecoverableBelongings(Character c, ZDO zdo, Container saddlebagContainer) {
            // Never returns null. A null character or ZDO gives an empty list.
            var items = new List<ItemDrop.ItemData>();
            if (c == null || zdo == null) return items;

            // 1. Scan Saddlebag Container
            if (saddlebagContainer != null) {
                Inventory inv = saddlebagContainer.GetInventory();
                if (inv != null) {
                    var saddleItems = inv.GetAllItems();
                    if (saddleItems != null) {
                        for (int i = 0; i < saddleItems.Count; i++) {
                            ItemDrop.ItemData item = saddleItems[i];
                            if (item != null && item.m_dropPrefab != null) {
                                // Cloned so the grave gets its own copies and the saddlebag
                                // inventory itself is left unchanged. Items without a drop prefab
                                // are skipped.
                                items.Add(item.Clone());
                            }
                        }
                    }
                }
            }

            // 2. Scan Equipped Gear Slots
            CompanionEquipmentData.EquipSlot[] slots = (CompanionEquipmentData.EquipSlot[])
                Enum.GetValues(typeof(CompanionEquipmentData.EquipSlot));

            for (int s = 0; s < slots.Length; s++) {
                var slot = slots[s];
                // Each slot has a data key and a legacy key. The legacy prefab name is passed to
                // the deserializer together with the bytes, and slots with no bytes or an empty
                // array are skipped.
                int dataKey = CompanionEquipmentData.GetDataKey(slot);
                int legacyKey = CompanionEquipmentData.GetLegacyKey(slot);
                byte[] rawBytes = zdo.GetByteArray(dataKey, null);
                string legacyPrefabName = zdo.GetString(legacyKey, string.Empty);

                if (rawBytes != null && rawBytes.Length > 0) {
                    var item = CompanionEquipmentData.DeserializeItem(rawBytes, legacyPrefabName);
                    if (item != null && item.m_dropPrefab != null) {
                        items.Add(item);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Instantiates a native fallen companion TombStone ("Player_tombstone" with safe alias fallback)
        /// from ZNetScene and populates it with the given belongings.
        /// </summary>
        public static bool TryCreateCompanionGrave(Vector3 spawnPos, Quaternion spawnRot, string companionName, ZDOID creatureId, long ownerPlayerId, List<ItemDrop.ItemData> belongings, out GameObject spawnedGrave) {
            // An empty list also returns false, so a companion with nothing to recover gets no
            // grave.
            spawnedGrave = null;
            if (belongings == null || belongings.Count == 0)
                return false;

            // Guard check: prevent duplicate creation if grave already exists for this creature
            if (creatureId != ZDOID.None && HasGraveBeenProcessed(creatureId)) {
                // No ZDO is passed, so only the in-memory set is checked here. ZDOID.None skips
                // this guard entirely.
                Log.LogWarning($"[CompanionGraveRecovery] Grave for creature {creatureId} was already processed. Suppressing duplicate creation.");
                return false;
            }

            // Context check: only the server, a host, or a client with a local player may spawn the grave.
            bool isServerOrHost = ZNet.instance == null || ZNet.instance.IsServer() || Player.m_localPlayer != null;
            if (!isServerOrHost) return false;

            ZNetScene scene = ZNetScene.instance;
            if (scene == null) {
                Log.LogWarning("[CompanionGraveRecovery] ZNetScene.instance is null. Cannot instantiate TombStone.");
                return false;
            }

            // "Player_tombstone" is tried first, and "TombStone" only if the first is not
            // registered.
            GameObject tombPrefab = scene.GetPrefab("Player_tombstone");
            if (tombPrefab == null) {
                tombPrefab = scene.GetPrefab("TombStone");
            }
            if (tombPrefab == null) {
                Log.LogWarning("[CompanionGraveRecovery] TombStone prefab ('Player_tombstone' / 'TombStone') not registered in ZNetScene.");
                return false;
            }

            // Defensive position fallback
            if (float.IsNaN(spawnPos.x) || float.IsInfinity(spawnPos.x) || float.IsNaN(spawnPos.y) || float.IsInfinity(spawnPos.y) || float.IsNaN(spawnPos.z) || float.IsInfinity(spawnPos.z)) {
                // Reached if any coordinate is NaN or infinite. The grave then goes half a unit
                // above the local player, or at the world origin if there is none.
                if (Player.m_localPlayer != null) {
                    spawnPos = Player.m_localPlayer.transform.position + Vector3.up * 0.5f;
                } else {
                    spawnPos = Vector3.zero;
                }
            }

            try {
                GameObject instance = UnityEngine.Object.Instantiate(tombPrefab, spawnPos, spawnRot);
                if (instance == null) {
                    Log.LogWarning("[CompanionGraveRecovery] Instantiate returned null for TombStone.");
                    return false;
                }

                Container container = instance.GetComponent<Container>();
                TombStone tombStone = instance.GetComponent<TombStone>();
                ZNetView netView = instance.GetComponent<ZNetView>();

                if (container == null || tombStone == null || netView == null) {
                    Log.LogError("[CompanionGraveRecovery] TombStone instance missing required components!");
                    UnityEngine.Object.Destroy(instance);
                    return false;
                }

                Inventory inv = container.GetInventory();
                if (inv == null) {
                    Log.LogError("[CompanionGraveRecovery] Grave Container has null inventory.");
                    UnityEngine.Object.Destroy(instance);
                    return false;
                }

                // Expand vanilla inventory dimensions dynamically if belongings exceed the default prefab capacity
                int belongingCount = belongings.Count;
                // Example: 25 belongings that exceed capacity give width 10 and height ceil(25/10)
                // = 3, raised to 4, for 40 slots. 45 belongings give height 5 and 50 slots.
                int currentCapacity = container.m_width * container.m_height;
                if (belongingCount > currentCapacity) {
                    int newWidth = 10;
                    int newHeight = Mathf.CeilToInt((float)belongingCount / newWidth);
                    if (newHeight < 4) newHeight = 4; // maintain minimum vanilla height

                    // Both the Container fields and the Inventory's private m_width/m_height are
                    // set. If a reflected field was not found, that inventory dimension stays as
                    // it was.
                    container.m_width = newWidth;
                    container.m_height = newHeight;
                    if (InvWidthField != null) {
                        InvWidthField.SetValue(inv, newWidth);
                    }
                    if (InvHeightField != null) {
                        InvHeightField.SetValue(inv, newHeight);
                    }
                }

                // Verify total items + stacks match before transfer
                long expectedTotalStacks = 0L;
                // Null entries are skipped here and in the transfer loop, so they count toward
                // neither total. Sums are kept as long.
                for (int i = 0; i < belongings.Count; i++) {
                    if (belongings[i] != null) {
                        expectedTotalStacks += belongings[i].m_stack;
                    }
                }

                // Transfer all belongings into the container inventory
                for (int i = 0; i < belongings.Count; i++) {
                    ItemDrop.ItemData item = belongings[i];
                    if (item != null) {
                        // A single failed add destroys the whole grave instance, so no partial
                        // grave is kept.
                        bool added = inv.AddItem(item);
                        if (!added) {
                            Log.LogError($"[CompanionGraveRecovery] Failed to add item '{item.m_shared?.m_name ?? "unknown"}' to grave inventory. Rolling back.");
                            UnityEngine.Object.Destroy(instance);
                            return false;
                        }
                    }
                }

                // Verify total stacks recovered matches expected
                long actualTotalStacks = 0L;
                // This total is compared against the stacks summed before transfer. Any difference
                // destroys the instance and returns false.
                var gatheredItems = inv.GetAllItems();
                if (gatheredItems != null) {
                    for (int i = 0; i < gatheredItems.Count; i++) {
                        if (gatheredItems[i] != null) {
                            actualTotalStacks += gatheredItems[i].m_stack;
                        }
                    }
                }

                if (actualTotalStacks != expectedTotalStacks) {
                    Log.LogError($"[CompanionGraveRecovery] Total stack mismatch: expected {expectedTotalStacks}, got {actualTotalStacks}! Rolling back grave.");
                    UnityEngine.Object.Destroy(instance);
                    return false;
                }

                // Finalize tombstone settings
                string safeName = !string.IsNullOrEmpty(companionName) ? companionName : "Companion";
                
                // Set up the tombstone, then explicitly flush the grave inventory to the TombStone's ZDO.
                tombStone.Setup(safeName, ownerPlayerId);
                // If reflection did not find Save, no explicit flush happens and the ZDO check
                // below decides the outcome.
                if (ContainerSaveMethod != null) {
                    ContainerSaveMethod.Invoke(container, null);
                }

                // Confirm the TombStone ZDO actually carries persisted item data; otherwise abort
                // instead of leaving an empty grave.
                ZDO tombZdo = netView.GetZDO();
                // This checks only that the container's saved items text exists, not what it contains.
                if (tombZdo == null || string.IsNullOrEmpty(tombZdo.GetString(ZDOVars.s_items, string.Empty))) {
                    Log.LogError("[CompanionGraveRecovery] Grave container failed to persist items to ZDO! Rolling back.");
                    UnityEngine.Object.Destroy(instance);
                    return false;
                }

                // Mark as processed in persistent ZDO so that reanimation/death events cannot create duplicates.
                if (creatureId != ZDOID.None) {
                    // The in-memory caches are updated even if the creature ZDO is gone. The
                    // persistent marker is written only when ZDOMan still knows the creature.
                    s_processedGraves.Add(creatureId);
                    s_graveSuccessTokens[creatureId] = true;
                    if (ZDOMan.instance != null) {
                        ZDO cd = ZDOMan.instance.GetZDO(creatureId);
                        if (cd != null) {
                            cd.Set(GraveCreatedKey, 1);
                        }
                    }
                }

                // spawnedGrave is assigned only on this success path.
                spawnedGrave = instance;
                Log.LogInfo($"[CompanionGraveRecovery] Successfully created TombStone for '{safeName}' with {belongings.Count} items (Total Stacks: {actualTotalStacks}, Owner PlayerID: {ownerPlayerId}).");
                return true;
            } catch (Exception ex) {
                Log.LogError($"[CompanionGraveRecovery] Exception while creating TombStone: {ex.Message}");

                if (spawnedGrave != null) {
                    try {
                        UnityEngine.Object.Destroy(spawnedGrave);
                    } catch {
                    }

                    spawnedGrave = null;
                }

                return false;
            }
        }

        /// <summary>
        /// Convenience wrapper extracting position, rotation, name, creature ID, and owner ID from character.
        /// </summary>
        public static bool TryCreateCompanionGrave(Character c, List<ItemDrop.ItemData> belongings, out GameObject spawnedGrave) {
            spawnedGrave = null;
            if (c == null) return false;

            // Only x is tested here. Non-finite y or z are handled by the overload this calls.
            Vector3 pos = c.GetCenterPoint();
            if (float.IsNaN(pos.x) || float.IsInfinity(pos.x)) {
                pos = c.transform.position + Vector3.up * 0.5f;
            }

            Quaternion rot = c.transform.rotation;
            string name = c.GetHoverName();
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = (view != null) ? view.GetZDO() : null;
            // Without a view or ZDO the id is ZDOID.None. That bypasses the duplicate guard and
            // writes no persistent marker.
            ZDOID cid = (zdo != null) ? zdo.m_uid : ZDOID.None;
            long ownerId = GetCompanionOwnerPlayerId(c);

            return TryCreateCompanionGrave(pos, rot, name, cid, ownerId, belongings, out spawnedGrave);
        }
    }
}
