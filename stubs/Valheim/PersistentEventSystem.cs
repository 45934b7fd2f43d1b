// Stand-in for the game (assembly_valheim): world events that last for a time and spawn objects.
using System.Collections.Generic;
using UnityEngine;

public class PersistentEventSystem : MonoBehaviour
{
    public class ObjectSpawnSettings
    {
        private List<GameObject> prefabs = new();

        public void Create(Vector3 position)
        {
            foreach (GameObject prefab in prefabs) Instantiate(prefab, position, Quaternion.identity);
        }
    }

    public class PersistentEvent
    {
        public double duration = 600.0;
        public List<ObjectSpawnSettings> objectsToSpawn = new();
    }

    public class ActivePersistentEvent
    {
        public PersistentEvent Source;
        public Vector3 position;
        public double startTime;
    }

    public class ActiveEventList
    {
        public List<ActivePersistentEvent> list = new();
    }

    public List<PersistentEvent> m_possibleEvents = new();
    public ActiveEventList m_activePersistentEvents = new();

    public void RPC_RequestStartEvent(long sender, int sourceEventId, Vector3 position)
    {
        PersistentEvent source = m_possibleEvents[sourceEventId];
        m_activePersistentEvents.list.Add(new ActivePersistentEvent { Source = source, position = position, startTime = ZNet.instance.GetTimeSeconds() });
        foreach (ObjectSpawnSettings settings in source.objectsToSpawn) settings.Create(position);
    }

    private void Update()
    {
        if (!ZNet.instance) return;
        double now = ZNet.instance.GetTimeSeconds();
        List<ActivePersistentEvent> active = m_activePersistentEvents.list;
        for (int i = active.Count - 1; i >= 0; i--)
            if (now - active[i].startTime > active[i].Source.duration) active.RemoveAt(i);
    }
}
