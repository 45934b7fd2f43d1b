// Stand-in for the game (assembly_valheim): a terrain shaping piece.
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public bool m_playerModifiction;
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public bool m_paintCleared = true;
    public float m_paintRadius = 2f;
    private readonly List<Heightmap> m_tempHeightmaps = new();

    private void Awake() => PokeHeightmaps();

    private void OnDestroy() => PokeHeightmaps(true);

    public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);

    public void PokeHeightmaps(bool forceDelay = false)
    {
        m_tempHeightmaps.Clear();
        Heightmap.FindHeightmap(transform.position, GetRadius() + 4f, m_tempHeightmaps);
        foreach (Heightmap heightmap in m_tempHeightmaps) heightmap.Poke(forceDelay ? 1 : 0, false);
    }
}
