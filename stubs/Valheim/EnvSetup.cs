// Stand-in for the game (assembly_valheim): one weather.
using UnityEngine;

/// <summary>
/// Holds only light, fog and particle fields; the game's weather also sets wind and wetness.
/// </summary>
public class EnvSetup
{
    public string m_name = "";
    public Color m_ambColorNight;
    public Color m_ambColorDay;
    public Color m_fogColorNight;
    public Color m_fogColorMorning;
    public Color m_fogColorDay;
    public Color m_fogColorEvening;
    public Color m_fogColorSunNight;
    public Color m_fogColorSunMorning;
    public Color m_fogColorSunDay;
    public Color m_fogColorSunEvening;
    public float m_fogDensityNight;
    public float m_fogDensityMorning;
    public float m_fogDensityDay;
    public float m_fogDensityEvening;
    public Color m_sunColorNight;
    public Color m_sunColorMorning;
    public Color m_sunColorDay;
    public Color m_sunColorEvening;
    public float m_lightIntensityDay;
    public float m_lightIntensityNight;
    public float m_sunAngle;
    public Color m_ambientOcclusionColor;
    public float m_aoIntensityNight;
    public float m_aoIntensityMorning;
    public float m_aoIntensityDay;
    public float m_aoIntensityEvening;
    public GameObject[] m_psystems;
    public bool m_psystemsOutsideOnly;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}
