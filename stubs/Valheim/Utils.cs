// Stand-in for the game (assembly_valheim): helpers.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    /// <summary>
    /// Saves go under the system temp folder in this stub, while the game keeps them under Unity's
    /// persistent data path.
    /// </summary>
    public static string m_saveDataPath = Path.Combine(Path.GetTempPath(), "valheim-save");

    // A new non-zero id for this session's objects.
    public static long GenerateUID() => System.Random.Shared.NextInt64(1, long.MaxValue);

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)");
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => Path.Combine(m_saveDataPath, fileSource.ToString());

    public static Camera GetMainCamera() => Camera.main;

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);

    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static T[] GetEnabledComponentsInChildren<T>(GameObject go) where T : Component
    {
        List<T> found = new();
        foreach (T component in go.GetComponentsInChildren<T>(true))
        {
            // The holder above go may be inactive; only go and the objects below it must be active themselves.
            Transform at = component.transform;
            while (at != go.transform && at.gameObject.activeSelf) at = at.parent;
            if (at == go.transform && go.activeSelf && (component is not Behaviour behaviour || behaviour.enabled)) found.Add(component);
        }
        return found.ToArray();
    }

    public static byte[] Compress(byte[] inputArray)
    {
        using MemoryStream output = new();
        using (GZipStream zip = new(output, CompressionLevel.Fastest)) zip.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using MemoryStream output = new();
        using (GZipStream zip = new(new MemoryStream(inputArray), CompressionMode.Decompress)) zip.CopyTo(output);
        return output.ToArray();
    }

    public static void Write(BinaryWriter writer, Vector3 vec)
    {
        writer.Write(vec.x);
        writer.Write(vec.y);
        writer.Write(vec.z);
    }

    public static void Write(BinaryWriter writer, Quaternion quat)
    {
        writer.Write(quat.x);
        writer.Write(quat.y);
        writer.Write(quat.z);
        writer.Write(quat.w);
    }

    public static Vector3 ReadVector3(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public static Quaternion ReadQuaternion(BinaryReader reader) => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
