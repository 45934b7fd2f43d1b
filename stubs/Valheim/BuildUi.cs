// Stand-in for the game (assembly_valheim): the build menu.
using System.Collections.Generic;
using UnityEngine;

public class BuildUi : MonoBehaviour
{
    private List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    private HashSet<Piece> m_shownPieces;

    // The buttons are rebuilt when the pieces the local player can build have changed.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        HashSet<Piece> available = player && player.m_buildPieces ? player.m_buildPieces.m_availablePieces : new HashSet<Piece>();
        if (m_shownPieces != null && m_shownPieces.SetEquals(available))
        {
            return;
        }
        m_shownPieces = new HashSet<Piece>(available);
        UpdatePieceButtons();
    }

    public void UpdatePieceButtons()
    {
        foreach (BuildUiPieceButton button in m_pieceButtons)
        {
            button.UpdateRequirements();
        }
    }

    private void OnSelectPiece(Piece piece)
    {
    }
}
