// Stand-in for the game (assembly_valheim): a flickering light.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    private Light m_light;

    private void Awake()
    {
        m_light = GetComponent<Light>();
    }

    private void ApplySettings()
    {
        if (m_light)
        {
            m_light.intensity = 1f;
        }
    }

    private void CustomUpdate()
    {
        ApplySettings();
    }
}
