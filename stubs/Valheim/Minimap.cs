// Stand-in for the game (assembly_valheim): the map.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private int m_textureSize = 256;
    private BitArray m_explored = new BitArray(256 * 256);
    private BitArray m_exploredOthers = new BitArray(256 * 256);
    private List<Vector3> m_pins = new List<Vector3>();
    private bool m_open;

    public static bool IsOpen()
    {
        return instance && instance.m_open;
    }

    public byte[] GetMapData()
    {
        // Unlike the game, no format version and no compression are written, and each pin keeps
        // only its x and z.
        ZPackage package = new ZPackage();
        package.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++)
        {
            package.Write(m_explored[i]);
        }
        for (int i = 0; i < m_explored.Length; i++)
        {
            package.Write(m_exploredOthers[i]);
        }
        int pins = m_pins.Count;
        package.Write(pins);
        foreach (Vector3 pin in m_pins)
        {
            package.Write(pin.x);
            package.Write(pin.z);
        }
        return package.GetArray();
    }
}
