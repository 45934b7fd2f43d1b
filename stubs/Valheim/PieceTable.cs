// Stand-in for the game (assembly_valheim): the pieces a tool can build.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
    public HashSet<Piece> m_enabledPieces = new HashSet<Piece>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>> { new List<Piece>() };

    /// <summary>
    /// The player and hideUnavailable go unused here; the game uses them to hide pieces whose
    /// requirements the player lacks.
    /// </summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_enabledPieces.Clear();
        m_availablePieces.Clear();
        m_availablePiecesByCategory[0].Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (!piece.m_enabled)
            {
                continue;
            }
            m_enabledPieces.Add(piece);
            if (noPlacementCost || knownRecipies.Contains(piece.m_name))
            {
                m_availablePieces.Add(piece);
                m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
            }
        }
    }
}
