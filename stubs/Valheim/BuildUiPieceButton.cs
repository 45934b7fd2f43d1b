// Stand-in for the game (assembly_valheim): a button of the build menu.
using UnityEngine;

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; private set; }

    public void Setup(Piece piece)
    {
        Piece = piece;
    }

    // Whether the local player carries what the piece costs.
    public bool m_canBuild;

    public void UpdateRequirements()
    {
        Player player = Player.m_localPlayer;
        m_canBuild = player && Piece && (player.NoCostCheat() || System.Array.TrueForAll(Piece.m_resources, resource => resource.m_resItem == null || player.GetInventory().CountItems(resource.m_resItem.m_itemData.m_shared.m_name) >= resource.m_amount));
    }
}
