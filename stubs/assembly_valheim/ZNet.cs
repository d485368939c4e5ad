// Stand-in for the game's ZNet: the session (server flag, uid, world, peers, network time).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;
    private static bool s_singlePlayer = true;
    private static bool s_openServer;

    private bool m_isServer = true;
    private bool m_isDedicated;
    private bool m_isAdmin = true;
    private long m_uid;
    private double m_netTime = 2040.0;
    private World m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static ZNet instance => m_instance;

    public static bool IsSinglePlayer => s_singlePlayer;
    public static bool IsOpenServer() => s_openServer;

    private void Awake()
    {
        m_instance = this;
        if (m_uid == 0L) m_uid = DateTime.UtcNow.Ticks & 0x7FFFFFFFFFFFL;
        if (m_world == null) m_world = new World("World", 1L);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    /// <summary>Sets the session role (the host's start calls this).</summary>
    public void SetServer(bool server, bool openServer, bool dedicated)
    {
        m_isServer = server;
        m_isDedicated = dedicated;
        s_openServer = openServer;
        s_singlePlayer = server && !openServer;
    }

    /// <summary>The server's admin list's answer for the local player (a test makes a client that is not on it).</summary>
    public void SetAdmin(bool admin) => m_isAdmin = admin;
    public void SetUID(long uid) => m_uid = uid;
    public void SetWorld(World world) => m_world = world;
    public void SetNetTime(double time) => m_netTime = time;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public long GetUID() => m_uid;

    public DateTime GetTime() => new DateTime((long)(m_netTime * 10000000.0));
    public double GetTimeSeconds() => m_netTime;

    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public string GetWorldName() => m_world != null ? m_world.m_name : string.Empty;
    public World GetWorld() => m_world;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (var p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public int GetPeerConnections() => m_peers.Count;

    public void Disconnect(ZNetPeer peer)
    {
        if (peer != null) m_peers.Remove(peer);
    }
}

// Stand-in for the game's ZNetPeer: one connected client.
public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_ready = true;

    public bool IsReady() => m_ready;
}

// Stand-in for the game's World: the saved world's name and uid.
public class World
{
    public string m_name;
    public string m_worldName;
    public long m_uid;

    public World() { }

    public World(string name, long uid)
    {
        m_name = name;
        m_worldName = name;
        m_uid = uid;
    }
}
