/*
 * Keeps a tamed companion's equipment in its network object (ZDO) as one versioned binary record
 * per slot, so that equipping, unequipping, death and transfer keep the item's full state. Install
 * looks up the helper and target methods in the core assembly by reflection, caches the helpers,
 * and installs Harmony prefixes that replace the core equip, unequip, death-drop, level and
 * auto-equip methods. TryEquip_Prefix serializes an item and checks that it reads back the same
 * before it writes the record and returns any displaced item. The unequip and death prefixes read
 * those records back, return or drop the items, and clear the keys. Slots that hold only a
 * prefab-name string are moved to custody keys instead of being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Safe, ZDO-backed data layer and fidelity equipment server for TameMate companions.
    /// Preserves item quality, durability, stack, prefab, crafter ID, world level, pickup state, and custom dictionary data.
    /// Uses pure Reflection/Harmony AccessTools to connect to TameMate assembly internal methods, eliminating compile-time reference constraints.
    /// </summary>
    public static class CompanionEquipmentData
    {
        // --- Custom Binary ZDO Keys for Companion Equipment Slots ---
        public static readonly int SlotRightDataKey = "tm_eq_right_data_v1".GetStableHashCode();
        /// <summary>
        /// Each of the six data keys holds the byte record written by SerializeItem. Renaming any
        /// of these strings changes its hash, so records already stored under the old key can no
        /// longer be found.
        /// </summary>
        public static readonly int SlotLeftDataKey = "tm_eq_left_data_v1".GetStableHashCode();
        public static readonly int SlotHelmetDataKey = "tm_eq_helm_data_v1".GetStableHashCode();
        public static readonly int SlotChestDataKey = "tm_eq_chest_data_v1".GetStableHashCode();
        public static readonly int SlotLegsDataKey = "tm_eq_legs_data_v1".GetStableHashCode();
        public static readonly int SlotShoulderDataKey = "tm_eq_shoulder_data_v1".GetStableHashCode();

        // --- Legacy string keys (retain active ZDO state metadata and backwards compatibility) ---
        public static readonly int SlotRightLegacyKey = "tm_eq_right".GetStableHashCode();
        /// <summary>
        /// Each legacy key holds only the drop prefab name, which TryEquip_Prefix writes next to
        /// the binary record. A slot with a name here but no binary record is treated as an
        /// old-format entry and is moved to custody rather than rebuilt.
        /// </summary>
        public static readonly int SlotLeftLegacyKey = "tm_eq_left".GetStableHashCode();
        public static readonly int SlotHelmetLegacyKey = "tm_eq_helm".GetStableHashCode();
        public static readonly int SlotChestLegacyKey = "tm_eq_chest".GetStableHashCode();
        public static readonly int SlotLegsLegacyKey = "tm_eq_legs".GetStableHashCode();
        public static readonly int SlotShoulderLegacyKey = "tm_eq_shoulder".GetStableHashCode();

        // ZDO Key corresponding to the companion's current level
        private static readonly int LevelKey = "tm_level".GetStableHashCode();

        /// <summary>
        /// Enum.GetValues walks these members in declared order in the unequip, death and transfer
        /// loops. The lower-cased member name is also part of each custody key, for example Right
        /// gives "tm_eq_legacy_custody_right", so renaming a member orphans its custody records.
        /// </summary>
        public enum EquipSlot
        {
            Right,
            Left,
            Helmet,
            Chest,
            Legs,
            Shoulder
        }

        /// <summary>
        /// These are filled by Install through reflection and stay null if the core types or
        /// methods are not found. The Safe* wrappers check for null, so every cosmetic and cache
        /// call becomes a no-op until Install has run.
        /// </summary>
        private static MethodInfo s_invalidateArmorCacheMethod;
        private static MethodInfo s_applyColossalScaleMethod;
        private static MethodInfo s_attachVisualMethod;
        private static MethodInfo s_clearAttachedVisualsMethod;
        private static MethodInfo s_whistleEmitMethod;
        /// <summary>
        /// These boxed values of the core enum WhistleKind are passed to Emit. If either name fails
        /// to parse, that value stays null and SafeEmitWhistle skips the sound.
        /// </summary>
        private static object s_whistleEquipVal;
        private static object s_whistleUnequipVal;
        private static MethodInfo s_hoverInvalidateMethod;

        /// <summary>
        /// Maps a slot to its binary record key. The default case returns 0 only for integers cast
        /// to EquipSlot that match no declared member.
        /// </summary>
        public static int GetDataKey(EquipSlot slot)
        {
            switch (slot)
            {
                case EquipSlot.Right: return SlotRightDataKey;
                case EquipSlot.Left: return SlotLeftDataKey;
                case EquipSlot.Helmet: return SlotHelmetDataKey;
                case EquipSlot.Chest: return SlotChestDataKey;
                case EquipSlot.Legs: return SlotLegsDataKey;
                case EquipSlot.Shoulder: return SlotShoulderDataKey;
                default: return 0;
            }
        }

        /// <summary>
        /// Maps a slot to its prefab-name key, using the same pairing as GetDataKey, so both keys
        /// of a slot are always read and cleared together.
        /// </summary>
        public static int GetLegacyKey(EquipSlot slot)
        {
            switch (slot)
            {
                case EquipSlot.Right: return SlotRightLegacyKey;
                case EquipSlot.Left: return SlotLeftLegacyKey;
                case EquipSlot.Helmet: return SlotHelmetLegacyKey;
                case EquipSlot.Chest: return SlotChestLegacyKey;
                case EquipSlot.Legs: return SlotLegsLegacyKey;
                case EquipSlot.Shoulder: return SlotShoulderLegacyKey;
                default: return 0;
            }
        }

        /// <summary>
        /// One-handed and two-handed weapons, bows and tools all share the Right slot, and shields
        /// and torches share the Left slot. Any other type, including Utility, gives null, and
        /// TryEquip_Prefix then rejects the item.
        /// </summary>
        public static EquipSlot? DetermineSlot(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            var it = item.m_shared.m_itemType;
            if (it == ItemDrop.ItemData.ItemType.OneHandedWeapon || it == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                it == ItemDrop.ItemData.ItemType.Bow || it == ItemDrop.ItemData.ItemType.Tool) return EquipSlot.Right;
            if (it == ItemDrop.ItemData.ItemType.Shield || it == ItemDrop.ItemData.ItemType.Torch) return EquipSlot.Left;
            if (it == ItemDrop.ItemData.ItemType.Helmet) return EquipSlot.Helmet;
            if (it == ItemDrop.ItemData.ItemType.Chest) return EquipSlot.Chest;
            if (it == ItemDrop.ItemData.ItemType.Legs) return EquipSlot.Legs;
            if (it == ItemDrop.ItemData.ItemType.Shoulder) return EquipSlot.Shoulder;
            return null;
        }

        /// <summary>
        /// Returns true only for the Shield item type, so a torch does not count even though it
        /// also goes in the Left slot.
        /// </summary>
        public static bool IsShield(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }
        /// <summary>
        /// Utility is included here, so a utility item gets an armor-based required level even
        /// though DetermineSlot gives it no slot.
        /// </summary>
        public static bool IsRealArmorPiece(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var t = item.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet ||
                   t == ItemDrop.ItemData.ItemType.Chest ||
                   t == ItemDrop.ItemData.ItemType.Legs ||
                   t == ItemDrop.ItemData.ItemType.Shoulder ||
                   t == ItemDrop.ItemData.ItemType.Utility;
        }
        /// <summary>
        /// Combines the two checks above. A null item or null shared data gives false from both.
        /// </summary>
        public static bool IsArmorOrShield(ItemDrop.ItemData item)
        {
            return IsShield(item) || IsRealArmorPiece(item);
        }

        /// <summary>
        /// Works out the companion level an item needs, with a floor of 1. Shields use block power
        /// × 0.16, armor uses armor × 0.65, and tools use tier × 6. Any other item uses total
        /// damage × 0.16, with spirit damage counted at a third. Examples: block power 50 gives 8,
        /// armor 20 gives 13, tool tier 2 gives 12, and slash 30 plus spirit 10 gives 33.3 × 0.16 =
        /// 5.33, which rounds to 5.
        /// </summary>
        public static int GetRequiredLevel(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 1;

            if (IsShield(item))
            {
                float blockPower = 0f;
                // If the game call throws, the code falls back to the raw shared block power. This
                // keeps the shield path from ever throwing.
                try { blockPower = item.GetBaseBlockPower(); } catch { blockPower = item.m_shared.m_blockPower; }
                if (blockPower > 0f)
                    return Mathf.Max(1, Mathf.RoundToInt(blockPower * 0.16f));
                return 1;
            }

            if (IsRealArmorPiece(item))
            {
                float armor = 0f;
                // This fallback rebuilds quality-scaled armor by hand: base armor plus
                // armorPerLevel for each quality above 1. A quality of 0 is treated as 1, so it
                // adds nothing.
                try { armor = item.GetArmor(); } catch {
                    int q = Mathf.Max(1, item.m_quality);
                    armor = item.m_shared.m_armor + Mathf.Max(0, q - 1) * item.m_shared.m_armorPerLevel;
                }
                if (armor > 0f)
                    return Mathf.Max(1, Mathf.RoundToInt(armor * 0.65f));
                return 1;
            }

            // Tools are placed before the damage path, so their damage values never count. Tier 0
            // still needs level 1.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
            {
                return Mathf.Max(1, item.m_shared.m_toolTier * 6);
            }

            float dmgBlunt = item.m_shared.m_damages.m_blunt;
            float dmgSlash = item.m_shared.m_damages.m_slash;
            float dmgPierce = item.m_shared.m_damages.m_pierce;
            float dmgElemental = item.m_shared.m_damages.m_fire + item.m_shared.m_damages.m_frost + item.m_shared.m_damages.m_lightning + item.m_shared.m_damages.m_poison;
            float dmgSpirit = item.m_shared.m_damages.m_spirit;

            // Reads the computed damage only when every raw shared damage field is zero. If that
            // call throws, all totals stay zero and the method returns 1.
            if ((dmgBlunt + dmgSlash + dmgPierce + dmgElemental + dmgSpirit) <= 0f)
            {
                try
                {
                    var dmg = item.GetDamage();
                    dmgBlunt = dmg.m_blunt;
                    dmgSlash = dmg.m_slash;
                    dmgPierce = dmg.m_pierce;
                    dmgElemental = dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison;
                    dmgSpirit = dmg.m_spirit;
                }
                catch { }
            }

            // Spirit damage counts at 0.33 of its value, while blunt, slash, pierce and the four
            // elemental types count in full.
            float baseDamage = dmgBlunt + dmgSlash + dmgPierce + dmgElemental + (dmgSpirit * 0.33f);
            if (baseDamage > 0f)
                return Mathf.Max(1, Mathf.RoundToInt(baseDamage * 0.16f));
            return 1;
        }

        /// <summary>
        /// Harmony prefix on the core GetRequiredLevel. It writes this class's formula into
        /// __result and returns false, so the core body never runs.
        /// </summary>
        public static bool GetRequiredLevel_Prefix(ItemDrop.ItemData item, ref int __result)
        {
            __result = GetRequiredLevel(item);
            return false;
        }

        /// <summary>
        /// Reads the level stored under "tm_level" in the companion's ZDO and clamps it to at least
        /// 1. A missing view, an invalid view or a stored value of 0 all give 1.
        /// </summary>
        public static int GetCompanionLevel(Character c)
        {
            if (c == null) return 1;
            var zview = c.GetComponent<ZNetView>();
            var zdo = (zview != null && zview.IsValid()) ? zview.GetZDO() : null;
            return Mathf.Max(1, zdo != null ? zdo.GetInt(LevelKey, 1) : 1);
        }

        /// <summary>
        /// Returns null unless the companion has a valid ZNetView, so callers can treat null as "no
        /// writable state".
        /// </summary>
        public static ZDO GetZdo(Character c)
        {
            if (c == null) return null;
            var znet = c.GetComponent<ZNetView>();
            if (znet == null || !znet.IsValid()) return null;
            return znet.GetZDO();
        }

        public static VisEquipment GetVis(Character c)
        {
            if (c == null) return null;
            return c.GetComponent<VisEquipment>();
        }

        /// <summary>
        /// Writes a version byte of 1 and then the fields in a fixed order. DeserializeItem must
        /// read them back in exactly this order and with the same types. The prefab name is taken
        /// from the drop prefab, or else from the shared display name. Without either of these, the
        /// method throws instead of writing a record that could not be resolved later.
        /// </summary>
        public static byte[] SerializeItem(ItemDrop.ItemData item)
        {
            if (item == null) throw new ArgumentNullException("item");
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : (item.m_shared != null ? item.m_shared.m_name : "");
            if (string.IsNullOrEmpty(prefabName)) throw new InvalidOperationException("Item lacks valid prefab identity.");

            byte[] payload;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write((byte)1); // Versión 1
                bw.Write(prefabName);
                bw.Write(item.m_stack);
                bw.Write(item.m_durability);
                bw.Write(item.m_quality);
                bw.Write(item.m_variant);
                bw.Write(item.m_crafterID);
                bw.Write(item.m_crafterName ?? string.Empty);
                bw.Write(item.m_worldLevel);
                bw.Write(item.m_pickedUp);

                // The custom-data keys are sorted ordinally, so the same dictionary always gives
                // the same bytes. Null keys or values are written as empty strings, and
                // DeserializeItem drops empty keys.
                if (item.m_customData != null && item.m_customData.Count > 0)
                {
                    var keys = new List<string>(item.m_customData.Keys);
                    keys.Sort(StringComparer.Ordinal);
                    bw.Write(keys.Count);
                    foreach (var k in keys)
                    {
                        bw.Write(k ?? string.Empty);
                        bw.Write(item.m_customData[k] ?? string.Empty);
                    }
                }
                else
                {
                    // An empty or missing dictionary still writes a count of 0, so the reader
                    // always finds the Int32 it expects.
                    bw.Write(0);
                }
                bw.Flush();
                payload = ms.ToArray();
            }
            return payload;
        }

        /// <summary>
        /// Rebuilds an item by cloning the resolved prefab's ItemData and then overwriting the
        /// stored fields. The fallback prefab name is used in three cases: the bytes are empty, the
        /// stored prefab name does not resolve, or reading throws. In those cases a plain stack-1
        /// clone with no saved metadata is returned. Without a fallback, each of those cases gives
        /// null.
        /// </summary>
        public static ItemDrop.ItemData DeserializeItem(byte[] bytes, string fallbackPrefab = null)
        {
            if (bytes == null || bytes.Length == 0)
            {
                if (!string.IsNullOrEmpty(fallbackPrefab))
                {
                    Debug.Log("[CompanionEquipmentData] Restoring legacy unversioned equipment as standard base prefab clone (metadata not present in legacy record): " + fallbackPrefab);
                    return CreateLegacyClone(fallbackPrefab);
                }
                return null;
            }

            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var br = new BinaryReader(ms))
                {
                    // Any version other than 1 throws here. The catch below turns that into the
                    // fallback clone or null.
                    byte version = br.ReadByte();
                    if (version != 1) throw new InvalidOperationException("Unsupported equipment data version: " + version);

                    string prefabName = br.ReadString();
                    int stack = br.ReadInt32();
                    float durability = br.ReadSingle();
                    int quality = br.ReadInt32();
                    int variant = br.ReadInt32();
                    long crafterID = br.ReadInt64();
                    string crafterName = br.ReadString();
                    int worldLevel = br.ReadInt32();
                    bool pickedUp = br.ReadBoolean();

                    // The stored name is tried first and the fallback name second, so a renamed or
                    // missing prefab can still produce the legacy item type.
                    GameObject prefab = ResolvePrefab(prefabName);
                    if (prefab == null && !string.IsNullOrEmpty(fallbackPrefab))
                    {
                        prefab = ResolvePrefab(fallbackPrefab);
                    }

                    if (prefab == null) return null;

                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null) return null;

                    // The clone keeps the prefab's shared data, and only the fields in the record
                    // are overwritten on top of it.
                    var item = drop.m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = stack;
                    item.m_durability = durability;
                    item.m_quality = quality;
                    item.m_variant = variant;
                    item.m_crafterID = crafterID;
                    item.m_crafterName = crafterName;
                    item.m_worldLevel = worldLevel;
                    item.m_pickedUp = pickedUp;

                    // The custom-data count is read only after the prefab resolves. An unresolved
                    // prefab returns null before the rest of the record is read.
                    int customCount = br.ReadInt32();
                    if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                    else item.m_customData.Clear();

                    for (int i = 0; i < customCount; i++)
                    {
                        string key = br.ReadString();
                        string val = br.ReadString();
                        if (!string.IsNullOrEmpty(key)) item.m_customData[key] = val;
                    }

                    return item;
                }
            }
            catch (Exception ex)
            {
                // A truncated stream, an unknown version or a missing prefab component during
                // cloning all land here.
                Debug.LogWarning("[CompanionEquipmentData] Deserialization failure: " + ex.Message);
                if (!string.IsNullOrEmpty(fallbackPrefab))
                {
                    return CreateLegacyClone(fallbackPrefab);
                }
                return null;
            }
        }

        /// <summary>
        /// Looks in ObjectDB's item prefabs first and in the ZNetScene prefabs second. If neither
        /// singleton exists, the result is null.
        /// </summary>
        private static GameObject ResolvePrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (ObjectDB.instance != null)
            {
                var p = ObjectDB.instance.GetItemPrefab(name);
                if (p != null) return p;
            }
            if (ZNetScene.instance != null)
            {
                return ZNetScene.instance.GetPrefab(name);
            }
            return null;
        }

        /// <summary>
        /// Builds a base item with the prefab's default quality, durability and custom data and a
        /// stack of 1, because a legacy record holds only the prefab name.
        /// </summary>
        private static ItemDrop.ItemData CreateLegacyClone(string prefabName)
        {
            var prefab = ResolvePrefab(prefabName);
            if (prefab == null) return null;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null) return null;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            return item;
        }

        /// <summary>
        /// Serializes the item, deserializes the result and compares prefab name, quality,
        /// durability (within 0.01), stack, crafter ID and every custom-data pair. The first
        /// difference found sets failureReason and returns false. The successful bytes are passed
        /// back, so TryEquip_Prefix stores exactly what was checked.
        /// </summary>
        public static bool ValidateRoundtrip(ItemDrop.ItemData source, out byte[] payload, out string failureReason)
        {
            payload = null;
            failureReason = null;

            if (source == null)
            {
                failureReason = "Source item is null.";
                return false;
            }

            try
            {
                payload = SerializeItem(source);
                if (payload == null || payload.Length == 0)
                {
                    failureReason = "Serialization produced null or empty payload.";
                    return false;
                }

                // No fallback prefab is passed here, so a record that does not read back fails the
                // check instead of being hidden by a default clone.
                var test = DeserializeItem(payload);
                if (test == null)
                {
                    failureReason = "Deserialization test returned null.";
                    return false;
                }

                // Compare core properties
                if (test.m_dropPrefab == null || test.m_dropPrefab.name != source.m_dropPrefab.name)
                {
                    failureReason = "Prefab name mismatch after roundtrip.";
                    return false;
                }
                // The variant, crafter name, world level and picked-up flag are written to the
                // record but are not compared here.
                if (test.m_quality != source.m_quality || Math.Abs(test.m_durability - source.m_durability) > 0.01f ||
                    test.m_stack != source.m_stack || test.m_crafterID != source.m_crafterID)
                {
                    failureReason = "Core properties mismatch after roundtrip.";
                    return false;
                }

                // Compare custom dictionary data properties verbatim
                int sourceCount = source.m_customData != null ? source.m_customData.Count : 0;
                int testCount = test.m_customData != null ? test.m_customData.Count : 0;
                if (sourceCount != testCount)
                {
                    failureReason = "Custom data count mismatch after roundtrip.";
                    return false;
                }

                // Counts already match, so checking that each source pair exists in the result
                // with an equal value proves the two dictionaries are equal.
                if (sourceCount > 0)
                {
                    foreach (var kvp in source.m_customData)
                    {
                        string testVal;
                        if (!test.m_customData.TryGetValue(kvp.Key, out testVal) || testVal != kvp.Value)
                        {
                            failureReason = "Custom data key/value mismatch for key: " + kvp.Key;
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                failureReason = "Roundtrip exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The item goes into the player's inventory when it fits its full stack there. Otherwise
        /// it is dropped half a metre above the companion, or above the player if there is no
        /// companion, or at the world origin if there is neither.
        /// </summary>
        public static void ReturnItemToPlayerOrDropVerified(Player player, Character c, ItemDrop.ItemData item)
        {
            if (item == null) return;

            Vector3 dropPos = (c != null) ? (c.transform.position + Vector3.up * 0.5f) :
                              (player != null ? player.transform.position + Vector3.up * 0.5f : Vector3.zero);

            if (player != null && player.GetInventory() != null && player.GetInventory().CanAddItem(item, item.m_stack))
            {
                player.GetInventory().AddItem(item);
                string msg = ModLanguage.IsEnglish ? "Recovered: " : "Recuperado: ";
                string name = item.m_shared != null ? item.m_shared.m_name : (item.m_dropPrefab != null ? item.m_dropPrefab.name : "Item");
                player.Message(MessageHud.MessageType.TopLeft, msg + name, 0, item.GetIcon());
            }
            else
            {
                ItemDrop.DropItem(item, item.m_stack, dropPos, Quaternion.identity);
            }
        }

        /// <summary>
        /// Each Safe* wrapper invokes a static core method cached by Install and swallows every
        /// exception. A missing or failing helper therefore never interrupts an equip or unequip
        /// that has already changed ZDO state.
        /// </summary>
        private static void SafeEmitWhistle(bool equip)
        {
            try
            {
                if (s_whistleEmitMethod != null)
                {
                    object val = equip ? s_whistleEquipVal : s_whistleUnequipVal;
                    if (val != null)
                    {
                        s_whistleEmitMethod.Invoke(null, new object[] { val });
                    }
                }
            }
            catch { }
        }

        private static void SafeInvalidateArmor(Character c)
        {
            try
            {
                if (s_invalidateArmorCacheMethod != null && c != null)
                {
                    s_invalidateArmorCacheMethod.Invoke(null, new object[] { c });
                }
            }
            catch { }
        }

        private static void SafeApplyColossalScale(Character c, VisEquipment vis)
        {
            try
            {
                if (s_applyColossalScaleMethod != null && c != null && vis != null)
                {
                    s_applyColossalScaleMethod.Invoke(null, new object[] { c, vis });
                }
            }
            catch { }
        }

        private static void SafeAttachVisual(Character c, string prefabName, string slot)
        {
            try
            {
                if (s_attachVisualMethod != null && c != null)
                {
                    s_attachVisualMethod.Invoke(null, new object[] { c, prefabName, slot });
                }
            }
            catch { }
        }

        private static void SafeClearAttachedVisuals(Character c)
        {
            try
            {
                if (s_clearAttachedVisualsMethod != null && c != null)
                {
                    s_clearAttachedVisualsMethod.Invoke(null, new object[] { c });
                }
            }
            catch { }
        }

        private static void SafeInvalidateHover()
        {
            try
            {
                if (s_hoverInvalidateMethod != null)
                {
                    s_hoverInvalidateMethod.Invoke(null, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// This prefix returns false for every call, so the core AutoEquipFromInventory body never
        /// runs once it is patched.
        /// </summary>
        public static bool AutoEquipFromInventory_Prefix(Character c)
        {
            return false;
        }

        /// <summary>
        /// Replaces the core TryEquip. Each rejection sets __result to false, and the method
        /// returns false in every case so the core body is skipped. The checks run in this order:
        /// the companion must be tamed, its level must meet the item's required level, the item
        /// must have a slot, and the record must survive a round trip. Only after all four pass are
        /// the companion's ownership, its ZDO and the player's inventory touched.
        /// </summary>
        public static bool TryEquip_Prefix(Player player, Character c, ItemDrop.ItemData item, bool fromInventory, ref bool __result)
        {
            if (c == null || !c.IsTamed() || item == null)
            {
                __result = false;
                return false;
            }

            // --- LEVEL GATING CHECK ---
            int reqLevel = GetRequiredLevel(item);
            // Example: a companion at level 4 and a shield with block power 50 (required level 8)
            // fails here, and the player gets the message with both numbers.
            int compLevel = GetCompanionLevel(c);
            if (compLevel < reqLevel)
            {
                if (player != null)
                {
                    string msg = ModLanguage.IsEnglish
                        ? string.Format("{0} requires Level {1} to equip {2}! (Current Level: {3})", c.GetHoverName(), reqLevel, item.m_shared != null ? item.m_shared.m_name : item.m_dropPrefab.name, compLevel)
                        : string.Format("¡{0} requiere Nivel {1} para equipar {2}! (Nivel actual: {3})", c.GetHoverName(), reqLevel, item.m_shared != null ? item.m_shared.m_name : item.m_dropPrefab.name, compLevel);
                    player.Message(MessageHud.MessageType.Center, msg);
                }
                __result = false;
                return false;
            }

            var slot = DetermineSlot(item);
            if (!slot.HasValue)
            {
                __result = false;
                return false;
            }

            EquipSlot s = slot.Value;

            // Step 1: Serialize and verify round-trip integrity BEFORE taking the item out of the inventory!
            byte[] payload;
            string failureReason;
            // The round-trip check comes before anything is removed from the inventory, so a
            // failed check leaves the player's items unchanged.
            if (!ValidateRoundtrip(item, out payload, out failureReason))
            {
                if (player != null)
                {
                    string msg = ModLanguage.IsEnglish
                        ? "Equipment persistence check failed. Equip cancelled to prevent item corruption: " + failureReason
                        : "Comprobación de persistencia de equipamiento fallida. Equipamiento cancelado para evitar corrupción: " + failureReason;
                    player.Message(MessageHud.MessageType.Center, msg);
                }
                __result = false;
                return false;
            }

            // Ownership is claimed before writing so that this client's ZDO changes are
            // authoritative.
            var znet = c.GetComponent<ZNetView>();
            if (znet != null && znet.IsValid() && !znet.IsOwner())
            {
                znet.ClaimOwnership();
            }

            var zdo = GetZdo(c);
            if (zdo == null)
            {
                __result = false;
                return false;
            }

            int dataKey = GetDataKey(s);
            int legacyKey = GetLegacyKey(s);

            // When fromInventory is false, the item must be present in the player's inventory and
            // one unit of it is removed. When fromInventory is true, this method removes nothing.
            if (!fromInventory)
            {
                if (player == null || player.GetInventory() == null || !player.GetInventory().ContainsItem(item))
                {
                    __result = false;
                    return false;
                }
                if (!player.GetInventory().RemoveOneItem(item))
                {
                    __result = false;
                    return false;
                }
            }

            string name = item.m_dropPrefab.name;

            ItemDrop.ItemData oldItemClone = null;
            try
            {
                // The item currently in the slot is rebuilt before being overwritten, with its
                // stored name as the fallback, so a legacy-only slot still gives back a base
                // clone.
                byte[] oldPayload = zdo.GetByteArray(dataKey, null);
                string oldLegacy = zdo.GetString(legacyKey, string.Empty);

                if ((oldPayload != null && oldPayload.Length > 0) || !string.IsNullOrEmpty(oldLegacy))
                {
                    oldItemClone = DeserializeItem(oldPayload, oldLegacy);
                }

                // The binary record and the prefab name are written together, keeping the data and
                // legacy keys of the slot in step.
                zdo.Set(dataKey, payload);
                zdo.Set(legacyKey, name);
            }
            catch (Exception ex)
            {
                // If reading or writing throws, the new item goes back to the player. The slot's
                // old item is not returned in this path.
                Debug.LogError("[CompanionEquipmentData] ZDO write interrupted! Rolling back item to player: " + ex.Message);
                ReturnItemToPlayerOrDropVerified(player, c, item);
                __result = false;
                return false;
            }

            // The displaced item is returned only after the new record is stored. This prevents
            // the old item from existing both in the slot and with the player.
            if (oldItemClone != null)
            {
                ReturnItemToPlayerOrDropVerified(player, c, oldItemClone);
            }

            // Visuals are looked up by the stable hash of the drop prefab name. Only the Right and
            // Left slots also call the core scale and attach helpers.
            var vis = GetVis(c);
            int prefabHash = name.GetStableHashCode();
            if (vis != null)
            {
                switch (s)
                {
                    case EquipSlot.Right:
                        vis.SetRightItem(prefabHash, 1);
                        SafeApplyColossalScale(c, vis);
                        SafeAttachVisual(c, name, "right");
                        break;
                    case EquipSlot.Left:
                        vis.SetLeftItem(prefabHash, 0, 1);
                        SafeAttachVisual(c, name, "left");
                        break;
                    case EquipSlot.Helmet:
                        vis.SetHelmetItem(prefabHash);
                        break;
                    case EquipSlot.Chest:
                        vis.SetChestItem(prefabHash);
                        break;
                    case EquipSlot.Legs:
                        vis.SetLegItem(prefabHash);
                        break;
                    case EquipSlot.Shoulder:
                        vis.SetShoulderItem(prefabHash, 0, 0);
                        break;
                }
            }

            // The armor cache is invalidated after the visuals update, so that the core code picks
            // up the newly equipped piece.
            SafeInvalidateArmor(c);
            SafeEmitWhistle(true);

            if (player != null)
            {
                string msg = ModLanguage.IsEnglish
                    ? string.Format("{0} equipped {1}!", c.GetHoverName(), item.m_shared != null ? item.m_shared.m_name : name)
                    : string.Format("¡{0} ha equipado {1}!", c.GetHoverName(), item.m_shared != null ? item.m_shared.m_name : name);
                player.Message(MessageHud.MessageType.TopLeft, msg, 0, item.GetIcon());
            }

            __result = true;
            return false;
        }

        /// <summary>
        /// Scans the container's items for a drop prefab whose name matches, ignoring case. A null
        /// container, empty name, null inventory or thrown exception gives false, and the exception
        /// is logged.
        /// </summary>
        private static bool IsItemPresentInSaddlebags(Container container, string prefabName)
        {
            if (container == null || string.IsNullOrEmpty(prefabName)) return false;
            try
            {
                var inv = container.GetInventory();
                if (inv == null) return false;
                var items = inv.GetAllItems();
                if (items == null) return false;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.m_dropPrefab == null) continue;
                    if (string.Equals(it.m_dropPrefab.name, prefabName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CompanionEquipmentData] Error checking saddlebag inventory: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Replaces the core TryUnequipAll. Each slot's binary record is rebuilt, handed to the
        /// player (or dropped) and its keys cleared. A slot that holds only a legacy name has that
        /// name moved to its custody key, with no item created. __result is true only if at least
        /// one item was returned.
        /// </summary>
        public static bool TryUnequipAll_Prefix(Player player, Character c, ref bool __result)
        {
            if (player == null || c == null || !c.IsTamed())
            {
                __result = false;
                return false;
            }

            var znet = c.GetComponent<ZNetView>();
            if (znet != null && znet.IsValid() && !znet.IsOwner())
            {
                znet.ClaimOwnership();
            }

            var zdo = GetZdo(c);
            if (zdo == null)
            {
                __result = false;
                return false;
            }

            bool removedAny = false;
            bool preservedAny = false;
            EquipSlot[] allSlots = (EquipSlot[])Enum.GetValues(typeof(EquipSlot));
            var container = c.GetComponent<Container>();

            foreach (var slot in allSlots)
            {
                int dataKey = GetDataKey(slot);
                int legacyKey = GetLegacyKey(slot);

                byte[] payload = zdo.GetByteArray(dataKey, null);
                string legacy = zdo.GetString(legacyKey, string.Empty);

                if ((payload != null && payload.Length > 0) || !string.IsNullOrEmpty(legacy))
                {
                    // When a binary record exists, the legacy name is passed only as a fallback.
                    // Both keys are cleared whatever the rebuild returns.
                    if (payload != null && payload.Length > 0)
                    {
                        var item = DeserializeItem(payload, legacy);
                        zdo.RemoveByteArray(dataKey);
                        zdo.Set(legacyKey, string.Empty);

                        if (item != null)
                        {
                            ReturnItemToPlayerOrDropVerified(player, c, item);
                            removedAny = true;
                        }
                    }
                    else if (!string.IsNullOrEmpty(legacy))
                    {
                        // The custody key is built from the slot name, for example
                        // "tm_eq_legacy_custody_chest". DropEquippedOnDeath_Prefix and
                        // TransferEquipmentToReanimated read the same key.
                        int customKey = ("tm_eq_legacy_custody_" + slot.ToString().ToLowerInvariant()).GetStableHashCode();
                        zdo.Set(customKey, legacy);
                        zdo.Set(legacyKey, string.Empty);
                        preservedAny = true;
                        Debug.LogWarning(string.Format("[CompanionEquipmentData] Preserved ambiguous legacy record slot {0} ({1}) in custody key to prevent loss or speculative cloning.", slot, legacy));
                    }
                }
            }

            // Every slot's visuals are reset whether or not anything was removed, so the model
            // always matches the now-empty ZDO keys.
            SafeClearAttachedVisuals(c);
            var vis = GetVis(c);
            if (vis != null)
            {
                vis.SetRightItem(0, 0);
                vis.SetLeftItem(0, 0, 0);
                vis.SetHelmetItem(0);
                vis.SetChestItem(0);
                vis.SetLegItem(0);
                vis.SetShoulderItem(0, 0, 0);
            }

            if (removedAny)
            {
                string msg = ModLanguage.IsEnglish ? "Unequipped equipment of " + c.GetHoverName() + "." : "Has desequipado el armamento de " + c.GetHoverName() + ".";
                player.Message(MessageHud.MessageType.Center, msg);
                SafeEmitWhistle(false);
                SafeInvalidateArmor(c);
                SafeInvalidateHover();
            }
            else if (preservedAny)
            {
                string msg = ModLanguage.IsEnglish ? "Legacy equipment record preserved safely in storage custody." : "Registro de equipamiento legacy preservado en custodia segura.";
                player.Message(MessageHud.MessageType.Center, msg);
                SafeInvalidateHover();
            }

            __result = removedAny;
            return false;
        }

        /// <summary>
        /// Replaces the core death drop, and returns false in every case so the core body never
        /// runs. It acts only with authority over the companion: when there is no ZNet, when it
        /// owns the ZDO, or when it is the server and the recorded owner is 0 or no longer a
        /// connected peer. Without one of these, the slots are left as they are.
        /// </summary>
        public static bool DropEquippedOnDeath_Prefix(Character c)
        {
            if (c == null) return false;

            var znet = c.GetComponent<ZNetView>();
            if (znet == null || !znet.IsValid()) return false;

            bool isAuthoritative = ZNet.instance == null || znet.IsOwner();
            if (!isAuthoritative && ZNet.instance != null && ZNet.instance.IsServer())
            {
                var serverZdo = znet.GetZDO();
                if (serverZdo != null)
                {
                    long owner = serverZdo.GetOwner();
                    if (owner == 0L || ZNet.instance.GetPeer(owner) == null)
                    {
                        isAuthoritative = true;
                    }
                }
            }

            if (!isAuthoritative) return false;

            var zdo = znet.GetZDO();
            if (zdo == null) return false;

            Vector3 deathPos = c.transform.position + Vector3.up * 0.5f;
            EquipSlot[] allSlots = (EquipSlot[])Enum.GetValues(typeof(EquipSlot));
            long worldUID = (ZNet.instance != null) ? ZNet.instance.GetWorldUID() : 0L;
            ZDOID zdoKey = zdo.m_uid;
            // Items are dropped only when no grave was created. Whenever a binary record exists,
            // its keys are cleared either way.
            bool graveEnabled = CompanionGraveRecovery.IsGraveEnabled();
            bool graveSuccess = graveEnabled && CompanionGraveRecovery.WasGraveSuccessfullyCreated(zdoKey, zdo);

            foreach (var slot in allSlots)
            {
                int dataKey = GetDataKey(slot);
                int legacyKey = GetLegacyKey(slot);
                int customKey = ("tm_eq_legacy_custody_" + slot.ToString().ToLowerInvariant()).GetStableHashCode();

                byte[] payload = zdo.GetByteArray(dataKey, null);
                string legacy = zdo.GetString(legacyKey, string.Empty);
                string preserved = zdo.GetString(customKey, string.Empty);

                // Each record found is dropped at a random point within 0.4 m of the spot half a
                // metre above the companion, so several items do not stack on exactly one spot.
                if (payload != null && payload.Length > 0)
                {
                    if (!graveSuccess)
                    {
                        var item = DeserializeItem(payload, legacy);
                        if (item != null)
                        {
                            var offset = UnityEngine.Random.insideUnitSphere * 0.4f;
                            Vector3 dropPos = deathPos + offset;
                            ItemDrop.DropItem(item, item.m_stack, dropPos, Quaternion.identity);
                        }
                    }
                    zdo.RemoveByteArray(dataKey);
                    zdo.Set(legacyKey, string.Empty);
                }
                else if (!string.IsNullOrEmpty(legacy))
                {
                    // The legacy name is converted to UTF-8 bytes and passed to
                    // SaddlebagDeathCustody with a label built from the slot name. The legacy key
                    // is cleared even if that call throws.
                    try
                    {
                        byte[] legacyPayload = System.Text.Encoding.UTF8.GetBytes(legacy);
                        string checksum = "LegacyEquipmentCustody_Death_" + slot.ToString();
                        SaddlebagDeathCustody.PersistPayload(worldUID, zdoKey, legacyPayload, checksum);
                        Debug.LogWarning(string.Format("[CompanionEquipmentData] Definitive death: Preserved ambiguous legacy record slot {0} ({1}) to durable disk custody.", slot, legacy));
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(string.Format("[CompanionEquipmentData] Failed persisting ambiguous legacy record to disk custody: {0}", ex.Message));
                    }
                    zdo.Set(legacyKey, string.Empty);
                }

                // Names already moved to custody by an earlier unequip are handed over the same
                // way under a different label, and their custody key is then cleared.
                if (!string.IsNullOrEmpty(preserved))
                {
                    try
                    {
                        byte[] preservedPayload = System.Text.Encoding.UTF8.GetBytes(preserved);
                        string checksum = "LegacyEquipmentCustody_PriorCustody_Death_" + slot.ToString();
                        SaddlebagDeathCustody.PersistPayload(worldUID, zdoKey, preservedPayload, checksum);
                        Debug.LogWarning(string.Format("[CompanionEquipmentData] Definitive death: Preserved prior custody slot {0} ({1}) to durable disk custody.", slot, preserved));
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(string.Format("[CompanionEquipmentData] Failed persisting prior custody record to disk custody: {0}", ex.Message));
                    }
                    zdo.Set(customKey, string.Empty);
                }
            }

            return false;
        }

        /// <summary>
        /// Moves every slot's binary record, legacy name and custody name from one companion's ZDO
        /// to the other's, clearing each source key after copying. The byte array is cloned so the
        /// two ZDOs never hold the same array instance. Ownership is not claimed here.
        /// </summary>
        public static void TransferEquipmentToReanimated(Character from, Character to)
        {
            if (from == null || to == null) return;

            var fromZdo = GetZdo(from);
            var toZdo = GetZdo(to);
            if (fromZdo == null || toZdo == null) return;

            EquipSlot[] allSlots = (EquipSlot[])Enum.GetValues(typeof(EquipSlot));
            foreach (var slot in allSlots)
            {
                int dataKey = GetDataKey(slot);
                int legacyKey = GetLegacyKey(slot);
                int customKey = ("tm_eq_legacy_custody_" + slot.ToString().ToLowerInvariant()).GetStableHashCode();

                byte[] payload = fromZdo.GetByteArray(dataKey, null);
                string legacy = fromZdo.GetString(legacyKey, string.Empty);
                string preserved = fromZdo.GetString(customKey, string.Empty);

                if (payload != null && payload.Length > 0)
                {
                    // The legacy name is copied only when it is non-empty, so an empty source
                    // never overwrites the target's name for that slot.
                    toZdo.Set(dataKey, (byte[])payload.Clone());
                    if (!string.IsNullOrEmpty(legacy))
                        toZdo.Set(legacyKey, legacy);
                    fromZdo.RemoveByteArray(dataKey);
                    fromZdo.Set(legacyKey, string.Empty);
                }
                else if (!string.IsNullOrEmpty(legacy))
                {
                    toZdo.Set(legacyKey, legacy);
                    fromZdo.Set(legacyKey, string.Empty);
                }

                if (!string.IsNullOrEmpty(preserved))
                {
                    toZdo.Set(customKey, preserved);
                    fromZdo.Set(customKey, string.Empty);
                }
            }
        }

        /// <summary>
        /// Must run before any patched method is called. Until it runs, the reflected helper fields
        /// are null and the core methods are not replaced. If the core CompanionEquipment type is
        /// missing, it returns before caching helpers or patching anything.
        /// </summary>
        public static void Install(Harmony harmony, Assembly coreAssembly)
        {
            if (harmony == null || coreAssembly == null) return;

            var t = coreAssembly.GetType("TameMate.CompanionEquipment");
            if (t == null) return;

            s_invalidateArmorCacheMethod = AccessTools.Method(t, "InvalidateArmorCache", new Type[] { typeof(Character) });
            s_applyColossalScaleMethod = AccessTools.Method(t, "ApplyColossalWeaponScale", new Type[] { typeof(Character), typeof(VisEquipment) });
            s_attachVisualMethod = AccessTools.Method(t, "AttachVisual", new Type[] { typeof(Character), typeof(string), typeof(string) });
            s_clearAttachedVisualsMethod = AccessTools.Method(t, "ClearAttachedVisuals", new Type[] { typeof(Character) });

            var whistleType = coreAssembly.GetType("TameMate.WhistleAudio");
            if (whistleType != null)
            {
                // Emit is looked up by name alone. The Equip and Unequip names are parsed against
                // the core WhistleKind enum so the boxed values match its parameter type.
                s_whistleEmitMethod = AccessTools.Method(whistleType, "Emit");
                var kindType = coreAssembly.GetType("TameMate.WhistleKind");
                if (kindType != null)
                {
                    try
                    {
                        s_whistleEquipVal = Enum.Parse(kindType, "Equip");
                        s_whistleUnequipVal = Enum.Parse(kindType, "Unequip");
                    }
                    catch { }
                }
            }

            var hoverPatchType = coreAssembly.GetType("TameMate.TameHoverPatch");
            if (hoverPatchType != null)
            {
                s_hoverInvalidateMethod = AccessTools.Method(hoverPatchType, "InvalidateCache");
            }

            // Each target is matched by its exact parameter list. A signature change in the core
            // assembly gives null, and that one method is then left unpatched.
            var tryEquip = AccessTools.Method(t, "TryEquip", new Type[] { typeof(Player), typeof(Character), typeof(ItemDrop.ItemData), typeof(bool) });
            var tryUnequip = AccessTools.Method(t, "TryUnequipAll", new Type[] { typeof(Player), typeof(Character) });
            var dropEquip = AccessTools.Method(t, "DropEquippedOnDeath", new Type[] { typeof(Character) });
            var getLevel = AccessTools.Method(t, "GetRequiredLevel", new Type[] { typeof(ItemDrop.ItemData) });
            var autoEquip = AccessTools.Method(t, "AutoEquipFromInventory", new Type[] { typeof(Character) });

            // Each patch has its own try block, so a failure is logged and the remaining prefixes
            // are still installed.
            if (autoEquip != null)
            {
                try { harmony.Patch(autoEquip, prefix: new HarmonyMethod(typeof(CompanionEquipmentData), "AutoEquipFromInventory_Prefix")); }
                catch (Exception ex) { Debug.LogError("[CompanionEquipmentData] Failed patching AutoEquipFromInventory: " + ex); }
            }
            if (tryEquip != null)
            {
                try { harmony.Patch(tryEquip, prefix: new HarmonyMethod(typeof(CompanionEquipmentData), "TryEquip_Prefix")); }
                catch (Exception ex) { Debug.LogError("[CompanionEquipmentData] Failed patching TryEquip: " + ex); }
            }
            if (tryUnequip != null)
            {
                try { harmony.Patch(tryUnequip, prefix: new HarmonyMethod(typeof(CompanionEquipmentData), "TryUnequipAll_Prefix")); }
                catch (Exception ex) { Debug.LogError("[CompanionEquipmentData] Failed patching TryUnequipAll: " + ex); }
            }
            if (dropEquip != null)
            {
                try { harmony.Patch(dropEquip, prefix: new HarmonyMethod(typeof(CompanionEquipmentData), "DropEquippedOnDeath_Prefix")); }
                catch (Exception ex) { Debug.LogError("[CompanionEquipmentData] Failed patching DropEquippedOnDeath: " + ex); }
            }
            if (getLevel != null)
            {
                try { harmony.Patch(getLevel, prefix: new HarmonyMethod(typeof(CompanionEquipmentData), "GetRequiredLevel_Prefix")); }
                catch (Exception ex) { Debug.LogError("[CompanionEquipmentData] Failed patching GetRequiredLevel: " + ex); }
            }
        }
    }
}
