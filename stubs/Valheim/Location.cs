// Stand-in for the game (assembly_valheim): a world location.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new();
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_useCustomInteriorTransform;
    public Transform m_interiorTransform;
    public DungeonGenerator m_generator;
    public bool m_isBossDungeon;

    public void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;

    public static Location GetLocation(Vector3 point) => s_allLocations.Find(location => location.IsInside(point, 0f));

    public static bool IsInsideActiveBossDungeon(Vector3 point) => GetLocation(point)?.m_isBossDungeon == true;
}
