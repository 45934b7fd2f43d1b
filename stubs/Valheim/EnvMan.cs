// Stand-in for the game (assembly_valheim): time of day, weather and wind.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new();
    public List<BiomeEnvSetup> m_biomes = new();
    public float m_smoothDayFraction;
    private EnvSetup m_currentEnv;
    private bool m_skipTime;
    private double m_skipToTime;
    private Vector3 m_sunDir = Vector3.down;
    public float m_windTransitionTime = 5f;
    private float m_windTransitionTimer = -1f;
    private Vector4 m_oldWind, m_newWind, m_wind = new Vector4(0f, 0f, 1f, 0.5f);

    private void Awake() => instance = this;

    private void FixedUpdate()
    {
        float fraction = RescaleDayFraction(GetDayFraction());
        UpdateTriggers(m_smoothDayFraction, fraction, GetBiome().Biome, Time.fixedDeltaTime);
        m_smoothDayFraction = fraction;
        UpdateTimeSkip(Time.fixedDeltaTime);
        UpdateWindTransition(Time.fixedDeltaTime);
        if (m_currentEnv != null) SetEnv(m_currentEnv, IsDay() ? 1f : 0f, IsNight() ? 1f : 0f, 0f, 0f, Time.fixedDeltaTime);
    }

    private float GetDayFraction() => ZNet.instance ? (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec) : 0.5f;

    private float RescaleDayFraction(float fraction) => fraction;

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public double GetMorningStartSec(int day) => day * m_dayLengthSec + m_dayLengthSec * 0.15;

    public static bool IsDay()
    {
        float fraction = instance ? instance.m_smoothDayFraction : 0.5f;
        return fraction > 0.25f && fraction < 0.75f;
    }

    public static bool IsNight() => !IsDay();

    public static bool CanSleep() => IsNight();

    public bool IsTimeSkipping() => m_skipTime;

    public void SkipToMorning()
    {
        double time = ZNet.instance.GetTimeSeconds();
        m_skipToTime = GetMorningStartSec(GetDay(time) + 1);
        m_skipTime = true;
    }

    private void UpdateTimeSkip(float dt)
    {
        if (!m_skipTime) return;
        // Jumps the clock to the target in one step, so IsTimeSkipping stays true only until the
        // next FixedUpdate; the game runs the clock forward over many frames instead.
        ZNet.instance.SetNetTime(m_skipToTime);
        m_skipTime = false;
    }

    public void SetTargetWind(Vector3 dir, float intensity)
    {
        m_oldWind = m_wind;
        m_newWind = new Vector4(dir.x, dir.y, dir.z, intensity);
        m_windTransitionTimer = 0f;
    }

    public float GetWindIntensity() => m_wind.w;

    private void UpdateWindTransition(float dt)
    {
        if (m_windTransitionTimer < 0f) return;
        m_windTransitionTimer += dt;
        float t = Mathf.Clamp01(m_windTransitionTimer / m_windTransitionTime);
        m_wind = new Vector4(Mathf.Lerp(m_oldWind.x, m_newWind.x, t), Mathf.Lerp(m_oldWind.y, m_newWind.y, t), Mathf.Lerp(m_oldWind.z, m_newWind.z, t), Mathf.Lerp(m_oldWind.w, m_newWind.w, t));
        if (t >= 1f) m_windTransitionTimer = -1f;
    }

    private void UpdateTriggers(float oldDayFraction, float newDayFraction, Heightmap.Biome biome, float dt)
    {
    }

    private BiomeSector GetBiome() => new BiomeSector { Biome = Player.m_localPlayer ? Heightmap.FindBiome(Player.m_localPlayer.transform.position) : Heightmap.Biome.Meadows };

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) => new(m_biomes.Find(setup => setup.m_biome == biome.Biome)?.m_environments ?? new());

    private EnvSetup GetEnv(string name) => m_environments.Find(env => env.m_name == name);

    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_currentEnv = env;
        RenderSettings.fogDensity = env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt +
            env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt;
    }

    /// <summary>
    /// Gives a clone of a when i is below 0.5 and a clone of b otherwise (0.3 gives a, 0.6 gives
    /// b); the game blends the two setups' values by i.
    /// </summary>
    private EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float i) => i < 0.5f ? a.Clone() : b.Clone();

    public void ForceInstantEnvironmentSwitch()
    {
    }

    public Vector3 GetSunDirection() => m_sunDir;
}
