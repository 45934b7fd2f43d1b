/*
 * A postfix narrows Spellsword's weapon check to magic items. The exception is the enchanting
 * path, which calls the same patched method through IsSpellswordOnceMagic with a static flag
 * raised for the duration of the call.
 */
using System;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Lets only magic weapons count as spellswords.
internal static class SpellbladeMagicSwords
{
    // Enchanting needs the same generic rule that Spellsword itself uses.
    private static bool askingForEnchantment;

    // Calls the patched check, so the flag above can skip the magic rule.
    private static readonly Func<ItemDrop.ItemData, bool> IsSpellswordWeapon =
        AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(
            AccessTools.Method(typeof(Spellsword), "IsSpellswordWeapon"));

    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Spellsword), "IsSpellswordWeapon"),
            postfix: new HarmonyMethod(typeof(SpellbladeMagicSwords), nameof(RequireMagic)));
    }

    // Enchanting asks before the item is magic.
    internal static bool IsSpellswordOnceMagic(ItemDrop.ItemData item)
    {
        // The flag is set only for this call and cleared in finally, so an exception from the
        // check cannot leave the magic rule switched off.
        askingForEnchantment = true;
        try { return IsSpellswordWeapon(item); }
        finally { askingForEnchantment = false; }
    }

    // Outside enchanting, a spellsword must also be magic.
    private static void RequireMagic(ItemDrop.ItemData weapon, ref bool __result)
    {
        // The original result must already be true. It then survives only through the enchanting
        // flag or a non-null magic weapon, so a plain sword outside enchanting becomes false.
        __result = __result && (askingForEnchantment
            || weapon != null && weapon.IsMagic());
    }
}
