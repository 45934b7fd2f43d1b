/*
 * Rolls ammunition conservation separately for each arrow a shot uses. SpendAmmunition replaces
 * EpicLoot's ammo removal for the local player, removes only the arrows that fail their roll, and
 * records in two static fields the ammo item and whether the first arrow was saved.
 * FinishConservation, which runs in place of EpicLoot's UseAmmo postfix for that ammo, reads this
 * state, may skip the reload and always clears it.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class AmmoConservationPerArrow
    {
        private static ItemDrop.ItemData conservedAmmo;
        private static bool conservedLoadedArrow;
        private static readonly AccessTools.FieldRef<bool> SkipReload =
            AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(EpicLoot.Magic.MagicItemEffects.AmmoConservation), "skipReload"));

        [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.UseAmmoTranspilerPatch), "CustomRemoveItem")]
        private static class SpendAmmunition
        {
            private static bool Prefix(Inventory inventory, ItemDrop.ItemData item, int amount, ref bool __result)
            {
                // State is cleared first, so a call that falls back to EpicLoot's own code leaves
                // nothing for FinishConservation to act on.
                conservedAmmo = null;
                conservedLoadedArrow = false;
                Player player = Player.m_localPlayer;
                if (player == null || inventory != player.GetInventory() || item == null)
                    return true;
                float chance = Mathf.Clamp01(EpicLoot.PlayerExtensions.GetTotalActiveMagicEffectValue(player, EpicLoot.MagicEffectType.AmmoConservation, 0.01f));
                if (chance <= 0)
                    return true;
                if (EpicLoot.MagicItemEffects.MultiShot.IsTripleShotActive)
                {
                    // With multi-shot active, ammo is charged for every projectile and the
                    // multi-shot fields are reset.
                    amount *= EpicLoot.MagicItemEffects.MultiShot.ShotProjectiles;
                    EpicLoot.MagicItemEffects.MultiShot.IsTripleShotActive = false;
                    EpicLoot.MagicItemEffects.MultiShot.ShotProjectiles = 0;
                }
                int toSpend = Math.Min(amount, item.m_stack);
                int spend = 0;
                conservedAmmo = item;
                // Each arrow, up to the stack size, rolls on its own. With amount 3 and rolls of
                // saved, spent, spent, two arrows are removed and the loaded arrow counts as
                // saved.
                for (int shot = 0; shot < toSpend; shot++)
                {
                    bool conserved = UnityEngine.Random.value < chance;
                    if (shot == 0)
                        conservedLoadedArrow = conserved;
                    if (!conserved)
                        spend++;
                }
                // Reports success without removing anything when every arrow was saved.
                __result = spend == 0 || inventory.RemoveItem(item, spend);
                return false;
            }
        }

        [HarmonyPatch(typeof(EpicLoot.Magic.MagicItemEffects.AmmoConservation.AmmoConservation_Attack_UseAmmo_Patch), "Postfix")]
        private static class FinishConservation
        {
            private static bool Prefix(Attack __0, bool __1, ItemDrop.ItemData __2)
            {
                Player player = Player.m_localPlayer;
                // The shot is handled here only when it is the local player's attack with the same
                // ammo item that SpendAmmunition recorded; in that case EpicLoot's postfix is
                // skipped, and otherwise it runs.
                bool conservedHere = player != null && GameFields.AttackCharacter(__0) == player && __2 != null && __2 == conservedAmmo;
                if (__1 && conservedHere && conservedLoadedArrow)
                {
                    ItemDrop.ItemData weapon = __0.GetWeapon();
                    // The reload is skipped only when __1 is true, the loaded arrow was saved and
                    // the weapon needs reloading.
                    if (weapon != null && weapon.m_shared.m_attack.m_requiresReload)
                        SkipReload() = true;
                }
                conservedAmmo = null;
                conservedLoadedArrow = false;
                return !conservedHere;
            }
        }
    }
}
