// Stand-in for the game (assembly_valheim): buoyancy of a loose body, with its check against the ground.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_beenFloating;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) TerrainCheck();
    }

    public void TerrainCheck()
    {
        if (!ZoneSystem.instance) return;
        float ground = ZoneSystem.instance.GetGroundHeight(transform.position);
        if (transform.position.y - m_waterLevelOffset >= ground - 1f) return;
        Vector3 position = transform.position;
        position.y = ground + 1f;
        transform.position = position;
        if (m_body) m_body.position = position;
    }

    /// <summary>
    /// m_beenFloating is never set and no buoyancy is applied, so this always returns false; the
    /// game's Floating lifts bodies in water and sets it once they float.
    /// </summary>
    public bool BeenFloating() => m_beenFloating;

    // The highest surface of the given liquid above or below the point, or -10000 where there is none.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = -10000f;
        foreach (WaterVolume water in WaterVolume.Instances)
        {
            if (type == LiquidType.All || water.GetLiquidType() == type)
            {
                level = Mathf.Max(level, water.GetWaterSurface(p, waveFactor));
            }
        }
        foreach (LiquidVolume liquid in Object.FindObjectsByType<LiquidVolume>(FindObjectsSortMode.None))
        {
            if (type == LiquidType.All || liquid.m_liquidType == type)
            {
                level = Mathf.Max(level, liquid.GetSurface(p));
            }
        }
        return level;
    }
}
