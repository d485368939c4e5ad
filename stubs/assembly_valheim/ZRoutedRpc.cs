// Stand-in for the game's ZRoutedRpc: session-wide RPCs, delivered in-process through a written and re-read ZPackage.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public static long Everybody = 0L;

    private static ZRoutedRpc s_instance;
    private Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly bool m_server;

    public static ZRoutedRpc instance => s_instance;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);

    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B, K, M>(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(0L, methodName, parameters);

    /// <summary>
    /// targetPeerID is ignored here, and only the handler registered in this process runs; the
    /// game's ZRoutedRpc routes the call over the network to the target peer or to everybody.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZNet.instance != null ? ZNet.instance.GetUID() : ZDOMan.GetSessionID();
        var pkg = RpcArgs.Pack(parameters);
        // The wire form: the arguments are written, sent as bytes and read back by the receiver.
        var received = new ZPackage(pkg.GetArray());
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var m)) m.Invoke(sender, received);
    }
}
