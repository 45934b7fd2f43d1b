// Stand-in for the game (assembly_valheim): the network session; one process plays server and clients.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorConnectFailed,
        ErrorKicked
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static bool m_loadError;
    private static ConnectionStatus m_connectionStatus;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public string m_worldName = "";
    public long m_worldUID;
    public Vector3 m_referencePosition;
    public double m_netTime;
    private SimulationDistance m_simulationDistance = SimulationDistance.GetSimulationDistance(4);
    private readonly List<ZNetPeer> m_peers = new();
    private readonly List<PlayerInfo> m_players = new();
    private readonly List<string> m_adminList = new();

    public static long GetUID() => ZDOMan.GetSessionID();

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    private void Awake() => instance = this;

    public void Start() => ApplySimulationDistance(GetDesiredSimulationDistance());

    public void Update() => SendNetTime();

    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_players.Clear();
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>
    /// Only the flag is set here; the game also starts listening for connections.
    /// </summary>
    public void OpenServer() => m_isServer = true;

    /// <summary>
    /// No world is loaded here; only the load-error flag is cleared.
    /// </summary>
    public void ServerLoadWorld() => m_loadError = false;

    public string GetWorldName() => m_worldName;

    public long GetWorldUID() => m_worldUID;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;

    private void SendNetTime()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Invoke("NetTime", m_netTime);
    }

    public Vector3 GetReferencePosition() => m_referencePosition;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    private ZNetPeer PeerOf(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);

    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    public List<PlayerInfo> GetPlayerList() => m_players;

    public void SendPlayerList()
    {
        m_players.Clear();
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos });
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZPackage>("RequestValidSimulationDistance", RPC_RequestValidSimulationDistance);
        peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
        peer.m_rpc.Register("ClientHandshake", RPC_ClientHandshake);
        ZDOMan.instance?.AddPeer(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    private void RPC_ServerHandshake(ZRpc rpc) => rpc.Invoke("ClientHandshake");

    private void RPC_ClientHandshake(ZRpc rpc) => m_connectionStatus = ConnectionStatus.Connecting;

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = PeerOf(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        m_connectionStatus = ConnectionStatus.Connected;
    }

    private void RPC_Error(ZRpc rpc, int error) => m_connectionStatus = (ConnectionStatus)error;

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        if (peer.m_server) m_connectionStatus = ConnectionStatus.None;
    }

    public SimulationDistance GetDesiredSimulationDistance() => SimulationDistance.GetSimulationDistance(4);

    public void ApplySimulationDistance(SimulationDistance simulationDistance) => m_simulationDistance = simulationDistance;

    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    public void SimulationDistanceServerHandshake()
    {
        ZPackage pkg = new ZPackage();
        GetDesiredSimulationDistance().Serialize(ref pkg);
        pkg.SetPos(0);
        if (IsServer()) RPC_RequestValidSimulationDistance(null, pkg);
        else GetServerRPC()?.Invoke("RequestValidSimulationDistance", pkg);
    }

    public void RPC_RequestValidSimulationDistance(ZRpc rpc, ZPackage pkg) => ApplySimulationDistance(SimulationDistance.Deserialize(ref pkg));

    /// <summary>
    /// Nothing is written to disk here: only the save counter rises and the saved message shows,
    /// while the game writes the world save.
    /// </summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        SaveSystem.s_saveNumber++;
        PrintWorldSaveMessage();
    }

    public void PrintWorldSaveMessage()
    {
        if (MessageHud.instance) MessageHud.instance.MessageAll(MessageHud.MessageType.TopLeft, "$msg_worldsaved ( " + m_worldName + " )");
    }
}
