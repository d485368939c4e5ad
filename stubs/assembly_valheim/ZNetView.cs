// Stand-in for the game's ZNetView: links a GameObject to its ZDO and carries per-object RPCs (delivered in-process).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>Set by ZNetScene while it builds an object from an existing ZDO.</summary>
    internal static ZDO m_initZDO;
    /// <summary>While true, new views (e.g. prefab templates) do not get a ZDO.</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent = true;

    private ZDO m_zdo;
    private Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    private void Awake()
    {
        if (m_zdo != null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (m_forceDisableInit || ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        m_zdo.Created = true;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Sends to the owner; in-process this is the local handler.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0L, method, parameters);

    /// <summary>
    /// targetID is ignored: the call runs the local handler at once, with this session as sender.
    /// The game routes it through its routed RPC system to that peer, or to every peer for
    /// Everybody.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        HandleRoutedRPC(ZDOMan.GetSessionID(), method.GetStableHashCode(), RpcArgs.Pack(parameters));
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage pkg)
    {
        if (m_functions.TryGetValue(methodHash, out var m)) m.Invoke(sender, pkg);
    }
}
