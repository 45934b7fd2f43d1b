// Stand-in for the game (assembly_valheim): the store of networked objects, by id and by zone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;

            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime)
            {
                m_dataRevision = dataRevision;
                m_ownerRevision = ownerRevision;
                m_syncTime = syncTime;
            }
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new();

        public bool ShouldSend(ZDO zdo) => !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) ||
            zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;
    }

    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly List<ZDO>[] m_objectsBySector;
    private readonly List<ZDOPeer> m_peers = new();
    private readonly HashSet<ZDOID> m_clientChangeQueue = new();
    private readonly List<ZDO> m_tempNearObjects = new();
    private readonly int m_width;
    private readonly int m_halfWidth;
    private uint m_nextUid = 1;
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(int width)
    {
        instance = this;
        m_width = width;
        m_halfWidth = width / 2;
        m_objectsBySector = new List<ZDO>[width * width];
        s_sessionID = Utils.GenerateUID();
    }

    public static long GetSessionID() => s_sessionID;

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public int NrOfObjects() => m_objectsByID.Count;

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO();
        zdo.Init(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        zdo.Created = true;
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    private int SectorToIndex(Vector2s s)
    {
        int x = s.x + m_halfWidth, y = s.y + m_halfWidth;
        return x < 0 || y < 0 || x >= m_width || y >= m_width ? -1 : y * m_width + x;
    }

    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        int index = SectorToIndex(sector);
        if (index < 0) return;
        (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        int index = SectorToIndex(sector);
        if (index >= 0) m_objectsBySector[index]?.Remove(zdo);
    }

    public void ZDOSectorInvalidated(ZDO zdo, Vector2s from)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        RemoveFromSector(zdo, from);
        AddToSector(zdo, zdo.GetSector());
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.IsOwner()) HandleDestroyedZDO(zdo.m_uid);
    }

    /// <summary>
    /// Removal here stays local and no peer is told of the destroyed id, while the game also sends
    /// destroyed ids to its peers.
    /// </summary>
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(uid);
        m_clientChangeQueue.Remove(uid);
        zdo.Reset();
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.m_zdos.Remove(id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_uid == peerID) peer.m_zdos.Remove(id);
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.NearSimulationDistance, total = distance.TotalSimulationDistance;
        for (int y = -total; y <= total; y++)
            for (int x = -total; x <= total; x++)
            {
                Vector2s zone = new Vector2s(sector.x + x, sector.y + y);
                if (Math.Abs(x) <= near && Math.Abs(y) <= near)
                {
                    int index = SectorToIndex(zone);
                    if (index >= 0 && m_objectsBySector[index] != null) sectorObjects.AddRange(m_objectsBySector[index]);
                }
                else
                {
                    FindDistantObjects(zone, distantSectorObjects ?? sectorObjects);
                }
            }
    }

    public void FindDistantObjects(Vector2s sector, List<ZDO> objects)
    {
        int index = SectorToIndex(sector);
        if (index < 0 || m_objectsBySector[index] == null) return;
        foreach (ZDO zdo in m_objectsBySector[index])
            if (zdo.Distant) objects.Add(zdo);
    }

    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == s_sessionID) return ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos());
    }

    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        m_tempNearObjects.Clear();
        SimulationDistance distance = ZNet.instance.GetSyncedSimulationDistance();
        FindSectorObjects(zone, new SimulationDistance(distance.NearSimulationDistance, 0, distance.IsClassic), m_tempNearObjects, null);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            if (zdo.GetOwner() == uid)
            {
                if (!ZNetScene.InActiveArea(zdo.GetPosition(), zone)) zdo.SetOwner(0L);
            }
            else if ((!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner())) && ZNetScene.InActiveArea(zdo.GetPosition(), zone))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    public void Update(float dt)
    {
        if (ZNet.instance.IsServer()) ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
        SendZDOToPeers2(dt);
    }

    /// <summary>
    /// The dt argument is ignored here, so each Update sends to every peer at once, while the game
    /// sends on a timer driven by dt.
    /// </summary>
    private void SendZDOToPeers2(float dt)
    {
        foreach (ZDOPeer peer in m_peers) SendZDOs(peer, false);
    }

    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queued = peer.m_peer.m_socket.GetSendQueueSize();
        if (!flush && queued > 10240) return false;
        int available = 10240 - queued;
        ZPackage package = new ZPackage();
        ZPackage data = new ZPackage();
        // No objects of sectors the peer left are listed here.
        package.Write(0);
        int sent = 0;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!peer.ShouldSend(zdo)) continue;
            package.Write(zdo.m_uid);
            package.Write(zdo.OwnerRevision);
            package.Write(zdo.DataRevision);
            package.Write(zdo.GetOwner());
            package.Write(zdo.GetPosition());
            data.Clear();
            zdo.Serialize(data);
            package.Write(data);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, Time.time);
            sent++;
            if (package.Size() > available) break;
        }
        if (sent == 0) return false;
        package.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", package);
        return true;
    }

    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        // First the objects the sender no longer has in view, which are dropped here.
        for (int invalid = pkg.ReadInt(); invalid > 0; invalid--)
        {
            ZDO left = GetZDO(pkg.ReadZDOID());
            if (left != null) RemoveFromSector(left, left.GetSector());
        }
        for (ZDOID id = pkg.ReadZDOID(); !id.IsNone(); id = pkg.ReadZDOID())
        {
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            ZPackage data = pkg.ReadPackage();
            ZDO zdo = GetZDO(id);
            if (zdo == null)
            {
                zdo = new ZDO();
                zdo.Init(id, position);
                m_objectsByID[id] = zdo;
                AddToSector(zdo, zdo.GetSector());
            }
            else if (zdo.DataRevision >= dataRevision && zdo.OwnerRevision >= ownerRevision)
            {
                continue;
            }
            zdo.Deserialize(data);
            zdo.SetPosition(position);
            zdo.SetOwnerInternal(owner);
            zdo.OwnerRevision = ownerRevision;
            zdo.DataRevision = dataRevision;
        }
    }

    public void LoadChunks()
    {
    }
}
