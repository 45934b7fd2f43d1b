// Stand-in for the game (assembly_valheim): turns lights off by distance and priority.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public static int m_lightLimit = -1;
    public static int m_shadowLimit = -1;
    private static List<LightLod> m_lights = new List<LightLod>();
    private static List<LightLod> m_sortedLights = new List<LightLod>();
    private static float m_updateTimer;
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    private int m_lightPrio;
    private float m_baseRange;
    private Light m_light;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        m_baseRange = m_light ? m_light.range : 0f;
        m_lights.Add(this);
        StartCoroutine(UpdateLoop());
    }

    private void OnDestroy()
    {
        m_lights.Remove(this);
        m_sortedLights.Remove(this);
    }

    private IEnumerator UpdateLoop()
    {
        while (m_light)
        {
            Camera camera = Utils.GetMainCamera();
            if (m_lightLod && camera)
            {
                float distance = Vector3.Distance(camera.transform.position, transform.position);
                bool lit = distance < m_lightDistance && (m_lightLimit < 0 || m_lightPrio < m_lightLimit);
                bool shadowed = m_shadowLimit < 0 || m_lightPrio < m_shadowLimit;
                m_light.enabled = lit;
                // The game switches this light's shadows on or off by the shadow limit; this stub
                // changes the intensity to 1 or 0.9 instead.
                m_light.intensity = shadowed ? 1f : 0.9f;
            }
            yield return new WaitForSeconds(1f);
        }
    }

    public static void UpdateLights(float dt)
    {
        m_updateTimer += dt;
        if (m_updateTimer < 1f)
        {
            return;
        }
        m_updateTimer = 0f;
        Camera camera = Utils.GetMainCamera();
        if (!camera)
        {
            return;
        }
        Vector3 point = camera.transform.position;
        m_sortedLights = new List<LightLod>(m_lights);
        m_sortedLights.Sort((a, b) => Vector3.Distance(a.transform.position, point).CompareTo(Vector3.Distance(b.transform.position, point)));
        for (int i = 0; i < m_sortedLights.Count; i++)
        {
            m_sortedLights[i].m_lightPrio = i;
        }
    }
}
