// Stand-in for the game (assembly_valheim): a networked object's data; its values live in ZDOExtraData by id.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation;
    private Vector2s m_sector;
    private long m_owner;

    public bool Created { get; set; }

    public uint DataRevision { get; set; }

    public ushort OwnerRevision { get; set; }

    public bool Persistent { get; set; }

    public bool Distant { get; set; }

    public ObjectType Type { get; set; }

    private bool SaveClone { get; set; }

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public void Init(ZDOID id, Vector3 position)
    {
        m_uid = id;
        SetPosition(position);
    }

    public void Reset()
    {
        ZDOExtraData.Release(m_uid);
        m_uid = ZDOID.None;
        m_prefab = 0;
        m_owner = 0;
        DataRevision = 0;
        OwnerRevision = 0;
        Created = false;
    }

    public bool IsValid() => !m_uid.IsNone();

    public void IncreaseDataRevision() => DataRevision++;

    public void IncreaseOwnerRevision() => OwnerRevision++;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        Vector2s from = m_sector;
        m_position = pos;
        m_sector = ZoneSystem.GetZone(pos);
        if (m_sector != from) ZDOMan.instance?.ZDOSectorInvalidated(this, from);
        IncreaseDataRevision();
    }

    public Vector2s GetSector() => m_sector;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public long GetOwner() => m_owner;

    public bool HasOwner() => m_owner != 0;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        IncreaseOwnerRevision();
    }

    public void SetOwnerInternal(long uid) => m_owner = uid;

    private void Changed(bool changed)
    {
        if (changed) IncreaseDataRevision();
    }

    public void Set(int hash, float value) => Changed(ZDOExtraData.Set(m_uid, hash, value));

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, Vector3 value) => Changed(ZDOExtraData.Set(m_uid, hash, value));

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, Quaternion value) => Changed(ZDOExtraData.Set(m_uid, hash, value));

    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, int value) => Changed(ZDOExtraData.Set(m_uid, hash, value));

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, long value) => Changed(ZDOExtraData.Set(m_uid, hash, value));

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, string value) => Changed(ZDOExtraData.Set(m_uid, hash, value));

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, byte[] value) => Changed(ZDOExtraData.Set(m_uid, hash, value));

    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.GetFloat(m_uid, hash, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public bool GetFloat(int hash, out float value)
    {
        value = GetFloat(hash);
        return ZDOExtraData.HasFloat(m_uid, hash);
    }

    public bool GetFloat(string name, out float value) => GetFloat(name.GetStableHashCode(), out value);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.GetVec3(m_uid, hash, defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => ZDOExtraData.GetQuaternion(m_uid, hash, defaultValue);

    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.GetInt(m_uid, hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public bool GetInt(int hash, out int value)
    {
        value = GetInt(hash);
        return ZDOExtraData.HasInt(m_uid, hash);
    }

    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.GetLong(m_uid, hash, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.GetString(m_uid, hash, defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.GetByteArray(m_uid, hash, defaultValue);

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public bool GetByteArray(int hash, out byte[] value)
    {
        value = GetByteArray(hash);
        return ZDOExtraData.HasByteArray(m_uid, hash);
    }

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) => new ZDOID(GetLong(hashPair.Key), (uint)GetLong(hashPair.Value));

    public void RemoveVec3(int hash) => Changed(ZDOExtraData.RemoveVec3(m_uid, hash));

    public ZDOExtraData.ConnectionType GetConnectionType() => ZDOExtraData.GetConnection(m_uid)?.m_type ?? ZDOExtraData.ConnectionType.None;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        ZDOConnection connection = ZDOExtraData.GetConnection(m_uid);
        return connection != null && connection.m_type == type ? connection.m_target : ZDOID.None;
    }

    /// <summary>
    /// Vectors, quaternions and the connection are fetched but not written in this stub, whereas
    /// the game's ZDO writes them into the package as well.
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        FastIterableKeyValues<int, float> floats = default;
        FastIterableKeyValues<int, Vector3> vecs = default;
        FastIterableKeyValues<int, Quaternion> quats = default;
        FastIterableKeyValues<int, int> ints = default;
        FastIterableKeyValues<int, long> longs = default;
        FastIterableKeyValues<int, string> strings = default;
        FastIterableKeyValues<int, byte[]> byteArrays = default;
        ZDOConnection connection = null;
        ZDOExtraData.GetData(m_uid, ref floats, ref vecs, ref quats, ref ints, ref longs, ref strings, ref byteArrays, ref connection);
        pkg.Write(m_prefab);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(floats.Count);
        for (int i = 0; i < floats.Count; i++)
        {
            pkg.Write(floats[i].Key);
            pkg.Write(floats[i].Value);
        }
        pkg.Write(ints.Count);
        for (int i = 0; i < ints.Count; i++)
        {
            pkg.Write(ints[i].Key);
            pkg.Write(ints[i].Value);
        }
        pkg.Write(longs.Count);
        for (int i = 0; i < longs.Count; i++)
        {
            pkg.Write(longs[i].Key);
            pkg.Write(longs[i].Value);
        }
        pkg.Write(strings.Count);
        for (int i = 0; i < strings.Count; i++)
        {
            pkg.Write(strings[i].Key);
            pkg.Write(strings[i].Value);
        }
        pkg.Write(byteArrays.Count);
        for (int i = 0; i < byteArrays.Count; i++)
        {
            pkg.Write(byteArrays[i].Key);
            pkg.Write(byteArrays[i].Value);
        }
    }

    /// <summary>
    /// Matching Serialize, no vectors or quaternions are read here.
    /// </summary>
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        for (int count = pkg.ReadInt(); count > 0; count--) ZDOExtraData.Set(m_uid, pkg.ReadInt(), pkg.ReadSingle());
        for (int count = pkg.ReadInt(); count > 0; count--) ZDOExtraData.Set(m_uid, pkg.ReadInt(), pkg.ReadInt());
        for (int count = pkg.ReadInt(); count > 0; count--) ZDOExtraData.Set(m_uid, pkg.ReadInt(), pkg.ReadLong());
        for (int count = pkg.ReadInt(); count > 0; count--) ZDOExtraData.Set(m_uid, pkg.ReadInt(), pkg.ReadString());
        for (int count = pkg.ReadInt(); count > 0; count--) ZDOExtraData.Set(m_uid, pkg.ReadInt(), pkg.ReadByteArray());
    }

    /// <summary>
    /// This stub reads only id, owner and values and ignores version, while the game's load also
    /// restores position and rotation and reads older layouts by version.
    /// </summary>
    public void Load(ZPackage pkg, int version)
    {
        m_uid = pkg.ReadZDOID();
        m_owner = pkg.ReadLong();
        Deserialize(pkg);
    }
}
