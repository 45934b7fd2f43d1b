// Stand-in for the game (assembly_valheim): the mist of the Mistlands.
using System.Collections.Generic;
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    private static List<ParticleMist> m_instances = new List<ParticleMist>();
    public float m_radius = 20f;

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public static bool IsMistBlocked(Vector3 p0, Vector3 p1)
    {
        foreach (ParticleMist mist in m_instances)
        {
            if (Vector3.Distance(mist.transform.position, (p0 + p1) * 0.5f) < mist.m_radius)
            {
                return true;
            }
        }
        return false;
    }
}
