// Stand-in for the game (assembly_valheim): a body of water with waves.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new();
    public MeshRenderer m_waterSurface;
    public bool m_useGlobalWind = true;
    public float m_surfaceOffset;

    public static List<WaterVolume> Instances => s_instances;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) =>
        transform.position.y + m_surfaceOffset + CalcWave(point, 10f, Time.time, waveFactor, waveFactor);

    public LiquidType GetLiquidType() => LiquidType.Water;

    /// <summary>
    /// Depth and bigWaveFactor are ignored here, unlike the game's wave, which uses both.
    /// </summary>
    public float CalcWave(Vector3 worldPos, float depth, float time, float waveFactor, float bigWaveFactor) =>
        Mathf.Sin(worldPos.x * 0.1f + time) * 0.5f * waveFactor;
}
