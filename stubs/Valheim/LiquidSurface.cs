// Stand-in for the game (assembly_valheim): the collider on top of a liquid pool.
using UnityEngine;

public class LiquidSurface : MonoBehaviour
{
    private LiquidVolume m_liquid;

    private void Awake() => m_liquid = GetComponentInParent<LiquidVolume>();

    public LiquidType GetLiquidType() => m_liquid ? m_liquid.m_liquidType : LiquidType.Water;

    public float GetSurface(Vector3 p) => m_liquid ? m_liquid.GetSurface(p) : transform.position.y;
}
