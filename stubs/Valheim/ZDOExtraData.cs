// Stand-in for the game (assembly_valheim): every object's values, kept by object id, key and type.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
        SyncTransform,
        Spawned
    }

    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new();
    private static readonly Dictionary<ZDOID, ZDOConnection> s_connections = new();
    private static readonly HashSet<int> s_sessionOnly = new();

    private static bool Put<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash, T value)
    {
        if (!store.TryGetValue(id, out BinarySearchDictionary<int, T> values)) store[id] = values = new BinarySearchDictionary<int, T>();
        return values.Set(hash, value);
    }

    private static T Take<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash, T defaultValue) =>
        store.TryGetValue(id, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out T value) ? value : defaultValue;

    private static bool Has<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash) =>
        store.TryGetValue(id, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out _);

    private static bool Drop<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash) =>
        store.TryGetValue(id, out BinarySearchDictionary<int, T> values) && values.Remove(hash);

    private static FastIterableKeyValues<int, T> View<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id) =>
        new FastIterableKeyValues<int, T>(store.TryGetValue(id, out BinarySearchDictionary<int, T> values) ? values : null);

    public static bool Set(ZDOID id, int hash, float value) => Put(s_floats, id, hash, value);

    public static bool Set(ZDOID id, int hash, Vector3 value) => Put(s_vec3, id, hash, value);

    public static bool Set(ZDOID id, int hash, Quaternion value) => Put(s_quats, id, hash, value);

    public static bool Set(ZDOID id, int hash, int value) => Put(s_ints, id, hash, value);

    public static bool Set(ZDOID id, int hash, long value) => Put(s_longs, id, hash, value);

    public static bool Set(ZDOID id, int hash, string value) => Put(s_strings, id, hash, value);

    public static bool Set(ZDOID id, int hash, byte[] value) => Put(s_byteArrays, id, hash, value);

    public static float GetFloat(ZDOID id, int hash, float defaultValue) => Take(s_floats, id, hash, defaultValue);

    public static Vector3 GetVec3(ZDOID id, int hash, Vector3 defaultValue) => Take(s_vec3, id, hash, defaultValue);

    public static Quaternion GetQuaternion(ZDOID id, int hash, Quaternion defaultValue) => Take(s_quats, id, hash, defaultValue);

    public static int GetInt(ZDOID id, int hash, int defaultValue) => Take(s_ints, id, hash, defaultValue);

    public static long GetLong(ZDOID id, int hash, long defaultValue) => Take(s_longs, id, hash, defaultValue);

    public static string GetString(ZDOID id, int hash, string defaultValue) => Take(s_strings, id, hash, defaultValue);

    public static byte[] GetByteArray(ZDOID id, int hash, byte[] defaultValue) => Take(s_byteArrays, id, hash, defaultValue);

    public static bool HasFloat(ZDOID id, int hash) => Has(s_floats, id, hash);

    public static bool HasInt(ZDOID id, int hash) => Has(s_ints, id, hash);

    public static bool HasByteArray(ZDOID id, int hash) => Has(s_byteArrays, id, hash);

    public static bool RemoveFloat(ZDOID id, int hash) => Drop(s_floats, id, hash);

    public static bool RemoveVec3(ZDOID id, int hash) => Drop(s_vec3, id, hash);

    public static bool RemoveInt(ZDOID id, int hash) => Drop(s_ints, id, hash);

    public static bool RemoveLong(ZDOID id, int hash) => Drop(s_longs, id, hash);

    public static void SetConnection(ZDOID id, ConnectionType type, ZDOID target) => s_connections[id] = new ZDOConnection(type, target);

    public static ZDOConnection GetConnection(ZDOID id) => s_connections.TryGetValue(id, out ZDOConnection connection) ? connection : null;

    public static void GetData(ZDOID id, ref FastIterableKeyValues<int, float> floats, ref FastIterableKeyValues<int, Vector3> vecs,
        ref FastIterableKeyValues<int, Quaternion> quats, ref FastIterableKeyValues<int, int> ints, ref FastIterableKeyValues<int, long> longs,
        ref FastIterableKeyValues<int, string> strings, ref FastIterableKeyValues<int, byte[]> byteArrays, ref ZDOConnection connection)
    {
        floats = View(s_floats, id);
        vecs = View(s_vec3, id);
        quats = View(s_quats, id);
        ints = View(s_ints, id);
        longs = View(s_longs, id);
        strings = View(s_strings, id);
        byteArrays = View(s_byteArrays, id);
        connection = GetConnection(id);
    }

    // The list-based read of older game versions, which add-ons built against them still call.
    // This version of the game no longer has it, so such a call fails as a missing method does.
    [Obsolete("Removed from the game: use the FastIterableKeyValues overload.")]
    public static void GetData(ZDOID id, ref List<KeyValuePair<int, float>> floats, ref List<KeyValuePair<int, Vector3>> vecs,
        ref List<KeyValuePair<int, Quaternion>> quats, ref List<KeyValuePair<int, int>> ints, ref List<KeyValuePair<int, long>> longs,
        ref List<KeyValuePair<int, string>> strings, ref List<KeyValuePair<int, byte[]>> byteArrays, ref ZDOConnection connection) =>
        throw new MissingMethodException(nameof(ZDOExtraData), nameof(GetData));

    public static void Release(ZDOID id)
    {
        s_floats.Remove(id);
        s_vec3.Remove(id);
        s_quats.Remove(id);
        s_ints.Remove(id);
        s_longs.Remove(id);
        s_strings.Remove(id);
        s_byteArrays.Remove(id);
        s_connections.Remove(id);
    }
}
