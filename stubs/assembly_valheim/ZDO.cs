// Stand-in for the game's ZDO: a networked object's key-value store (keys are int hashes or strings).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();
    private readonly Dictionary<int, ZDOID> m_connections = new Dictionary<int, ZDOID>();

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    public ushort OwnerRevision { get; set; }
    public uint DataRevision { get; set; }
    public bool Created { get; set; }
    public bool Persistent { get; set; } = true;

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    private void Changed() => DataRevision++;

    // ---- reads, int key ----
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out var v) ? v : ZDOID.None;

    // ---- reads, string key ----
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    // ---- writes, int key ----
    public void Set(int hash, int value) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, int value, bool okForNotOwner) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; Changed(); }
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; Changed(); }
    public void Set(int hash, ZDOID value) { m_zdoids[hash] = value; Changed(); }

    // ---- writes, string key (exactly two parameters each) ----
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    // ---- removes ----
    public bool RemoveInt(int hash) { bool r = m_ints.Remove(hash); if (r) Changed(); return r; }
    public bool RemoveString(int hash) { bool r = m_strings.Remove(hash); if (r) Changed(); return r; }
    public bool RemoveByteArray(int hash) { bool r = m_byteArrays.Remove(hash); if (r) Changed(); return r; }

    // ---- identity, ownership, transform ----
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }
    public Vector3 GetPosition() => m_position;
    /// <summary>
    /// Position and rotation writes here leave DataRevision unchanged, and the position write does
    /// not recompute a zone sector. The game's ZDO does both when the owner changes the transform.
    /// </summary>
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
    }
    public void SetOwnerInternal(long uid)
    {
        m_owner = uid;
        OwnerRevision++;
    }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue((int)type, out var v) ? v : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_connections[(int)type] = target; Changed(); }

    public override string ToString() => "ZDO " + m_uid;

    /// <summary>Stand-in only: every stored value as (key hash, value), for printing.</summary>
    public List<KeyValuePair<int, object>> GetAllValues()
    {
        var all = new List<KeyValuePair<int, object>>();
        foreach (var kv in m_ints) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        foreach (var kv in m_longs) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        foreach (var kv in m_floats) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        foreach (var kv in m_strings) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        foreach (var kv in m_vec3) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        foreach (var kv in m_quats) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        foreach (var kv in m_byteArrays) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        foreach (var kv in m_zdoids) all.Add(new KeyValuePair<int, object>(kv.Key, kv.Value));
        return all;
    }
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None = 0,
        Portal = 1,
        Spawned = 3,
    }
}
