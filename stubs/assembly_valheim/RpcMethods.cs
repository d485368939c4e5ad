// Stand-in for the game's RPC handler records (RoutedMethod): each keeps its delegate in m_action
// and decodes its arguments from a ZPackage before calling it.
using System;

public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, ZPackage pkg);
}

public class RoutedMethod : RoutedMethodBase
{
    public Action<long> m_action;
    public RoutedMethod(Action<long> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg) => m_action?.Invoke(sender);
}

public class RoutedMethod<T> : RoutedMethodBase
{
    public Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        var a = (T)pkg.ReadObject(typeof(T));
        m_action?.Invoke(sender, a);
    }
}

public class RoutedMethod<T, U> : RoutedMethodBase
{
    public Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        var a = (T)pkg.ReadObject(typeof(T));
        var b = (U)pkg.ReadObject(typeof(U));
        m_action?.Invoke(sender, a, b);
    }
}

public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    public Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        var a = (T)pkg.ReadObject(typeof(T));
        var b = (U)pkg.ReadObject(typeof(U));
        var c = (V)pkg.ReadObject(typeof(V));
        m_action?.Invoke(sender, a, b, c);
    }
}

public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    public Action<long, T, U, V, B> m_action;
    public RoutedMethod(Action<long, T, U, V, B> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        var a = (T)pkg.ReadObject(typeof(T));
        var b = (U)pkg.ReadObject(typeof(U));
        var c = (V)pkg.ReadObject(typeof(V));
        var d = (B)pkg.ReadObject(typeof(B));
        m_action?.Invoke(sender, a, b, c, d);
    }
}

internal static class RpcArgs
{
    public static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        if (parameters != null) foreach (var p in parameters) pkg.WriteObject(p);
        pkg.SetPos(0);
        return pkg;
    }
}
