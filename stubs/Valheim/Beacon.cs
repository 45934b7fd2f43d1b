// Stand-in for the game (assembly_valheim): a beacon that finders point at.
using System.Collections.Generic;
using UnityEngine;

public class Beacon : MonoBehaviour
{
    private static List<Beacon> m_instances = new List<Beacon>();

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }
}
