// Stand-in for the game (assembly_valheim): a ward.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsEnabled()
    {
        return m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    }

    private bool IsInside(Vector3 point, float radius)
    {
        return Vector3.Distance(transform.position, point) < m_radius + radius;
    }

    private bool IsPermitted(long playerID)
    {
        return m_nview.GetZDO().GetString(ZDOVars.s_permitted).Contains(playerID.ToString());
    }

    /// <summary>
    /// flash is ignored in this stub; in the game a blocking ward flashes its shield when flash is
    /// true.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (area.IsEnabled() && area.IsInside(point, radius) && area.m_piece.GetCreator() != player && !area.IsPermitted(player))
            {
                return false;
            }
        }
        return true;
    }
}
