// Stand-in for the game (assembly_valheim): a fish.
using UnityEngine;

public class Fish : MonoBehaviour
{
    public WaterVolume m_waterVolume;
    public float m_waterWave;
    public float m_lastWave;

    public void Start()
    {
        if (m_waterVolume)
        {
            m_waterWave = m_lastWave = m_waterVolume.CalcWave(transform.position, 10f, Time.time, 1f, 1f);
        }
    }

    /// <summary>
    /// Only bobs with the waves here, unlike the game's fish, which swims.
    /// </summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_waterVolume)
        {
            return;
        }
        m_lastWave = m_waterWave;
        m_waterWave = m_waterVolume.CalcWave(transform.position, 10f, Time.time, 1f, 1f);
        transform.position += Vector3.up * (m_waterWave - m_lastWave);
    }

    public void onDrop(ItemDrop item)
    {
    }
}
