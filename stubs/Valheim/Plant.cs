// Stand-in for the game (assembly_valheim): a growing plant.
using System;
using UnityEngine;

public class Plant : MonoBehaviour
{
    /// <summary>
    /// Only two states here; the game's Status also covers cases such as no sun, the wrong biome
    /// and uncultivated ground.
    /// </summary>
    public enum Status
    {
        Healthy,
        NoSpace
    }

    private static Collider[] s_colliders = new Collider[30];
    private static int s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growRadius = 1f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    private ZNetView m_nview;
    private Status m_status;
    private float m_updateTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Start()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime") == 0L)
        {
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        }
        m_updateTime = Time.time + 10f;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + (m_status == Status.Healthy ? " ( $piece_plant_healthy )" : " ( $piece_plant_nospace )"));
    }

    public Status GetStatus()
    {
        return m_status;
    }

    private double TimeSincePlanted()
    {
        return TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong("plantTime")).TotalSeconds;
    }

    public float GetGrowTime()
    {
        // A fixed time here; the game draws each plant's grow time between a minimum and a maximum
        // from a seed.
        return m_growTime;
    }

    public void SUpdate(float time)
    {
        if (time > m_updateTime && m_nview.IsValid())
        {
            m_updateTime = time + 10f;
            m_status = HaveGrowSpace() ? Status.Healthy : Status.NoSpace;
            if (m_nview.IsOwner() && m_status == Status.Healthy && TimeSincePlanted() > GetGrowTime())
            {
                Grow();
            }
        }
    }

    public bool HaveGrowSpace()
    {
        int plants = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_colliders, s_spaceMask);
        for (int i = 0; i < plants; i++)
        {
            Plant other = s_colliders[i].GetComponentInParent<Plant>();
            if (other && other != this)
            {
                return false;
            }
        }
        int blockers = Physics.OverlapSphereNonAlloc(transform.position + Vector3.up * m_growRadius, m_growRadius * 0.5f, s_colliders, s_spaceMask);
        for (int i = 0; i < blockers; i++)
        {
            if (!s_colliders[i].GetComponentInParent<Plant>())
            {
                return false;
            }
        }
        return true;
    }

    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0)
        {
            return null;
        }
        GameObject grown = Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        m_nview.Destroy();
        return grown;
    }
}
