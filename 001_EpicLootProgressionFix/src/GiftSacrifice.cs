/*
 * Changes how Epic Loot's slot-adding chisel items behave: a transpiler removes CanApply's
 * minimum-rarity test, description and tooltip-hint postfixes state how many slots the item adds,
 * and the sacrifice postfix stops it yielding products. The count shown comes from Epic Loot's
 * private SlotsAddedBy for the item's chisel rarity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.Crafting;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot.ShardStones.ShardSlotChisel), "CanApply")]
internal static class GiftSlots
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo rarity = AccessTools.Field(typeof(MagicItem), nameof(MagicItem.Rarity));
        // Starting at 1 and stopping at Count-4 keeps index-1 and index+2 inside the list; the
        // rarity field load, a greater-or-equal branch and the error string two steps later must
        // all line up.
        int[] comparisons = Enumerable.Range(1, code.Count - 4)
            .Where(index => code[index - 1].LoadsField(rarity) &&
                (code[index].opcode == OpCodes.Bge || code[index].opcode == OpCodes.Bge_S) &&
                code[index + 2].opcode == OpCodes.Ldstr &&
                Equals(code[index + 2].operand, "$mod_epicloot_slotchisel_raritytoolow"))
            .ToArray();
        // Throwing aborts the patch rather than editing an unrecognised method body.
        if (comparisons.Length != 1)
            throw new System.InvalidOperationException("EpicLoot's gift rarity restriction changed; expected exactly one comparison.");

        int error = comparisons[0];
        object label = code[error].operand;
        // The branch consumed both compared values; this Pop and the inserted one consume them
        // instead, and the unconditional Br always reaches the target a high enough rarity used to
        // jump to. Editing in place keeps any labels already on this instruction.
        code[error].opcode = OpCodes.Pop;  // Leave its in-range rarity as the
        code[error].operand = null;        // apply method's fifth primitive.
        code.InsertRange(error + 1, new[]
        {
            new CodeInstruction(OpCodes.Pop),
            new CodeInstruction(OpCodes.Br, label),
        });
        return code;
    }
}

[HarmonyPatch(typeof(ItemDataExtensions), nameof(ItemDataExtensions.GetDescription))]
internal static class GiftDescription
{
    /// <summary>
    /// Bound once to the private static SlotsAddedBy; if it is missing, the throw surfaces when
    /// this class is first used.
    /// </summary>
    private static readonly System.Func<ItemRarity, int> SlotsAdded = AccessTools.MethodDelegate<System.Func<ItemRarity, int>>(
        AccessTools.Method(typeof(EpicLoot.ShardStones.ShardSlotChisel), "SlotsAddedBy") ?? throw new System.InvalidOperationException("EpicLoot's gift slot count changed."), null, true);

    internal static string Slots(ItemDrop.ItemData gift)
    {
        int count = SlotsAdded(gift.GetShardSlotChiselRarity());
        // Example: 1 gives "a shard slot", 3 gives "3 shard slots".
        return count == 1 ? "a shard slot" : count + " shard slots";
    }

    private static void Postfix(ItemDrop.ItemData itemData, ref string __result)
    {
        if (itemData.IsShardSlotChisel())
            __result = "An extremely powerful artifact, said to embed " + Slots(itemData) + " into any magic item.";
    }
}

[HarmonyPatch]
internal static class GiftHint
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(MagicTooltipContext.Gatherer, "GetSocketOpenHint");

    private static void Postfix(object __instance, ref string __result)
    {
        var item = (ItemDrop.ItemData)MagicTooltipContext.Item.GetValue(__instance);
        if (item.IsShardSlotChisel())
            __result = "<color=yellow><b>Drag onto a magic item to add " + GiftDescription.Slots(item) + "</b></color>";
    }
}

[HarmonyPatch(typeof(EnchantCostsHelper), nameof(EnchantCostsHelper.GetSacrificeProducts), new[] { typeof(ItemDrop.ItemData) })]
internal static class GiftSacrifice
{
    private static void Postfix(ItemDrop.ItemData item, ref System.Collections.Generic.List<EpicLoot.Crafting.ItemAmountConfig> __result)
    {
        // Only a non-null list is replaced, so this item hands back no products.
        if (__result != null && item.IsShardSlotChisel())
            __result = null;
    }
}
