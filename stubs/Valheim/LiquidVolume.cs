// Stand-in for the game (assembly_valheim): a pool of a liquid with a depth per cell, such as tar.
using UnityEngine;

public class LiquidVolume : MonoBehaviour
{
    public int m_width = 32;
    public float m_scale = 1f;
    public float m_depth = 1f;
    public LiquidType m_liquidType = LiquidType.Tar;

    private Vector2 WorldToLocal(Vector3 worldPos)
    {
        Vector3 local = worldPos - transform.position;
        return new Vector2(local.x / m_scale + m_width / 2f, local.z / m_scale + m_width / 2f);
    }

    private float GetDepth(float x, float y) => x < 0f || y < 0f || x > m_width || y > m_width ? 0f : m_depth;

    public float GetSurface(Vector3 p) => transform.position.y + GetDepth(WorldToLocal(p).x, WorldToLocal(p).y);
}
