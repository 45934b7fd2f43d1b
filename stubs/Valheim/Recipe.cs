// Stand-in for the game (assembly_valheim): a crafting recipe.
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>
    /// This stub ignores m_qualityResultAmountMultiplier, which the game uses to add output for a
    /// higher-quality single ingredient.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        if (m_requireOnlyOneIngredient && m_resources.Length > 0 && Player.m_localPlayer)
        {
            Piece.Requirement requirement = m_resources[0];
            singleReqItem = Player.m_localPlayer.GetInventory().GetItem(requirement.m_resItem.m_itemData.m_shared.m_name);
            need = requirement.GetAmount(quality) * craftMultiplier;
        }
        return m_amount * craftMultiplier;
    }
}
