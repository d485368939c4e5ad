/*
 * Turns a companion's network object (ZDO) properties into a snapshot with a SHA-256 hash that can
 * be checked later. ValheimZdoReader wraps a ZDO and separates stored keys from unset ones by
 * reading each key twice with two different defaults. Create feeds such a reader into
 * CreateFromReader. CreateFromReader walks the canonical key lists on CataclysmicStateReader and
 * files each key either into a per-type dictionary or into AbsentKeys, then stamps
 * IntegritySha256. ComputeSha256 builds one canonical string in sorted key order and hashes it.
 * VerifyIntegrity and the session-independent variant both build on ComputeSha256.
 */
namespace TameMate.Lineages
{
    /// <summary>
    /// Plain settable holder for the result of a companion identity lookup; it has no logic of its
    /// own, so any consistency between its flags, MatchCount and MatchedReader depends on whoever
    /// fills it.
    /// </summary>
    public sealed class CompanionIdentityResolution
    {
        public bool IsUnambiguousAndSafe { get; set; }
        public bool IsGlobalUniquenessProven { get; set; }
        public ZdoInspectionScope Scope { get; set; }
        public int MatchCount { get; set; }
        public string CompanionGuid { get; set; }
        public long ExpectedWorldUid { get; set; }
        public int ExpectedPrefabHash { get; set; }
        public string FailureReason { get; set; }
        public IZdoPropertyReader MatchedReader { get; set; }
    }

    /// <summary>
    /// Adapter from a ZDO to the reader interfaces; every getter returns the caller's default when
    /// the wrapped ZDO is null, so a reader built on null reports every key as absent.
    /// </summary>
    public sealed class ValheimZdoReader : IZdoExtendedPropertyReader
    {
        private readonly global::ZDO m_zdo;

        public ValheimZdoReader(global::ZDO zdo) { m_zdo = zdo; }
        public global::ZDO UnderlyingZdo => m_zdo;

        public int GetInt(int hash, int defaultValue = 0) => m_zdo == null ? defaultValue : m_zdo.GetInt(hash, defaultValue);
        public string GetString(int hash, string defaultValue = "") => m_zdo == null ? defaultValue : m_zdo.GetString(hash, defaultValue);
        public float GetFloat(int hash, float defaultValue = 0f) => m_zdo == null ? defaultValue : m_zdo.GetFloat(hash, defaultValue);
        public bool GetBool(int hash, bool defaultValue = false) => m_zdo == null ? defaultValue : m_zdo.GetBool(hash, defaultValue);
        public long GetLong(int hash, long defaultValue = 0L) => m_zdo == null ? defaultValue : m_zdo.GetLong(hash, defaultValue);

        public bool TryGetInt(int hash, out int value)
        {
            if (m_zdo == null) { value = 0; return false; }
            // A key counts as absent only when each read returns its own default. A stored
            // int.MinValue makes both reads return MinValue, so the second check fails and the
            // value is reported as present. An unset key returns MinValue then MaxValue and is
            // reported absent.
            int sentinelA = m_zdo.GetInt(hash, int.MinValue);
            int sentinelB = m_zdo.GetInt(hash, int.MaxValue);
            if (sentinelA == int.MinValue && sentinelB == int.MaxValue)
            {
                value = 0;
                return false;
            }
            value = sentinelA;
            return true;
        }

        public bool TryGetString(int hash, out string value)
        {
            if (m_zdo == null) { value = null; return false; }
            // Same two-default test as the int case, using two sentinel strings that differ from
            // each other.
            string sentinelA = m_zdo.GetString(hash, "\0__TM_ABSENT_A__");
            string sentinelB = m_zdo.GetString(hash, "\0__TM_ABSENT_B__");
            if (sentinelA == "\0__TM_ABSENT_A__" && sentinelB == "\0__TM_ABSENT_B__")
            {
                value = null;
                return false;
            }
            // A present key never comes back as null, so the out value is null only on the absent
            // path.
            value = sentinelA ?? string.Empty;
            return true;
        }

        public bool TryGetFloat(int hash, out float value)
        {
            if (m_zdo == null) { value = 0f; return false; }
            // Same two-default test; a stored NaN compares unequal to both sentinels, so it is
            // reported as present with NaN as its value.
            float sentinelA = m_zdo.GetFloat(hash, float.MinValue);
            float sentinelB = m_zdo.GetFloat(hash, float.MaxValue);
            if (sentinelA == float.MinValue && sentinelB == float.MaxValue)
            {
                value = 0f;
                return false;
            }
            value = sentinelA;
            return true;
        }

        public bool TryGetLong(int hash, out long value)
        {
            if (m_zdo == null) { value = 0L; return false; }
            long sentinelA = m_zdo.GetLong(hash, long.MinValue);
            long sentinelB = m_zdo.GetLong(hash, long.MaxValue);
            if (sentinelA == long.MinValue && sentinelB == long.MaxValue)
            {
                value = 0L;
                return false;
            }
            value = sentinelA;
            return true;
        }

        public bool TryGetByteArray(int hash, out byte[] value)
        {
            if (m_zdo == null) { value = null; return false; }
            // Byte arrays use a single null default, so an unset key and a stored null both report
            // absent.
            byte[] raw = m_zdo.GetByteArray(hash, null);
            if (raw == null) { value = null; return false; }
            // Returning a copy means a caller such as the snapshot can keep or change the array
            // without touching the ZDO's own buffer.
            byte[] copy = new byte[raw.Length];
            System.Buffer.BlockCopy(raw, 0, copy, 0, raw.Length);
            value = copy;
            return true;
        }

        public bool TryGetVec3(int hash, out UnityEngine.Vector3 value)
        {
            if (m_zdo == null) { value = UnityEngine.Vector3.zero; return false; }
            // Absence needs both reads to come back equal to their own all-MinValue and
            // all-MaxValue sentinels, so a stored vector matching just one of them is still
            // treated as present.
            UnityEngine.Vector3 sentinelA = new UnityEngine.Vector3(float.MinValue, float.MinValue, float.MinValue);
            UnityEngine.Vector3 sentinelB = new UnityEngine.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            UnityEngine.Vector3 raw = m_zdo.GetVec3(hash, sentinelA);
            UnityEngine.Vector3 rawB = m_zdo.GetVec3(hash, sentinelB);
            if (raw == sentinelA && rawB == sentinelB)
            {
                value = UnityEngine.Vector3.zero;
                return false;
            }
            value = raw;
            return true;
        }
    }

    /// <summary>
    /// Point-in-time copy of one companion's canonical properties plus identity header fields, with
    /// a stored hash that VerifyIntegrity can recompute.
    /// </summary>
    public sealed class CompanionZdoSnapshot
    {
        public long WorldUid { get; set; }
        public string CompanionGuid { get; set; }
        public long UserID { get; set; }
        public uint EntityID { get; set; }
        public int PrefabHash { get; set; }
        /// <summary>
        /// Not part of the hash, so two snapshots of identical data taken at different times
        /// produce the same IntegritySha256.
        /// </summary>
        public string TimestampUtc { get; set; }

        public System.Collections.Generic.Dictionary<int, int> IntValues { get; private set; }
        public System.Collections.Generic.Dictionary<int, string> StringValues { get; private set; }
        public System.Collections.Generic.Dictionary<int, float> FloatValues { get; private set; }
        public System.Collections.Generic.Dictionary<int, long> LongValues { get; private set; }
        public System.Collections.Generic.Dictionary<int, byte[]> ByteArrayValues { get; private set; }
        public System.Collections.Generic.Dictionary<int, UnityEngine.Vector3> Vec3Values { get; private set; }
        /// <summary>
        /// Holds tokens such as "I:123" for canonical keys that had no stored value; the ordinal
        /// sorted set gives a fixed enumeration order for hashing and ignores duplicate tokens.
        /// </summary>
        public System.Collections.Generic.SortedSet<string> AbsentKeys { get; private set; }

        public string IntegritySha256 { get; set; }

        public CompanionZdoSnapshot()
        {
            WorldUid = 0L;
            CompanionGuid = string.Empty;
            IntValues = new System.Collections.Generic.Dictionary<int, int>();
            StringValues = new System.Collections.Generic.Dictionary<int, string>();
            FloatValues = new System.Collections.Generic.Dictionary<int, float>();
            LongValues = new System.Collections.Generic.Dictionary<int, long>();
            ByteArrayValues = new System.Collections.Generic.Dictionary<int, byte[]>();
            Vec3Values = new System.Collections.Generic.Dictionary<int, UnityEngine.Vector3>();
            AbsentKeys = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);
        }

        /// <summary>
        /// Builds the AbsentKeys token with an invariant-culture number, e.g. ('F', -42) gives
        /// "F:-42".
        /// </summary>
        public static string FormatAbsentToken(char typeCode, int keyHash)
            => typeCode + ":" + keyHash.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Hashes a canonical text built from the header, then the int, string, float, long,
        /// byte-array and Vec3 entries, each in ascending key order, then the absent tokens. The
        /// result is 64 uppercase hex characters.
        /// </summary>
        public string ComputeSha256()
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Header example: WorldUid 5, guid "abc", UserID 0, EntityID 0, PrefabHash 7 gives
            // "V2|W:5|G:abc|U:0|E:0|P:7;". A null guid hashes the same as an empty one.
            b.Append("V2|W:").Append(WorldUid.ToString(System.Globalization.CultureInfo.InvariantCulture))
             .Append("|G:").Append(CompanionGuid ?? string.Empty)
             .Append("|U:").Append(UserID.ToString(System.Globalization.CultureInfo.InvariantCulture))
             .Append("|E:").Append(EntityID.ToString(System.Globalization.CultureInfo.InvariantCulture))
             .Append("|P:").Append(PrefabHash.ToString(System.Globalization.CultureInfo.InvariantCulture))
             .Append(';');

            // Copying into a SortedDictionary fixes ascending key order, so the text does not
            // depend on Dictionary insertion order.
            foreach (System.Collections.Generic.KeyValuePair<int, int> p in new System.Collections.Generic.SortedDictionary<int, int>(IntValues))
            {
                b.Append("P:I:").Append(p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append('=').Append(p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            }
            foreach (System.Collections.Generic.KeyValuePair<int, string> p in new System.Collections.Generic.SortedDictionary<int, string>(StringValues))
            {
                // The length prefix keeps entry boundaries unambiguous even when a value contains
                // ';' or '='. For example, key 3 with value "a;b" becomes "P:S:3=#3:a;b;". A null
                // value hashes like an empty string.
                string value = p.Value ?? string.Empty;
                b.Append("P:S:").Append(p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append("=#").Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append(':').Append(value).Append(';');
            }
            foreach (System.Collections.Generic.KeyValuePair<int, float> p in new System.Collections.Generic.SortedDictionary<int, float>(FloatValues))
            {
                // The "R" round-trip format writes enough digits that distinct float values give
                // distinct text, with an invariant decimal point.
                b.Append("P:F:").Append(p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append('=').Append(p.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            }
            foreach (System.Collections.Generic.KeyValuePair<int, long> p in new System.Collections.Generic.SortedDictionary<int, long>(LongValues))
            {
                b.Append("P:L:").Append(p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append('=').Append(p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            }
            foreach (System.Collections.Generic.KeyValuePair<int, byte[]> p in new System.Collections.Generic.SortedDictionary<int, byte[]>(ByteArrayValues))
            {
                string enc = p.Value != null ? System.Convert.ToBase64String(p.Value) : string.Empty;
                // A null array is written as length -1 with empty content, which keeps it distinct
                // from an empty array written as "#0:".
                int len = p.Value != null ? p.Value.Length : -1;
                b.Append("P:B:").Append(p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append("=#").Append(len.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append(':').Append(enc).Append(';');
            }
            foreach (System.Collections.Generic.KeyValuePair<int, UnityEngine.Vector3> p in new System.Collections.Generic.SortedDictionary<int, UnityEngine.Vector3>(Vec3Values))
            {
                b.Append("P:V:").Append(p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                 .Append('=').Append(p.Value.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                 .Append(p.Value.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                 .Append(p.Value.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            }

            if (AbsentKeys != null)
            {
                foreach (string token in AbsentKeys)
                {
                    // Empty or null tokens are skipped, so they never change the hash.
                    if (string.IsNullOrEmpty(token)) continue;
                    b.Append("A:").Append(token).Append(';');
                }
            }

            // The hasher is disposed in finally, whether or not hashing throws.
            System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
            try
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(b.ToString()));
                System.Text.StringBuilder h = new System.Text.StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) h.Append(hash[i].ToString("X2"));
                return h.ToString();
            }
            finally { if (sha != null) sha.Dispose(); }
        }

        /// <summary>
        /// Hashes with UserID and EntityID zeroed, so the result depends only on world, guid,
        /// prefab and property content. This lets the same companion compare equal across different
        /// object ids. The instance itself is changed for the duration of the call.
        /// </summary>
        public string ComputeSessionIndependentContentSha256()
        {
            long savedUid = UserID;
            uint savedEntity = EntityID;
            try
            {
                UserID = 0L;
                EntityID = 0u;
                return ComputeSha256();
            }
            finally { UserID = savedUid; EntityID = savedEntity; }
        }

        /// <summary>
        /// Returns false when no hash was stamped. Otherwise it compares the stored hash ordinally
        /// with a fresh ComputeSha256, so any dictionary, header or AbsentKeys edit since stamping
        /// makes it fail.
        /// </summary>
        public bool VerifyIntegrity()
        {
            if (string.IsNullOrEmpty(IntegritySha256)) return false;
            return string.Equals(IntegritySha256, ComputeSha256(), System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null for a null reader. A nonzero worldUid or prefabHash argument overrides the
        /// value stored in the properties; for example, worldUid 0 falls back to the stored
        /// companion world UID. userId and entityId are taken only from the arguments.
        /// </summary>
        public static CompanionZdoSnapshot CreateFromReader(IZdoPropertyReader reader, long worldUid = 0L, long userId = 0L, uint entityId = 0u, int prefabHash = 0)
        {
            if (reader == null) return null;

            string guid = reader.GetString(CataclysmicStateReader.CompanionGuidKey, string.Empty);
            long storedWorld = reader.GetLong(CataclysmicStateReader.CompanionWorldUidKey, 0L);
            int storedPrefab = reader.GetInt(CataclysmicStateReader.CompanionPrefabHashKey, 0);

            CompanionZdoSnapshot snap = new CompanionZdoSnapshot
            {
                WorldUid = worldUid != 0L ? worldUid : storedWorld,
                CompanionGuid = guid ?? string.Empty,
                UserID = userId,
                EntityID = entityId,
                PrefabHash = prefabHash != 0 ? prefabHash : storedPrefab,
                TimestampUtc = System.DateTime.UtcNow.ToString("o")
            };

            // A reader without the extended interface falls back to double reads for int, string,
            // float and long keys, and reports every byte-array and Vec3 key as absent.
            IZdoExtendedPropertyReader ext = reader as IZdoExtendedPropertyReader;

            foreach (int hash in CataclysmicStateReader.AllCanonicalIntKeys)
            {
                int iv;
                // Each canonical key ends up in exactly one place: its value dictionary or
                // AbsentKeys. A hash repeated in a key list just overwrites its entry.
                if (TryReadIntCanonical(reader, ext, hash, out iv)) snap.IntValues[hash] = iv;
                else snap.AbsentKeys.Add(FormatAbsentToken('I', hash));
            }
            foreach (int hash in CataclysmicStateReader.AllCanonicalStringKeys)
            {
                string sv;
                if (TryReadStringCanonical(reader, ext, hash, out sv)) snap.StringValues[hash] = sv ?? string.Empty;
                else snap.AbsentKeys.Add(FormatAbsentToken('S', hash));
            }
            foreach (int hash in CataclysmicStateReader.AllCanonicalFloatKeys)
            {
                float fv;
                if (TryReadFloatCanonical(reader, ext, hash, out fv)) snap.FloatValues[hash] = fv;
                else snap.AbsentKeys.Add(FormatAbsentToken('F', hash));
            }
            foreach (int hash in CataclysmicStateReader.AllCanonicalLongKeys)
            {
                long lv;
                if (TryReadLongCanonical(reader, ext, hash, out lv)) snap.LongValues[hash] = lv;
                else snap.AbsentKeys.Add(FormatAbsentToken('L', hash));
            }
            foreach (int hash in CataclysmicStateReader.AllCanonicalByteArrayKeys)
            {
                byte[] bv;
                // When ext is null the short-circuit skips the read and the key goes straight to
                // AbsentKeys.
                if (ext != null && ext.TryGetByteArray(hash, out bv)) snap.ByteArrayValues[hash] = bv;
                else snap.AbsentKeys.Add(FormatAbsentToken('B', hash));
            }
            foreach (int hash in CataclysmicStateReader.AllCanonicalVec3Keys)
            {
                UnityEngine.Vector3 vv;
                if (ext != null && ext.TryGetVec3(hash, out vv)) snap.Vec3Values[hash] = vv;
                else snap.AbsentKeys.Add(FormatAbsentToken('V', hash));
            }

            // The hash is stamped only after every dictionary is filled; later edits need a fresh
            // ComputeSha256 before VerifyIntegrity can pass again.
            snap.IntegritySha256 = snap.ComputeSha256();
            return snap;
        }

        /// <summary>
        /// Defers to the extended reader when present; otherwise it repeats the two-default test on
        /// the plain getters so absence is judged the same way.
        /// </summary>
        private static bool TryReadIntCanonical(IZdoPropertyReader r, IZdoExtendedPropertyReader ext, int hash, out int value)
        {
            if (ext != null) return ext.TryGetInt(hash, out value);
            int a = r.GetInt(hash, int.MinValue);
            int b = r.GetInt(hash, int.MaxValue);
            if (a == int.MinValue && b == int.MaxValue) { value = 0; return false; }
            value = a;
            return true;
        }

        private static bool TryReadStringCanonical(IZdoPropertyReader r, IZdoExtendedPropertyReader ext, int hash, out string value)
        {
            if (ext != null) return ext.TryGetString(hash, out value);
            string a = r.GetString(hash, "\0__TM_ABSENT_A__");
            string b = r.GetString(hash, "\0__TM_ABSENT_B__");
            if (a == "\0__TM_ABSENT_A__" && b == "\0__TM_ABSENT_B__") { value = null; return false; }
            // Matches the extended path: a present key never yields a null string.
            value = a ?? string.Empty;
            return true;
        }

        private static bool TryReadFloatCanonical(IZdoPropertyReader r, IZdoExtendedPropertyReader ext, int hash, out float value)
        {
            if (ext != null) return ext.TryGetFloat(hash, out value);
            float a = r.GetFloat(hash, float.MinValue);
            float b = r.GetFloat(hash, float.MaxValue);
            if (a == float.MinValue && b == float.MaxValue) { value = 0f; return false; }
            value = a;
            return true;
        }

        private static bool TryReadLongCanonical(IZdoPropertyReader r, IZdoExtendedPropertyReader ext, int hash, out long value)
        {
            if (ext != null) return ext.TryGetLong(hash, out value);
            long a = r.GetLong(hash, long.MinValue);
            long b = r.GetLong(hash, long.MaxValue);
            if (a == long.MinValue && b == long.MaxValue) { value = 0L; return false; }
            value = a;
            return true;
        }

        /// <summary>
        /// Builds a snapshot straight from a live ZDO. It returns null for a null ZDO, and takes
        /// the user and entity ids from the ZDO's uid and the prefab from GetPrefab.
        /// </summary>
        public static CompanionZdoSnapshot Create(global::ZDO zdo)
        {
            if (zdo == null) return null;
            // Uses the running network instance's world UID when one exists, and otherwise the UID
            // stored on the ZDO. If either source yields 0, CreateFromReader falls back to the
            // stored value again.
            long worldUid = global::ZNet.instance != null ? global::ZNet.instance.GetWorldUID() : zdo.GetLong(CataclysmicStateReader.CompanionWorldUidKey, 0L);
            return CreateFromReader(new ValheimZdoReader(zdo), worldUid, zdo.m_uid.UserID, zdo.m_uid.ID, zdo.GetPrefab());
        }
    }
}
