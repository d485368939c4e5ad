/*
 * Keeps raw saddlebag inventory bytes recoverable, checks that item moves conserve every item, and
 * repairs a misplaced boss-cap block in an SLS level-settings YAML file.
 * SaddlebagSemanticInventory decodes serialized inventories into fresh Inventory objects. When a
 * decode does not re-serialize to identical bytes, it first hands the original bytes to
 * SaddlebagDeathCustody, which writes a versioned binary record through a temp file that is read
 * back and checked. Prepare builds a merged destination inventory away from the live ones and
 * compares per-identity quantity manifests, throwing instead of returning a partial result.
 * SlsLevelSettingsRepair edits the YAML text in memory, then validates and persists it through the
 * SLS assembly's own dry-run and edit methods via reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Durable recovery custody for one non-empty companion saddlebag payload.
    /// Records are written to a temporary file, verified on readback and then moved into place.
    /// </summary>
    public static class SaddlebagDeathCustody
    {
        /// <summary>
        /// The first four bytes of every record; TryReadRecord rejects any file whose opening bytes
        /// differ from this array.
        /// </summary>
        private static readonly byte[] MagicHeader = new byte[] { 0x54, 0x4D, 0x43, 0x55 }; // "TMCU"
        /// <summary>
        /// Written into every record, and the only version TryReadRecord accepts; any other value
        /// is reported as unsupported.
        /// </summary>
        public const ushort CurrentVersion = 1;

        /// <summary>
        /// In-memory form of one custody file. The fields follow the order PersistPayload writes
        /// them: magic, version, world, source user, source id, ticks, reason, then a
        /// length-prefixed payload.
        /// </summary>
        public struct CustodyRecord
        {
            public ushort Version;
            public long WorldUid;
            public long UserID;
            public uint SourceID;
            /// <summary>
            /// UTC DateTime ticks taken when the record was persisted; the same value also appears
            /// in the file name.
            /// </summary>
            public long Ticks;
            public string Reason;
            public byte[] RawPayload;
        }

        /// <summary>
        /// Parses a record written by PersistPayload. It never throws: every failure, including
        /// exceptions from the reader, becomes false plus a readable failureReason, and record
        /// stays default.
        /// </summary>
        public static bool TryReadRecord(string filePath, out CustodyRecord record, out string failureReason)
        {
            record = default;
            failureReason = null;
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                failureReason = "Custody file not found: " + filePath;
                return false;
            }

            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                // 34 bytes covers the fixed fields before the reason string (4 magic + 2 version +
                // 8 world + 8 user + 4 source + 8 ticks). This also guarantees the four magic
                // bytes below can be read.
                if (bytes.Length < 4 + 2 + 8 + 8 + 4 + 8)
                {
                    failureReason = "Custody file truncated.";
                    return false;
                }

                using (MemoryStream ms = new MemoryStream(bytes))
                using (BinaryReader br = new BinaryReader(ms))
                {
                    byte[] magic = br.ReadBytes(4);
                    if (magic[0] != MagicHeader[0] || magic[1] != MagicHeader[1] ||
                        magic[2] != MagicHeader[2] || magic[3] != MagicHeader[3])
                    {
                        failureReason = "Invalid TMCU magic header.";
                        return false;
                    }

                    ushort version = br.ReadUInt16();
                    if (version != CurrentVersion)
                    {
                        failureReason = "Unsupported custody version: " + version;
                        return false;
                    }

                    long worldUid = br.ReadInt64();
                    long userID = br.ReadInt64();
                    uint sourceID = br.ReadUInt32();
                    long ticks = br.ReadInt64();
                    // BinaryReader.ReadString reads a length-prefixed string. A truncated string
                    // throws, and the catch block reports it.
                    string reason = br.ReadString();

                    int payloadLength = br.ReadInt32();
                    // Checks the declared length against the bytes left after the current
                    // position, so a corrupt length cannot request more data than the file holds.
                    // For example, with 50 bytes total and the position at 46, a length of 5 is
                    // rejected.
                    if (payloadLength < 0 || ms.Position + payloadLength > bytes.Length)
                    {
                        failureReason = "Invalid payload length in custody record.";
                        return false;
                    }

                    byte[] payload = br.ReadBytes(payloadLength);

                    record.Version = version;
                    record.WorldUid = worldUid;
                    record.UserID = userID;
                    record.SourceID = sourceID;
                    record.Ticks = ticks;
                    record.Reason = reason;
                    record.RawPayload = payload;
                    return true;
                }
            }
            catch (Exception ex)
            {
                failureReason = "Custody read exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes rawPayload as a new recovery file and returns its final path. Callers use that
        /// path in their own error messages. It throws ArgumentException for null or empty
        /// payloads, and IOException when the write or its readback check fails.
        /// </summary>
        public static string PersistPayload(long worldUid, ZDOID sourceId, byte[] rawPayload, string reason)
        {
            if (rawPayload == null || rawPayload.Length == 0)
                throw new ArgumentException("Empty payload cannot be admitted to custody.");

            // Asking BepInEx for the config path may fail outside a normal plugin load. The
            // failure is swallowed so that the fallback below can supply a path.
            string configRoot = null;
            try
            {
                configRoot = BepInEx.Paths.ConfigPath;
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(configRoot))
            {
                configRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config");
            }

            string baseDir = Path.Combine(configRoot, "TameMate");
            string custodyDir = Path.Combine(baseDir, "custody");
            // The world id 0 maps to a shared "world_unknown" folder. Decode passes 0 when callers
            // omit worldUid.
            string worldDir = Path.Combine(custodyDir, "world_" + (worldUid != 0 ? worldUid.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unknown"));
            string recoveryDir = Path.Combine(worldDir, "death_recovery");

            if (!Directory.Exists(recoveryDir))
            {
                Directory.CreateDirectory(recoveryDir);
            }

            // The timestamp goes into both the file name and the record, so the two can be matched
            // later. Together with the source ids it keeps names distinct for separate calls.
            long timestamp = DateTime.UtcNow.Ticks;
            string fileName = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "drec_{0}_{1}_{2}.bin", timestamp, sourceId.UserID, sourceId.ID);
            string finalPath = Path.Combine(recoveryDir, fileName);
            string tempPath = finalPath + ".tmp";

            byte[] recordCopy;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(MagicHeader);
                bw.Write((ushort)CurrentVersion);
                bw.Write(worldUid);
                bw.Write(sourceId.UserID);
                bw.Write(sourceId.ID);
                bw.Write(timestamp);
                // A null reason is stored as a fixed placeholder, so a reader always gets a
                // non-null Reason string.
                bw.Write(reason ?? "UnspecifiedDivergence");
                bw.Write(rawPayload.Length);
                bw.Write(rawPayload);
                bw.Flush();
                recordCopy = ms.ToArray();
            }

            try
            {
                // A leftover temp file from an earlier failed attempt must be removed, because
                // FileMode.CreateNew throws if the file already exists.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);

                // WriteThrough plus Flush(true) asks the OS to put the bytes on disk before the
                // readback below compares them.
                using (FileStream fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(recordCopy, 0, recordCopy.Length);
                    fs.Flush(flushToDisk: true);
                }

                // Reads the temp file back and compares its length and SHA-256 with the in-memory
                // record. Only a matching copy is moved into its final name.
                byte[] roundTrip = File.ReadAllBytes(tempPath);
                if (roundTrip.Length != recordCopy.Length)
                    throw new IOException("Durable custody write length mismatch on readback.");

                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] writeHash = sha.ComputeHash(recordCopy);
                    byte[] readHash = sha.ComputeHash(roundTrip);
                    for (int i = 0; i < writeHash.Length; i++)
                    {
                        if (writeHash[i] != readHash[i])
                            throw new IOException("Durable custody SHA256 mismatch on readback.");
                    }
                }

                // File.Move throws if the destination exists, so any same-named final file is
                // deleted first.
                if (File.Exists(finalPath))
                    File.Delete(finalPath);

                File.Move(tempPath, finalPath);
                return finalPath;
            }
            catch (Exception ex)
            {
                // On any failure the partial temp file is removed, quietly, so the original
                // exception can still be wrapped and rethrown.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
                throw new IOException("Failed to establish durable custody for dying companion saddlebag: " + ex.Message, ex);
            }
        }
    }

    internal static class SaddlebagSemanticInventory
    {
        /// <summary>
        /// Caps one serialized inventory at 1 MiB; both Save and Decode enforce it.
        /// </summary>
        internal const int MaximumBytes = 1024 * 1024;
        /// <summary>
        /// Caps both the grid size accepted by Empty and the number of stacks Copy and Manifest
        /// will process.
        /// </summary>
        internal const int MaximumStacks = 4096;
        /// <summary>
        /// Serializes through ZPackage. A null result or one over MaximumBytes throws instead of
        /// returning oversized data.
        /// </summary>
        internal static byte[] Save(Inventory inventory) {
            if (inventory == null) throw new InvalidOperationException("Missing inventory.");
            ZPackage package = new ZPackage(); inventory.Save(package); byte[] bytes = package.GetArray();
            if (bytes == null || bytes.Length > MaximumBytes) throw new InvalidOperationException("Inventory serialization limit exceeded.");
            return bytes;
        }
        /// <summary>
        /// Byte-by-byte comparison in which two nulls count as equal and a single null counts as
        /// different.
        /// </summary>
        internal static bool BytesEqual(byte[] a, byte[] b) {
            if (a == null || b == null) return a == b; if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true;
        }
        internal static Inventory Empty(int width, int height) {
            // The product is computed as a long so huge dimensions cannot overflow. For example,
            // 64 by 64 gives 4096 and passes, while 65 by 64 gives 4160 and is rejected.
            if (width <= 0 || height <= 0 || (long)width * height > MaximumStacks) throw new InvalidOperationException("Unsupported inventory dimensions.");
            return new Inventory("A01M isolated inventory", null, width, height);
        }
        /// <summary>
        /// Loads bytes into a fresh inventory of the given size. Null or empty bytes give an empty
        /// inventory. If re-saving reproduces the input exactly, the items are validated through
        /// Manifest and returned. Otherwise the original bytes go to custody before the method
        /// throws or normalizes.
        /// </summary>
        internal static Inventory Decode(byte[] bytes, int width, int height, long worldUid = 0, ZDOID sourceId = default) {
            Inventory inv = Empty(width, height); if (bytes == null || bytes.Length == 0) return inv;
            if (bytes.Length > MaximumBytes) throw new InvalidOperationException("Invalid inventory packet.");
            inv.Load(new ZPackage(bytes));
            // Manifest clones every item through Clone, so a byte-identical round trip can still
            // throw if an item fails Clone's checks.
            if (BytesEqual(bytes, Save(inv))) { Manifest(inv.GetAllItems()); return inv; }
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // When bytes longer than 6 load as zero items, the packet is treated as unreadable.
            // The bytes are secured in custody before the exception, so the data survives the
            // throw.
            if (items.Count == 0 && bytes.Length > 6) {
                string custodyPath = SaddlebagDeathCustody.PersistPayload(worldUid, sourceId, bytes, "Uninterpretable: 0 items loaded from " + bytes.Length + " bytes");
                throw new InvalidOperationException("Inventory packet cannot be safely interpreted; original bytes secured in durable custody at: " + custodyPath);
            }
            foreach (ItemDrop.ItemData item in items) {
                if (item == null || item.m_dropPrefab == null || item.m_shared == null || item.m_stack <= 0 || float.IsNaN(item.m_durability) || float.IsInfinity(item.m_durability)) {
                    string custodyPath = SaddlebagDeathCustody.PersistPayload(worldUid, sourceId, bytes, "Uninterpretable item properties encountered");
                    throw new InvalidOperationException("Item property corrupted; original bytes secured in durable custody at: " + custodyPath);
                }
            }
            // Items loaded but did not round-trip. The untouched bytes are stored before any
            // normalization changes the items.
            SaddlebagDeathCustody.PersistPayload(worldUid, sourceId, bytes, "BytesEqual divergence: normalized for delivery");
            // Preserve nullness/content while giving serialization a deterministic
            // key order.
            foreach (ItemDrop.ItemData item in items) {
                // Rebuilds each custom-data map in ordinal key order so later serializations
                // produce the same bytes for equal content. Null or empty maps are left exactly as
                // they were.
                if (item.m_customData != null && item.m_customData.Count > 0) {
                    var ordered = new Dictionary<string, string>();
                    var keys = new List<string>(item.m_customData.Keys);
                    keys.Sort(StringComparer.Ordinal);
                    foreach (string key in keys) ordered[key] = item.m_customData[key];
                    item.m_customData = ordered;
                }
            }
            Manifest(items);
            return inv;
        }
        /// <summary>
        /// Returns a verified copy of one item. It rejects subclasses, missing prefab or shared
        /// data, stack sizes outside 1 to max stack, and NaN or infinite durability. It also
        /// rejects null custom-data keys or values.
        /// </summary>
        private static ItemDrop.ItemData Clone(ItemDrop.ItemData item) {
            if (item == null || item.GetType() != typeof(ItemDrop.ItemData) || item.m_dropPrefab == null || item.m_shared == null || item.m_stack <= 0 || item.m_stack > item.m_shared.m_maxStackSize || float.IsNaN(item.m_durability) || float.IsInfinity(item.m_durability)) throw new InvalidOperationException("Unverifiable item identity/type/quantity/properties.");
            ItemDrop.ItemData clone = item.Clone(); if (clone == null || object.ReferenceEquals(clone, item)) throw new InvalidOperationException("Unsafe item clone.");
            if (item.m_customData == null) throw new InvalidOperationException("Missing custom-data map.");
            clone.m_customData = new Dictionary<string,string>(); var original = new Dictionary<string,string>();
            var keys = new List<string>(item.m_customData.Keys); keys.Sort(StringComparer.Ordinal);
            foreach (string key in keys) { if (key == null || item.m_customData[key] == null) throw new InvalidOperationException("Invalid custom-data entry."); clone.m_customData.Add(key, item.m_customData[key]); original.Add(key, item.m_customData[key]); }
            // The source item's map is replaced by an ordinal-ordered copy too, so the original
            // and the clone serialize with the same key order for the comparison below.
            item.m_customData = original;
            Inventory a = Empty(1,1), b = Empty(1,1); a.GetAllItems().Add(item); b.GetAllItems().Add(clone);
            // Both items are saved in separate 1x1 inventories; any byte difference means the
            // clone lost something the serializer keeps.
            if (clone.m_dropPrefab == null || clone.m_dropPrefab.name != item.m_dropPrefab.name || !BytesEqual(Save(a), Save(b))) throw new InvalidOperationException("Clone lost serialized item properties.");
            return clone;
        }
        /// <summary>
        /// Clones every item, and stops with an exception once MaximumStacks items have been taken.
        /// </summary>
        internal static List<ItemDrop.ItemData> Copy(IEnumerable<ItemDrop.ItemData> items) { var list = new List<ItemDrop.ItemData>(); foreach (ItemDrop.ItemData item in items) { if (list.Count >= MaximumStacks) throw new InvalidOperationException("Inventory stack limit exceeded."); list.Add(Clone(item)); } return list; }
        /// <summary>
        /// Builds a key that ignores stack size and grid position: the prefab name plus the Base64
        /// of a one-item save with stack 1 at (0,0). Two stacks that differ only in count or slot
        /// get the same key.
        /// </summary>
        private static string Identity(ItemDrop.ItemData item) {
            var clone = Clone(item); clone.m_stack = 1; clone.m_gridPos = new Vector2i(0,0); Inventory inv = Empty(1,1); inv.GetAllItems().Add(clone);
            return item.m_dropPrefab.name + "|" + Convert.ToBase64String(Save(inv));
        }
        /// <summary>
        /// Sums stack sizes per identity key, and the checked addition throws on long overflow. For
        /// example, stacks of 20 and 30 with equal identity yield a single entry of 50.
        /// </summary>
        internal static Dictionary<string, long> Manifest(IEnumerable<ItemDrop.ItemData> items) {
            var manifest = new Dictionary<string, long>(StringComparer.Ordinal); int n = 0;
            foreach (ItemDrop.ItemData item in items) { if (++n > MaximumStacks) throw new InvalidOperationException("Inventory stack limit exceeded."); string id = Identity(item); long q; manifest.TryGetValue(id, out q); manifest[id] = checked(q + item.m_stack); }
            return manifest;
        }
        internal static Dictionary<string, long> Combined(IEnumerable<ItemDrop.ItemData> before, IEnumerable<ItemDrop.ItemData> source) { var all = Copy(before); all.AddRange(Copy(source)); return Manifest(all); }
        /// <summary>
        /// Passes only when both manifests have the same keys and the same total for each key. A
        /// missing, extra or differently counted identity throws.
        /// </summary>
        internal static void Require(Dictionary<string, long> expected, IEnumerable<ItemDrop.ItemData> actual) { var got = Manifest(actual); if (expected.Count != got.Count) throw new InvalidOperationException("Item property/identity conservation failed."); foreach (var pair in expected) { long q; if (!got.TryGetValue(pair.Key, out q) || q != pair.Value) throw new InvalidOperationException("Item quantity conservation failed."); } }
        /// <summary>
        /// Merges source into a copy of before and returns the result, or throws without touching
        /// either live inventory. The expected manifest is computed first from clones, so the
        /// checks afterward compare against the pre-merge totals.
        /// </summary>
        internal static Inventory Prepare(Inventory before, IEnumerable<ItemDrop.ItemData> source, int width, int height) {
            var incoming = Copy(source); var expected = Combined(before.GetAllItems(), incoming);
            // Working on a decoded copy of before keeps the live inventory unchanged if AddItem
            // fails partway.
            Inventory destination = Decode(Save(before), width, height); 
            foreach (ItemDrop.ItemData item in incoming) if (!destination.AddItem(item)) throw new InvalidOperationException("Destination lacks safe capacity; no live inventory changed.");
            // The merged inventory is checked, then saved and decoded again and checked once more,
            // so the returned inventory is the one that survived serialization.
            Require(expected, destination.GetAllItems()); Inventory sealed_ = Decode(Save(destination), width, height); Require(expected, sealed_.GetAllItems()); return sealed_;
        }
    }

    /// <summary>Moves boss caps misplaced under a commented-out section into the active creature configuration.</summary>
    internal static class SlsLevelSettingsRepair
    {
        /// <summary>
        /// TryPrepare requires a misplaced block that contains every one of these names exactly
        /// once; any other name makes it fail.
        /// </summary>
        private static readonly HashSet<string> KnownBosses = new HashSet<string>(StringComparer.Ordinal) {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "FrozenKing", "Monstrum_FrozenKing", "Lord_DeepNorth" };

        /// <summary>
        /// Returns true with repaired text only when the file has exactly one "#
        /// CreatureConfiguration:" comment header that precedes both the active section and the
        /// first top-level key. That header must be followed by cap pairs for every known boss.
        /// When false, reason is null if there is nothing to repair, and a message if manual review
        /// is needed.
        /// </summary>
        internal static bool TryPrepare(string original, out string repaired, out string reason)
        {
            repaired = null; reason = null;
            if (String.IsNullOrEmpty(original)) return false;
            // The file's line-ending style is kept for the output. A lone carriage return left
            // after normalization makes the text unsupported.
            string newLine = original.Contains("\r\n") ? "\r\n" : "\n";
            string normalized = original.Replace("\r\n", "\n");
            if (normalized.IndexOf('\r') >= 0) return false;
            var lines = new List<string>(normalized.Split('\n'));
            int comment = -1, active = -1, nextTop = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                // nextTop is the first line in the file that starts a top-level key; the misplaced
                // block must lie between the comment header and that line.
                if (Regex.IsMatch(lines[i], "^[A-Za-z_]\\w*:\\s*") && nextTop < 0) nextTop = i;
                if (Regex.IsMatch(lines[i], "^\\s*#\\s+CreatureConfiguration:\\s*$"))
                {
                    if (comment >= 0) return false;
                    comment = i;
                }
                if (Regex.IsMatch(lines[i], "^CreatureConfiguration:\\s*(?:#.*)?$"))
                {
                    if (active >= 0) { reason = "Multiple active CreatureConfiguration sections; manual review required."; return false; }
                    active = i;
                }
            }
            // Nothing is changed unless the comment header exists, the active section exists, and
            // both the first top-level key and the active section come after the header.
            if (comment < 0 || active < 0 || nextTop <= comment || active <= comment) return false;

            var caps = new Dictionary<string, int>(StringComparer.Ordinal);
            var rawRules = new Dictionary<string, string>(StringComparer.Ordinal);
            var rule = new List<string>();
            int scan = comment + 1;
            // Reads lines in pairs: a two-space-indented boss name, then a four-space
            // CreatureMaxLevelOverride line. For example, "  Eikthyr:" followed by "
            // CreatureMaxLevelOverride: 3" records Eikthyr with cap 3. A cap below -1 fails.
            for (; scan + 1 < nextTop; scan += 2)
            {
                var name = Regex.Match(lines[scan], "^  ([A-Za-z_]\\w*):\\s*(?:#.*)?$");
                if (!name.Success) break;
                string boss = name.Groups[1].Value;
                var cap = Regex.Match(lines[scan + 1], "^    CreatureMaxLevelOverride:\\s*(-?\\d+)\\s*(?:#.*)?$");
                int value;
                if (!KnownBosses.Contains(boss) || caps.ContainsKey(boss) || !cap.Success ||
                    !int.TryParse(cap.Groups[1].Value, out value) || value < -1)
                {
                    reason = "Unrecognized or duplicate misplaced boss rule; manual review required.";
                    return false;
                }
                caps.Add(boss, value); rawRules.Add(boss, lines[scan + 1]); rule.Add(boss);
            }
            if (caps.Count == 0) return false;
            // A partial block is never migrated, even if every pair present is valid.
            if (caps.Count != KnownBosses.Count) { reason = "Incomplete misplaced boss-cap block; manual review required."; return false; }
            // After the pairs, only blank or comment lines may remain before the first top-level
            // key.
            for (int i = scan; i < nextTop; i++)
            {
                if (lines[i].Trim().Length > 0 && !lines[i].TrimStart().StartsWith("#", StringComparison.Ordinal))
                { reason = "Other active content in YAML comment header; manual review required."; return false; }
            }
            // The active section ends at the next line that starts a top-level key, or at the end
            // of the file.
            int blockEnd = active + 1; while (blockEnd < lines.Count && !Regex.IsMatch(lines[blockEnd], "^[A-Za-z_]\\w*:")) blockEnd++;
            var existing = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = active + 1; i < blockEnd; i++)
            {
                var entry = Regex.Match(lines[i], "^  ([A-Za-z_]\\w*):");
                if (entry.Success)
                {
                    string boss = entry.Groups[1].Value;
                    if (existing.ContainsKey(boss)) { reason = "Duplicate creature entry: " + boss; return false; }
                    existing.Add(boss, i);
                }
            }
            var inserts = new SortedDictionary<int, List<string>>();
            // A boss missing from the active section gets its name and cap lines appended at the
            // section end. A boss already present gets the cap line inserted right after its name,
            // unless an equal cap is already there. A different or duplicated cap fails without
            // overwriting anything.
            foreach (string boss in rule)
            {
                int owner;
                if (!existing.TryGetValue(boss, out owner))
                {
                    if (!inserts.TryGetValue(blockEnd, out var block)) inserts.Add(blockEnd, block = new List<string>());
                    block.Add("  " + boss + ":"); block.Add(rawRules[boss]); continue;
                }
                if (!Regex.IsMatch(lines[owner], "^  [A-Za-z_]\\w*:\\s*(?:#.*)?$"))
                { reason = "Inline creature mapping requires manual review: " + boss; return false; }
                // The entry's range ends at the next creature entry line after it, or at the
                // section end.
                int ownerEnd = blockEnd;
                foreach (int candidate in existing.Values) if (candidate > owner && candidate < ownerEnd) ownerEnd = candidate;
                bool alreadyPresent = false;
                for (int i = owner + 1; i < ownerEnd; i++)
                {
                    if (!Regex.IsMatch(lines[i], "^    CreatureMaxLevelOverride:")) continue;
                    var existingCap = Regex.Match(lines[i], "^    CreatureMaxLevelOverride:\\s*(-?\\d+)\\s*(?:#.*)?$");
                    int existingValue;
                    if (alreadyPresent || !existingCap.Success ||
                        !Int32.TryParse(existingCap.Groups[1].Value, out existingValue) || existingValue != caps[boss])
                    { reason = "Conflicting boss cap; neither value was overwritten: " + boss; return false; }
                    alreadyPresent = true;
                }
                if (!alreadyPresent)
                {
                    if (!inserts.TryGetValue(owner + 1, out var set)) inserts.Add(owner + 1, set = new List<string>());
                    set.Insert(0, rawRules[boss]);
                }
            }

            // Comment out the misplaced block and insert its caps into the active section.
            for (int i = comment + 1; i < scan; i++) lines[i] = "# " + lines[i];
            // Insertions are applied from the highest index down, so each insert leaves the
            // indices of the earlier positions still valid.
            var keys = new List<int>(inserts.Keys); keys.Reverse();
            foreach (int key in keys) lines.InsertRange(key, inserts[key]);
            repaired = String.Join(newLine, lines.ToArray());
            return true;
        }

        /// <summary>
        /// Runs only while ZNet.instance is null, and only when SLS reports that its last load of
        /// the level settings failed. Every step goes through reflection on the given assembly, and
        /// any exception becomes a single warning.
        /// </summary>
        internal static void Run(Assembly sls, string configRoot, Action<string> info, Action<string> warn)
        {
            if (ZNet.instance != null) return;
            try
            {
                Type ym = sls.GetType("StarLevelSystem.common.YamlConfigManager", true);
                object settings = AccessTools.Field(ym, "LevelSettings").GetValue(null);
                if (settings == null) return;
                Type ysm = settings.GetType();
                if (!(bool)AccessTools.Property(ysm, "LastLoadFailed").GetValue(settings, null)) return;
                string actual = (string)AccessTools.Property(ysm, "Path").GetValue(settings, null);
                // Only the file at configRoot/StarLevelSystem/LevelSettings.yaml is edited,
                // compared case-insensitively; any other path aborts.
                string expected = Path.GetFullPath(Path.Combine(configRoot, "StarLevelSystem", "LevelSettings.yaml"));
                if (!String.Equals(Path.GetFullPath(actual), expected, StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Unexpected SLS level settings path");
                string original = File.ReadAllText(actual);
                if (!TryPrepare(original, out string repaired, out string failure)) { if (failure != null) warn(failure); return; }
                MethodInfo dryRun = AccessTools.Method(ysm, "DryRun", new[] { typeof(string), typeof(string).MakeByRefType() });
                MethodInfo applyEdited = AccessTools.Method(ym, "ApplyEdited", new[] { settings.GetType().BaseType, typeof(string), typeof(string).MakeByRefType() });
                if (dryRun == null || applyEdited == null) throw new NotSupportedException("SLS native validation/edit API changed");
                // A dry run of the untouched text that produces no error message means it is not
                // the failure this repair handles, so the method returns silently.
                object[] oldCheckArgs = { original, null }; dryRun.Invoke(settings, oldCheckArgs);
                if (oldCheckArgs[1] == null) return;
                object[] candidateArgs = { repaired, null }; object report = dryRun.Invoke(settings, candidateArgs);
                if (candidateArgs[1] != null || report == null || (bool)AccessTools.Property(report.GetType(), "HasErrors").GetValue(report, null))
                { warn("SLS rejected repaired LevelSettings; original retained. " + candidateArgs[1]); return; }
                // The file is read again just before the edit. If it changed during validation,
                // the repair is skipped rather than overwrite the newer text.
                if (!String.Equals(File.ReadAllText(actual), original, StringComparison.Ordinal))
                { warn("LevelSettings changed during validation; migration skipped."); return; }
                // ApplyEdited is static and receives the settings object; its out message is
                // reported in both the failure and success logs.
                object[] editArgs = { settings, repaired, null }; bool persisted = (bool)applyEdited.Invoke(null, editArgs);
                if (!persisted) { warn("SLS level-settings repair not applied: " + editArgs[2]); return; }
                // After persisting, the file is re-read, dry-run again, and must contain the
                // repaired text; otherwise a warning is logged.
                string live = File.ReadAllText(actual);
                object[] liveReportArgs = { live, null }; object liveReport = dryRun.Invoke(settings, liveReportArgs);
                if (liveReportArgs[1] != null || liveReport == null || (bool)AccessTools.Property(liveReport.GetType(), "HasErrors").GetValue(liveReport, null) || live.IndexOf(repaired, StringComparison.Ordinal) < 0)
                { warn("SLS accepted the repair in memory but it was not fully persisted; check SLS write errors."); return; }
                info("0.7.50 SLS misplaced boss rules repaired through native validation/backup/edit. Existing caps and biome, distance and boss curves retained. " + editArgs[2]);
            }
            catch (Exception ex) { warn("SLS settings repair deferred: " + ex.GetBaseException().Message); }
        }
    }

    /// <summary>
    /// Configuration snapshot for Star Level System integration, including per-biome star caps.
    /// </summary>
    public sealed class SlsConfigSnapshot
    {
        /// <summary>Timestamp when this snapshot was captured.</summary>
        public DateTime CapturedAtUtc { get; set; }

        /// <summary>Path to the YAML file that was loaded.</summary>
        public string FilePath { get; set; }

        /// <summary>SHA256 hash of the raw YAML content.</summary>
        public string ContentHashSha256 { get; set; }

        /// <summary>Per-biome maximum star rating.</summary>
        public Dictionary<string, int> BiomeStarCaps { get; private set; }

        /// <summary>Default star frequency for creatures without overrides.</summary>
        public float DefaultStarFrequency { get; set; }

        /// <summary>Default maximum level cap.</summary>
        public int DefaultMaxLevel { get; set; }

        /// <summary>Base health multiplier for creatures.</summary>
        public float BaseHealthMultiplier { get; set; }

        /// <summary>Health multiplier per star level.</summary>
        public float StarHealthMultiplier { get; set; }

        /// <summary>Damage multiplier per star level.</summary>
        public float StarDamageMultiplier { get; set; }

        /// <summary>Raw YAML content string.</summary>
        public string RawYamlContent { get; set; }

        /// <summary>
        /// Sets default values, and gives BiomeStarCaps case-insensitive keys.
        /// </summary>
        public SlsConfigSnapshot()
        {
            CapturedAtUtc = DateTime.UtcNow;
            FilePath = string.Empty;
            ContentHashSha256 = string.Empty;
            BiomeStarCaps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            DefaultStarFrequency = 0.15f;
            DefaultMaxLevel = 6;
            BaseHealthMultiplier = 1.0f;
            StarHealthMultiplier = 1.0f;
            StarDamageMultiplier = 0.5f;
            RawYamlContent = string.Empty;
        }

        /// <summary>Deep clone this snapshot.</summary>
        public SlsConfigSnapshot Clone()
        {
            var clone = new SlsConfigSnapshot
            {
                CapturedAtUtc = this.CapturedAtUtc,
                FilePath = this.FilePath,
                ContentHashSha256 = this.ContentHashSha256,
                DefaultStarFrequency = this.DefaultStarFrequency,
                DefaultMaxLevel = this.DefaultMaxLevel,
                BaseHealthMultiplier = this.BaseHealthMultiplier,
                StarHealthMultiplier = this.StarHealthMultiplier,
                StarDamageMultiplier = this.StarDamageMultiplier,
                RawYamlContent = this.RawYamlContent
            };
            // The private setter blocks replacing the map, so entries are copied into the clone's
            // own map; changes to one snapshot's caps do not reach the other.
            foreach (var kvp in this.BiomeStarCaps) clone.BiomeStarCaps[kvp.Key] = kvp.Value;
            return clone;
        }
    }

    /// <summary>
    /// Result of an SLS configuration mutation operation.
    /// </summary>
    public sealed class SlsAdapterResult
    {
        /// <summary>True if the mutation was successful.</summary>
        public bool Success { get; private set; }

        /// <summary>Error message if the mutation failed (empty on success).</summary>
        public string ErrorMessage { get; private set; }

        /// <summary>The biome that was modified.</summary>
        public string Biome { get; private set; }

        /// <summary>The star cap value that was requested.</summary>
        public int RequestedStarCap { get; private set; }

        /// <summary>The effective star cap value that was actually applied.</summary>
        public int EffectiveStarCap { get; private set; }

        /// <summary>Whether the mutation requires a game restart to take effect.</summary>
        public bool RequiresRestart { get; private set; }

        /// <summary>
        /// A private constructor means instances come only from Ok and Fail.
        /// </summary>
        private SlsAdapterResult() { }

        public static SlsAdapterResult Ok(string biome, int requested, int effective, bool requiresRestart = false)
        {
            return new SlsAdapterResult
            {
                Success = true,
                ErrorMessage = string.Empty,
                Biome = biome,
                RequestedStarCap = requested,
                EffectiveStarCap = effective,
                RequiresRestart = requiresRestart
            };
        }

        /// <summary>
        /// A null reason becomes "Unknown failure". RequiresRestart is always false for failures.
        /// </summary>
        public static SlsAdapterResult Fail(string biome, int requested, int effective, string reason)
        {
            return new SlsAdapterResult
            {
                Success = false,
                ErrorMessage = reason ?? "Unknown failure",
                Biome = biome,
                RequestedStarCap = requested,
                EffectiveStarCap = effective,
                RequiresRestart = false
            };
        }
    }
}
