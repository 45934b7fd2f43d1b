// Stand-in for the game (assembly_valheim): starts and runs random events.
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_activeEvent;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Empty in this stub, unlike the game, which times, starts and ends random events here.
    /// </summary>
    public void FixedUpdate()
    {
    }

    public void StartRandomEvent()
    {
        if (m_events.Count > 0)
        {
            m_activeEvent = m_events[Random.Range(0, m_events.Count)];
        }
    }

    public List<SpawnSystem.SpawnData> GetCurrentSpawners()
    {
        return m_activeEvent != null ? m_activeEvent.m_spawn : null;
    }
}
