// Stand-in for the game (assembly_valheim): a scene object's link to its networked data and remote calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    public static bool m_forceDisableInit;
    private static bool m_ghostInit;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new();

    public void Awake()
    {
        // With m_forceDisableInit set, this stub only returns and leaves the component in place
        // with no ZDO, unlike the game's Awake, which destroys the ZNetView component itself.
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public static void StartGhostInit() => m_ghostInit = true;

    public static void FinishGhostInit() => m_ghostInit = false;

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;

    public void Register(string name, Action<long> f) => Add(name, f);

    public void Register<T>(string name, Action<long, T> f) => Add(name, f);

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);

    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => Add(name, f);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out Delegate f))
            f.DynamicInvoke(ZRpc.Deserialize(data.m_senderPeerID, f.Method.GetParameters(), data.m_parameters));
    }
}
