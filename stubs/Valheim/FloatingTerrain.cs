// Stand-in for the game (assembly_valheim): a body that rests on the terrain, such as a grave.
using UnityEngine;

public class FloatingTerrain : MonoBehaviour
{
    public Rigidbody m_dummyBody;
    private Rigidbody m_body;
    private Heightmap m_lastHeightmap;
    private float m_currentOffset;
    private float m_targetOffset;

    private void Awake() => m_body = GetComponent<Rigidbody>();

    private void FixedUpdate()
    {
        m_lastHeightmap = Heightmap.FindHeightmap(transform.position);
        m_currentOffset = Mathf.MoveTowards(m_currentOffset, m_targetOffset, Time.fixedDeltaTime);
    }

    public static Rigidbody GetBody(GameObject obj)
    {
        FloatingTerrain terrain = obj.GetComponent<FloatingTerrain>();
        return terrain ? terrain.m_dummyBody ? terrain.m_dummyBody : terrain.m_body : obj.GetComponent<Rigidbody>();
    }
}
