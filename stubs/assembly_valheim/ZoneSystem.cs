// Stand-in for the game's ZoneSystem: global keys, world rates, locations and ground height.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = string.Empty;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity = 1;
        public float m_minDistance;
        public float m_maxDistance = 10000f;

        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private static ZoneSystem s_instance;

    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private HashSet<string> m_globalKeys = new HashSet<string>();
    private Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    private HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();
    private readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    private Coroutine m_generateLocationsCoroutine;
    private float m_timeSlicedGenerationTimeBudget = 0.005f;
    private bool m_activeAreaLoaded = true;

    public static ZoneSystem instance => s_instance;

    public bool LocationsGenerated { get; set; } = true;

    private void Awake() { s_instance = this; }

    private void Start() { UpdateWorldRates(); }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    private bool IsActiveAreaLoaded() => m_activeAreaLoaded;

    // ---- global keys ----
    private static void ParseKey(string keyStr, out string key, out string value)
    {
        keyStr = (keyStr ?? string.Empty).Trim();
        int space = keyStr.IndexOf(' ');
        if (space < 0) { key = keyStr.ToLowerInvariant(); value = string.Empty; }
        else { key = keyStr.Substring(0, space).ToLowerInvariant(); value = keyStr.Substring(space + 1).Trim(); }
    }

    private void RebuildKeyCaches()
    {
        m_globalKeys.Clear();
        m_globalKeysEnums.Clear();
        foreach (var kv in m_globalKeysValues)
        {
            m_globalKeys.Add(kv.Value.Length > 0 ? kv.Key + " " + kv.Value : kv.Key);
            foreach (GlobalKeys gk in Enum.GetValues(typeof(GlobalKeys)))
                if (gk.ToString().ToLowerInvariant() == kv.Key) m_globalKeysEnums.Add(gk);
        }
    }

    /// <summary>
    /// Applies the key locally and refreshes world rates at once; the game's ZoneSystem sends the
    /// key to the server by routed RPC and applies it when the key list comes back.
    /// </summary>
    public void SetGlobalKey(string name)
    {
        ParseKey(name, out var key, out var value);
        if (key.Length == 0) return;
        m_globalKeysValues[key] = value;
        RebuildKeyCaches();
        RPC_GlobalKeys(0L, new List<string>(m_globalKeys));
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public void SetGlobalKey(GlobalKeys key, float value) => SetGlobalKey(key.ToString() + " " + value.ToString(CultureInfo.InvariantCulture));

    public bool GetGlobalKey(string name)
    {
        ParseKey(name, out var key, out _);
        return m_globalKeysValues.ContainsKey(key);
    }

    public bool GetGlobalKey(string name, out string value)
    {
        ParseKey(name, out var key, out _);
        return m_globalKeysValues.TryGetValue(key, out value);
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeysValues.TryGetValue(key.ToString().ToLowerInvariant(), out var s)) return false;
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public void RemoveGlobalKey(string name)
    {
        ParseKey(name, out var key, out _);
        if (!m_globalKeysValues.Remove(key)) return;
        RebuildKeyCaches();
        RPC_GlobalKeys(0L, new List<string>(m_globalKeys));
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    /// <summary>Receives the session's global keys (here: the local set after each change).</summary>
    private void RPC_GlobalKeys(long sender, List<string> keys)
    {
        if (Game.instance != null) Game.instance.UpdateWorldRates();
    }

    public void UpdateWorldRates()
    {
        if (Game.instance != null) Game.instance.UpdateWorldRates();
    }

    // ---- terrain ----
    public float GetGroundHeight(Vector3 p)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : m_waterLevel + 1f;
    }

    /// <summary>
    /// This stub always returns true, with the height from WorldGenerator or the water level plus
    /// 1; the game's version casts a ray down onto the ground and returns false when nothing is
    /// hit.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    // ---- locations ----
    private ZoneLocation GetLocation(string name)
    {
        foreach (var l in m_locations) if (l.m_prefabName == name) return l;
        return null;
    }

    public void RegisterLocation(ZoneLocation location, Vector3 position, bool placed)
    {
        m_locationInstances.Add(new LocationInstance { m_location = location, m_position = position, m_placed = placed });
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        bool found = false;
        foreach (var li in m_locationInstances)
        {
            if (li.m_location == null || li.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best) { best = d; closest = li; found = true; }
        }
        return found;
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        LocationInstance li;
        bool ok = FindClosestLocation(name, Vector3.zero, out li);
        pos = ok ? li.m_position : Vector3.zero;
        return ok;
    }

    /// <summary>Places up to m_quantity instances of a location on ground of its biome, one step per instance.</summary>
    private IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timer, ZPackage iterationsPkg)
    {
        int placed = 0;
        int attempts = 0;
        while (placed < location.m_quantity && attempts < 10000)
        {
            attempts++;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float dist = UnityEngine.Random.Range(location.m_minDistance, location.m_maxDistance);
            var p = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(p) & location.m_biome) == 0) continue;
            p.y = GetGroundHeight(p);
            RegisterLocation(location, p, false);
            placed++;
            if (timer != null && timer.Elapsed.TotalSeconds > m_timeSlicedGenerationTimeBudget)
            {
                yield return null;
                timer.Restart();
            }
        }
        if (iterationsPkg != null) iterationsPkg.Write(attempts);
    }
}

// Stand-in for the game's GlobalKeys enum (world modifiers).
public enum GlobalKeys
{
    PlayerDamage,
    EnemyDamage,
    ResourceRate,
    EventRate,
    CarryWeight,
    Stamina,
    StaminaRate,
    StaminaRegen,
    StaminaRegenRate,
    MoveStaminaRate,
    Durability,
    SkillReduction,
    SkillReductionRate,
    EnemySpeedSize,
    EnemyLevelUpRate,
    TeleportAll,
    NoPortals,
    NoBossPortals,
    DeathKeepInventory,
    DeathKeepEquip,
    DeathDeleteItems,
    DeathSkillsReset,
    NoBuildCost,
    NoCraftCost,
    PassiveMobs,
    Preset,
}
