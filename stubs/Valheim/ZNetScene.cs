// Stand-in for the game (assembly_valheim): the prefab registry and the live network objects.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private readonly List<ZDO> m_tempCurrentObjects = new();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new();

    public void Awake()
    {
        instance = this;
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>
    /// Shutdown in this stub only empties the instance map and leaves every spawned object alive,
    /// unlike the game's Shutdown, which also resets each view's ZDO, destroys its object and
    /// disables the scene.
    /// </summary>
    public void Shutdown()
    {
        m_instances.Clear();
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo == null ? null : FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (ZDO zdo in m_instances.Keys)
            if (zdo.GetSector() == sector) return true;
        return false;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(point, ZoneSystem.GetZone(refPoint));

    public static bool InActiveArea(Vector3 point, Vector2s refZone)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        int area = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        return Math.Abs(zone.x - refZone.x) <= area && Math.Abs(zone.y - refZone.y) <= area;
    }

    public bool IsAreaReady(Vector3 point)
    {
        m_tempCurrentObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), m_tempCurrentObjects, null);
        foreach (ZDO zdo in m_tempCurrentObjects)
            if (!HaveInstance(zdo)) return false;
        return true;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view?.GetZDO();
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public void CreateDestroyObjects()
    {
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(),
            m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        CreateObjectsSorted(currentNearObjects);
        CreateObjectsSorted(currentDistantObjects);
    }

    public void CreateObjectsSorted(List<ZDO> currentNearObjects)
    {
        currentNearObjects.Sort((a, b) => (a.GetPosition() - ZNet.instance.GetReferencePosition()).sqrMagnitude
            .CompareTo((b.GetPosition() - ZNet.instance.GetReferencePosition()).sqrMagnitude));
        foreach (ZDO zdo in currentNearObjects)
            if (!HaveInstance(zdo)) CreateObject(zdo);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in new List<ZDO>(m_instances.Keys))
        {
            if (currentNearObjects.Contains(zdo) || currentDistantObjects.Contains(zdo)) continue;
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    private void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }
}
