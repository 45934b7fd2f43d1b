// Stand-in for the AzuAntiArthriticCrafting plug-in: the batch amount and its input box, the queue
// flags, the Max calculation, the material count and the sequential crafting bonus.
using System;
using HarmonyLib;
using TMPro;

namespace AzuAntiArthriticCrafting.Patches
{
    public static class AAACraft
    {
        // How many of the selected recipe one press of Craft makes.
        public static int amount = 1;
        public static TMP_InputField inputAmount;

        public static class InventoryGui_UpdateRecipe_AAACraft
        {
            public static bool wasCrafting;
            public static bool queueNextCraft;
        }

        // How many times the recipe can be made from the materials at hand.
        public static int CalculateMaxCraftAmount(Recipe recipe)
        {
            int max = int.MaxValue;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                    continue;
                int available = Utilities.Utilities.GetAvailableItems(requirement.m_resItem.m_itemData.m_shared.m_name);
                if (available < requirement.m_amount)
                    return 0;
                max = Math.Min(max, available / requirement.m_amount);
                if (max * requirement.m_amount > available)
                    max--;
            }
            return max == int.MaxValue ? 0 : max;
        }
    }

    // Crafting the same recipe again and again raises the crafting skill a little more each time.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class SequentialSkillBonus
    {
        public static Recipe lastRecipe;
        public static int streak;

        public static void Postfix(Player player, Recipe ___m_craftRecipe)
        {
            streak = ___m_craftRecipe != null && ___m_craftRecipe == lastRecipe ? streak + 1 : 0;
            lastRecipe = ___m_craftRecipe;
            if (streak > 0 && player != null)
                player.RaiseSkill(Skills.SkillType.Crafting, streak);
        }
    }
}

namespace AzuAntiArthriticCrafting.Utilities
{
    public static class Utilities
    {
        // The count of an item that the local player carries.
        public static int GetAvailableItems(string itemName)
        {
            return Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetInventory().CountItems(itemName);
        }

        // How many times a filter asked for the recipe list to be rebuilt.
        public static int filterChanges;

        // Asks for the recipe list to be rebuilt after a filter changed.
        public static void OnFilterChanged()
        {
            filterChanges++;
        }
    }
}

namespace AzuAntiArthriticCrafting
{
    // Redraws the Max count when the inventory changed.
    public class MaxCraftAmount
    {
        public static bool InventoryChanged;
        public static int shown;

        public void Update()
        {
            if (!InventoryChanged)
                return;
            InventoryChanged = false;
            shown++;
        }
    }
}
