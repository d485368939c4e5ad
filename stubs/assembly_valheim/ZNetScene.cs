// Stand-in for the game's ZNetScene: prefab registry and the live ZDO -> ZNetView instances.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private bool m_loading;

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        foreach (var p in m_prefabs) AddPrefab(p);
        foreach (var p in m_nonNetViewPrefabs) AddPrefab(p);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>Registers a prefab under its name's hash.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab) && !m_nonNetViewPrefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var v) && ReferenceEquals(v, view)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out var v) ? v : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        var view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>An area is ready when every object that the scene counts as built (its ZDO Created) in the
    /// point's zone and the zones around it has its live object; one whose object is gone keeps it loading.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        if (m_loading) return false;
        if (ZDOMan.instance == null) return true;
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), near, null);
        foreach (var zdo in near)
            if (zdo.Created && FindInstance(zdo) == null) return false;
        return true;
    }
    private bool InLoadingScreen() => m_loading;

    public List<ZNetView> GetAllInstances() => new List<ZNetView>(m_instances.Values);

    /// <summary>Builds the live object for a ZDO from its prefab.</summary>
    private GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() == null)
        {
            view.SetZDO(zdo);
            zdo.Created = true;
            m_instances[zdo] = view;
        }
        return go;
    }

    /// <summary>Drops the scene's links to objects whose ZDO is gone.</summary>
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // This stub ignores both lists and drops only views whose ZDO is no longer valid, unlike
        // the game, which also destroys each live object whose ZDO is not in the given near or
        // distant lists.
        var stale = new List<ZDO>();
        foreach (var kv in m_instances)
            if (!kv.Value.GetZDO().IsValid()) stale.Add(kv.Key);
        foreach (var zdo in stale)
        {
            var view = m_instances[zdo];
            m_instances.Remove(zdo);
            zdo.Created = false;
            if (view != null)
            {
                view.ResetZDO();
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    /// <summary>Sweeps stale links (the game does this each frame).</summary>
    private void Update()
    {
        // Unlike the game's Update, which also builds objects for nearby ZDOs and removes far
        // ones, nothing here creates an object.
        RemoveObjects(null, null);
    }

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        if (view != null)
        {
            var zdo = view.GetZDO();
            if (zdo != null)
            {
                view.ResetZDO();
                m_instances.Remove(zdo);
                zdo.Created = false;
                if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        UnityEngine.Object.Destroy(go);
    }
}
