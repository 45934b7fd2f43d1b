// Stand-in for the game (assembly_valheim): a button of the build menu.
using UnityEngine;

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; private set; }

    public void Setup(Piece piece)
    {
        Piece = piece;
    }

    public void UpdateRequirements()
    {
    }
}
