// Stand-in for the game (assembly_valheim): the build menu.
using System.Collections.Generic;
using UnityEngine;

public class BuildUi : MonoBehaviour
{
    private List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();

    public void Update()
    {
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
