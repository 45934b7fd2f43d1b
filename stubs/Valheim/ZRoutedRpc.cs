// Stand-in for the game (assembly_valheim): remote calls routed by name and target; a call is delivered to the handler registered on this machine.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private long m_id;
    private readonly Dictionary<int, Delegate> m_functions = new();
    private readonly List<ZNetPeer> m_peers = new();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    // The connected peer with this id, other than this machine itself.
    private ZNetPeer GetPeer(long uid) => uid == ZNet.GetUID() ? null : m_peers.Find(p => p.m_uid == uid);

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;

    public void Register(string name, Action<long> f) => Add(name, f);

    public void Register<T>(string name, Action<long, T> f) => Add(name, f);

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>
    /// Unlike the game, which sends a call for Everybody to every peer and also handles it locally,
    /// this stub sends a call to at most the one connected peer whose id equals the target, and
    /// otherwise handles it only on this machine.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = ++m_id,
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        // A call for a connected peer goes out on that peer's line, and is that peer's to handle.
        ZNetPeer peer = GetPeer(targetPeerID);
        if (peer != null)
        {
            ZPackage wire = new ZPackage();
            data.Serialize(wire);
            peer.m_rpc.Invoke("RoutedRPC", wire);
            return;
        }
        // A call made here is handled here; RPC_RoutedRPC is what receives one from a peer.
        HandleRoutedRPC(data);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        // A call whose target is another connected peer is dropped here, while the game's server
        // passes such a call on to that peer.
        if (GetPeer(data.m_targetPeerID) != null) return;
        HandleRoutedRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (!data.m_targetZDO.IsNone())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
            ZNetView view = zdo == null ? null : ZNetScene.instance?.FindInstance(zdo);
            view?.HandleRoutedRPC(data);
        }
        else if (m_functions.TryGetValue(data.m_methodHash, out Delegate f))
        {
            f.DynamicInvoke(ZRpc.Deserialize(data.m_senderPeerID, f.Method.GetParameters(), data.m_parameters));
        }
    }
}
