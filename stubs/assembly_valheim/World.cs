// Stand-in for the game's world services: Game (rates, respawn, location discovery, portal pairing), PlayerProfile,
// WorldGenerator/Heightmap (biome map), EnvMan (day/night and weather), SpawnSystem, ObjectDB, Utils.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_resourceRate = 1f;
    public static float m_eventRate = 1f;
    public static float m_carryWeightRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_durabilityRate = 1f;
    public static float m_skillReductionRate = 1f;
    public static float m_enemySpeedSize = 1f;
    public static float m_enemyLevelUpRate = 1f;

    public string m_StartLocation = "StartTemple";
    public GameObject m_playerPrefab;

    private bool m_requestRespawn;
    private float m_respawnWait;
    private PlayerProfile m_playerProfile = new PlayerProfile("player", "Player");
    private float m_connectPortalsTimer;
    private static readonly int s_tag = "tag".GetStableHashCode();

    private void Awake() { instance = this; }

    private void Start()
    {
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.Register<string, Vector3, string, int, bool, bool>("RPC_DiscoverClosestLocation", RPC_DiscoverClosestLocation);
        UpdateWorldRates();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        UpdateRespawn(Time.deltaTime);
        m_connectPortalsTimer += Time.deltaTime;
        if (m_connectPortalsTimer >= 1f && ZNet.instance != null && ZNet.instance.IsServer())
        {
            m_connectPortalsTimer = 0f;
            ConnectPortals();
        }
    }

    /// <summary>The server pairs portals by their tag: a portal whose partner is gone or has another tag
    /// is linked to an unlinked portal with the same tag, both ways.</summary>
    private void ConnectPortals()
    {
        if (ZDOMan.instance == null) return;
        List<ZDO> portals = ZDOMan.instance.GetPortals();
        const ZDOExtraData.ConnectionType link = ZDOExtraData.ConnectionType.Portal;
        foreach (ZDO portal in portals)
        {
            string tag = portal.GetString(s_tag, string.Empty);
            ZDO target = ZDOMan.instance.GetZDO(portal.GetConnectionZDOID(link));
            if (target != null && target.GetString(s_tag, string.Empty) == tag && target.GetConnectionZDOID(link) == portal.m_uid) continue;
            portal.SetConnection(link, ZDOID.None);
            ZDO other = portals.Find(o => o != portal && o.GetString(s_tag, string.Empty) == tag && ZDOMan.instance.GetZDO(o.GetConnectionZDOID(link)) == null);
            if (other == null) continue;
            portal.SetConnection(link, other.m_uid);
            other.SetConnection(link, portal.m_uid);
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void RequestRespawn(float delay)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
    }

    private void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn) return;
        m_respawnWait -= dt;
        if (m_respawnWait > 0f) return;
        m_requestRespawn = false;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 point = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : m_playerProfile.GetHomePoint();
        p.Respawn(point);
        p.OnSpawned(false);
    }

    /// <summary>Reads the world modifiers from the global keys (a percentage value; missing = 100).</summary>
    public void UpdateWorldRates()
    {
        var zs = ZoneSystem.instance;
        m_playerDamageRate = Rate(zs, GlobalKeys.PlayerDamage);
        m_enemyDamageRate = Rate(zs, GlobalKeys.EnemyDamage);
        m_resourceRate = Rate(zs, GlobalKeys.ResourceRate);
        m_eventRate = Rate(zs, GlobalKeys.EventRate);
        m_carryWeightRate = Rate(zs, GlobalKeys.CarryWeight);
        m_staminaRate = Rate(zs, GlobalKeys.StaminaRate);
        m_moveStaminaRate = Rate(zs, GlobalKeys.MoveStaminaRate);
        m_staminaRegenRate = Rate(zs, GlobalKeys.StaminaRegenRate);
        m_durabilityRate = Rate(zs, GlobalKeys.Durability);
        m_skillReductionRate = Rate(zs, GlobalKeys.SkillReductionRate);
        m_enemySpeedSize = Rate(zs, GlobalKeys.EnemySpeedSize);
        m_enemyLevelUpRate = Rate(zs, GlobalKeys.EnemyLevelUpRate);
    }

    private static float Rate(ZoneSystem zs, GlobalKeys key)
    {
        float v;
        return zs != null && zs.GetGlobalKey(key, out v) ? v / 100f : 1f;
    }

    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC("RPC_DiscoverClosestLocation", name, point, pinName, pinType, showMap, discoverAll);
        else
            RPC_DiscoverClosestLocation(0L, name, point, pinName, pinType, showMap, discoverAll);
    }

    private void RPC_DiscoverClosestLocation(long sender, string name, Vector3 point, string pinName, int pinType, bool showMap, bool discoverAll)
    {
        if (ZoneSystem.instance == null) return;
        ZoneSystem.LocationInstance closest;
        if (ZoneSystem.instance.FindClosestLocation(name, point, out closest) && Minimap.instance != null)
            Minimap.instance.DiscoverLocation(closest.m_position, (Minimap.PinType)pinType, pinName, showMap);
    }
}

// Stand-in for the game's ZRoutedRpc six-argument registration used by Game.
public class RoutedMethod<T, U, V, B, K, M> : RoutedMethodBase
{
    public Action<long, T, U, V, B, K, M> m_action;
    public RoutedMethod(Action<long, T, U, V, B, K, M> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        var a = (T)pkg.ReadObject(typeof(T));
        var b = (U)pkg.ReadObject(typeof(U));
        var c = (V)pkg.ReadObject(typeof(V));
        var d = (B)pkg.ReadObject(typeof(B));
        var e = (K)pkg.ReadObject(typeof(K));
        var f = (M)pkg.ReadObject(typeof(M));
        m_action?.Invoke(sender, a, b, c, d, e, f);
    }
}

/// <summary>
/// This profile lives only in memory, and its filename is kept but never read or written, while the
/// game's PlayerProfile loads from and saves to its profile file.
/// </summary>
public class PlayerProfile
{
    private readonly string m_filename;
    private string m_playerName;
    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint;
    private Vector3 m_homePoint;
    private bool m_haveDeathPoint;
    private Vector3 m_deathPoint;

    public PlayerProfile(string filename, string playerName)
    {
        m_filename = filename;
        m_playerName = playerName;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { m_haveCustomSpawnPoint = true; m_customSpawnPoint = point; }
    public void ClearCustomSpawnPoint() { m_haveCustomSpawnPoint = false; m_customSpawnPoint = Vector3.zero; }
    public Vector3 GetHomePoint() => m_homePoint;
    public void SetHomePoint(Vector3 point) => m_homePoint = point;
    public bool HaveDeathPoint() => m_haveDeathPoint;
    public Vector3 GetDeathPoint() => m_deathPoint;
    public void SetDeathPoint(Vector3 point) { m_deathPoint = point; m_haveDeathPoint = true; }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895,
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;
}

// Stand-in for the game's WorldGenerator: a biome map of rings around the world centre (or areas set by the host).
public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }

    public float m_baseHeight = 32f;
    private readonly List<KeyValuePair<Rect, Heightmap.Biome>> m_areas = new List<KeyValuePair<Rect, Heightmap.Biome>>();

    public WorldGenerator() { instance = this; }

    /// <summary>Makes a rectangle of the world one biome (later areas win).</summary>
    public void SetBiomeArea(Rect area, Heightmap.Biome biome) => m_areas.Add(new KeyValuePair<Rect, Heightmap.Biome>(area, biome));

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// Biomes here come only from the set areas and from fixed rings of distance around the origin,
    /// so every border is a perfect circle, while the game's WorldGenerator also mixes noise into
    /// the choice of biome.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        for (int i = m_areas.Count - 1; i >= 0; i--)
            if (m_areas[i].Key.Contains(new Vector2(wx, wy))) return m_areas[i].Value;
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > 10000f) return Heightmap.Biome.Ocean;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 2500f) return Heightmap.Biome.BlackForest;
        if (d < 4000f) return Heightmap.Biome.Swamp;
        if (d < 5500f) return Heightmap.Biome.Mountain;
        if (d < 7000f) return Heightmap.Biome.Plains;
        if (d < 8500f) return Heightmap.Biome.Mistlands;
        return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    /// <summary>
    /// Terrain is flat in this stub: the base height everywhere, and 20 below it over Ocean. The
    /// game's WorldGenerator computes the height from noise for each biome.
    /// </summary>
    public float GetHeight(float wx, float wy) => GetBiome(wx, wy) == Heightmap.Biome.Ocean ? m_baseHeight - 20f : m_baseHeight;
}

public class HeightmapBuilder
{
    public static HeightmapBuilder instance { get; private set; }
    public HeightmapBuilder() { instance = this; }
}

[Serializable]
public class EnvSetup
{
    public string m_name = string.Empty;
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_alwaysDark;
    public Color m_ambColorNight = Color.white;
    public Color m_fogColorNight = Color.white;
    public Color m_fogColorSunNight = Color.white;
    public Color m_sunColorNight = Color.white;
    public Color m_ambientOcclusionColor = Color.black;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_lightIntensityNight = 0.5f;
    public float m_lightIntensityDay = 1.2f;
    public float m_cloudOpacityNight = 1f;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Light m_dirLight;
    public long m_dayLengthSec = 1200L;
    public string m_debugEnv = string.Empty;

    private EnvSetup m_currentEnv;
    private string m_forceEnv = string.Empty;
    private Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This stub never changes the weather by itself. It keeps the forced, debug or first listed
    /// environment, while the game's EnvMan picks environments from the current biome over time.
    /// </summary>
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null) m_currentBiome = Heightmap.FindBiome(p.transform.position);
        EnvSetup wanted = GetEnv(!string.IsNullOrEmpty(m_forceEnv) ? m_forceEnv : m_debugEnv);
        if (wanted == null) wanted = m_environments.Count > 0 ? m_environments[0] : null;
        if (wanted != null && wanted != m_currentEnv) SetEnv(wanted, 1f, 0f, 0f, 0f, Time.deltaTime);
    }

    public EnvSetup GetEnv(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var e in m_environments) if (e.m_name == name) return e;
        return null;
    }

    public void AppendEnvironment(EnvSetup env)
    {
        if (env == null) return;
        m_environments.RemoveAll(e => e.m_name == env.m_name);
        m_environments.Add(env);
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? string.Empty;
        if (!string.IsNullOrEmpty(m_forceEnv))
        {
            var e = GetEnv(m_forceEnv);
            if (e != null) SetEnv(e, 1f, 0f, 0f, 0f, 0f);
        }
    }

    /// <summary>
    /// The four intensity weights and dt are ignored here, and only the light intensity and fog
    /// density are set. The game's EnvMan blends the environment's colours and other settings by
    /// those weights.
    /// </summary>
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        if (env == null) return;
        m_currentEnv = env;
        bool night = IsNight();
        if (m_dirLight != null) m_dirLight.intensity = night ? env.m_lightIntensityNight : env.m_lightIntensityDay;
        RenderSettings.fogDensity = night ? env.m_fogDensityNight : env.m_fogDensityDay;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    private double WorldTime() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => GetDay(WorldTime());
    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    /// <summary>Fraction of the current day, 0 = midnight, 0.5 = noon.</summary>
    public float GetDayFraction() => (float)(WorldTime() % m_dayLengthSec / m_dayLengthSec);

    public static bool IsDay() => !IsNight();

    public static bool IsNight()
    {
        if (instance == null) return false;
        if (instance.m_currentEnv != null && instance.m_currentEnv.m_alwaysDark) return true;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsFreezing()
    {
        var e = instance != null ? instance.m_currentEnv : null;
        return e != null && (e.m_isFreezing || e.m_isFreezingAtNight && IsNight());
    }

    public static bool IsCold()
    {
        var e = instance != null ? instance.m_currentEnv : null;
        return e != null && (e.m_isCold || e.m_isColdAtNight && IsNight()) && !IsFreezing();
    }

    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;

    public bool CanSleep()
    {
        float f = GetDayFraction();
        return f > 0.7f || f < 0.2f;
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = string.Empty;
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public string m_requiredGlobalKey = string.Empty;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    private readonly Dictionary<SpawnData, DateTime> m_lastSpawn = new Dictionary<SpawnData, DateTime>();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void Update()
    {
        if (ZNet.instance == null || Player.m_localPlayer == null) return;
        UpdateSpawnList(m_spawners, ZNet.instance.GetTime(), false);
    }

    /// <summary>
    /// This stub does no ownership check and places creatures at the local player's height, while
    /// the game's SpawnSystem spawns only on the owner of the zone's ZNetView and puts creatures on
    /// the ground.
    /// </summary>
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        foreach (var sd in spawners)
        {
            if (!sd.m_enabled || sd.m_prefab == null) continue;
            if (!m_lastSpawn.TryGetValue(sd, out var last)) { m_lastSpawn[sd] = currentTime; continue; }
            if ((currentTime - last).TotalSeconds < sd.m_spawnInterval) continue;
            m_lastSpawn[sd] = currentTime;
            if (!sd.m_spawnAtNight && EnvMan.IsNight() || !sd.m_spawnAtDay && EnvMan.IsDay()) continue;
            if (!string.IsNullOrEmpty(sd.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(sd.m_requiredGlobalKey))) continue;
            if (UnityEngine.Random.Range(0f, 100f) > sd.m_spawnChance) continue;
            int alive = 0;
            string name = sd.m_prefab.name;
            foreach (var c in Character.GetAllCharacters()) if (c != null && Utils.GetPrefabName(c.gameObject) == name) alive++;
            if (alive >= sd.m_maxSpawned) continue;
            Vector3 center = Player.m_localPlayer.transform.position;
            if ((Heightmap.FindBiome(center) & sd.m_biome) == 0) continue;
            int group = UnityEngine.Random.Range(sd.m_groupSizeMin, sd.m_groupSizeMax + 1);
            for (int i = 0; i < group && alive + i < sd.m_maxSpawned; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Spawn(sd, center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * sd.m_spawnDistance, eventSpawners);
            }
        }
    }

    private GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        var c = go.GetComponent<Character>();
        if (c != null && critter.m_maxLevel > 1) c.SetLevel(UnityEngine.Random.Range(critter.m_minLevel, critter.m_maxLevel + 1));
        return go;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var go) && go != null) return go;
        foreach (var item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) { m_itemByHash[hash] = item; return item; }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst,
    }

    /// <summary>The object's name without the " (Clone)" / "(Clone)" suffix that instantiation adds.</summary>
    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? string.Empty : GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        if (name == null) return string.Empty;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        return name.TrimEnd();
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(aParent);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                if (t != aParent && t.name == aName) return t;
                foreach (Transform c in t) queue.Enqueue(c);
            }
            return null;
        }
        foreach (Transform c in aParent)
        {
            if (c.name == aName) return c;
            var found = FindChild(c, aName, searchType);
            if (found != null) return found;
        }
        return null;
    }
}

// Stand-in for the game's ZLog.
public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}
