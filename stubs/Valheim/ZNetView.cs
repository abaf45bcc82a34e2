// Stand-in for the game's ZNetView: ties a live object to its ZDO and carries its RPCs. One local
// peer: an RPC reaches the handler registered here, at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // Only a live instance gets a ZDO, owned by this peer; a prefab under the inactive container never wakes.
    public void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // The object is gone from the network; ZNetScene.Destroy calls this before it destroys the object.
    public void ResetZDO() => m_zdo = null;

    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        // Another peer than this one is never reached: there is no network.
        if (m_zdo == null || (target != Everybody && target != me)) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;

        var args = new object[parameters.Length + 1];
        args[0] = me;
        for (int i = 0; i < parameters.Length; i++)
        {
            // A package arrives as the bytes that were sent, read from the start.
            args[i + 1] = parameters[i] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[i];
        }
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
