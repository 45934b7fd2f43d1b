// Stand-in for the game (assembly_valheim): a flickering light.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    private Light m_light;
    private float m_baseIntensity = 1f;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light)
        {
            m_baseIntensity = m_light.intensity;
        }
    }

    // Puts the light back to its steady strength, as when flickering is switched off in the settings.
    private void ApplySettings()
    {
        if (m_light)
        {
            m_light.intensity = m_baseIntensity;
        }
    }

    // Each update the light's strength wavers around its steady strength.
    private void CustomUpdate()
    {
        if (m_light)
        {
            m_light.intensity = m_baseIntensity * (1f + Mathf.Sin(Time.time * 10f) * m_flickerIntensity);
        }
    }
}
