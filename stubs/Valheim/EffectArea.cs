// Stand-in for the game (assembly_valheim): an area with an effect, such as a player base or fire.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Points are tested against a sphere around each collider's bounds, not by the physics overlap the
/// game uses.
/// </summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 4,
        Burning = 8
    }

    private static readonly List<EffectArea> s_allAreas = new();
    private static readonly List<KeyValuePair<Bounds, EffectArea>> s_BurningAreas = new();
    public Type m_type = Type.None;
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
        if ((m_type & Type.Burning) != 0 && m_collider) s_BurningAreas.Add(new KeyValuePair<Bounds, EffectArea>(m_collider.bounds, this));
    }

    private void OnEnable()
    {
        if (!s_allAreas.Contains(this)) s_allAreas.Add(this);
    }

    private void OnDisable() => s_allAreas.Remove(this);

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
        s_BurningAreas.RemoveAll(area => area.Value == this);
    }

    public static List<EffectArea> GetAllAreas() => s_allAreas;

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
            if ((area.m_type & type) != 0 && area.m_collider && Vector3.Distance(area.m_collider.bounds.center, p) <= area.m_collider.bounds.extents.magnitude + radius)
                return area;
        return null;
    }
}
