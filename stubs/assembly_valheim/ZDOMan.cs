// Stand-in for the game's ZDOMan: owns every ZDO of the world, by id (and keeps the list of portals).
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;

    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private int m_currentSaveState;
    private List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();
    private uint m_nextUid = 1u;

    public static ZDOMan instance => s_instance;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        s_instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwnerInternal(s_sessionID);
        m_objectsByID[id] = zdo;
        AddIfPortal(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out var zdo)) return;
        var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        m_objectsByID.Remove(uid);
        m_portalObjects.Remove(zdo);
        if (view != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(view.gameObject);
    }

    /// <summary>Portals (prefabs with a TeleportWorld) are kept in a list, so the game can pair them by tag.</summary>
    private void AddIfPortal(ZDO zdo)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        if (prefab != null && prefab.GetComponent<TeleportWorld>() != null) m_portalObjects.Add(zdo);
    }

    public List<ZDO> GetPortals() => m_portalObjects;

    /// <summary>
    /// Both overloads have empty bodies, so nothing is queued. In the game they mark the object to
    /// be sent to peers right away.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            Vector2s z = ZoneSystem.GetZone(zdo.GetPosition());
            int dx = System.Math.Abs(z.x - sector.x), dy = System.Math.Abs(z.y - sector.y);
            if (dx <= distance.m_area && dy <= distance.m_area)
            {
                if (sectorObjects != null) sectorObjects.Add(zdo);
            }
            else if (distantSectorObjects != null && dx <= distance.m_area + distance.m_distantArea && dy <= distance.m_area + distance.m_distantArea)
            {
                distantSectorObjects.Add(zdo);
            }
        }
    }

    public int NrOfObjects() => m_objectsByID.Count;
}

// Stand-in for the game's short zone coordinate.
public struct Vector2s
{
    public short x;
    public short y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

// Stand-in for the game's int 2D coordinate (inventory grid positions).
public struct Vector2i
{
    public int x;
    public int y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i o && o == this;
    public override int GetHashCode() => x * 73856093 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

// Stand-in for the game's simulation-distance query description (area in zones).
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}
