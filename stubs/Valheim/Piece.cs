// Stand-in for the game (assembly_valheim): a buildable piece.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel = 1)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public bool m_canRockJade;
    public bool m_allowedInDeepSnow = true;
    public int m_comfort;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_harvest;
    public float m_harvestRadius = 5f;
    public float m_harvestRadiusMaxLevel = 10f;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private bool m_invalidPlacement;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public string FreeBuildKey()
    {
        return "FreeBuild" + m_name;
    }

    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    /// <summary>
    /// Only the flag is stored here; the game also tints the piece's renderers to show the
    /// placement is invalid.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacement = enabled;
    }

    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem && requirement.m_recover && requirement.m_amount > 0)
            {
                ItemDrop.DropItem(requirement.m_resItem.m_itemData, requirement.m_amount, transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public static List<Piece> GetAllComfortPiecesInRadius(Vector3 p, float radius)
    {
        List<Piece> pieces = new List<Piece>();
        GetAllPiecesInRadius(p, radius, pieces);
        pieces.RemoveAll(piece => piece.m_comfort <= 0);
        return pieces;
    }
}
