/*
 * When the ammo-count plugin looked up in Initialize is loaded, this patches its static CheckAmmo.
 * A prefix hides the badge for non-weapons, a transpiler makes the count total every inventory
 * stack of the ammunition, and a postfix resets the badge's scale and places its icon just left of
 * the count text. Initialize throws if the method or the count code cannot be found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix;

internal
static class AmmoCountBadge
{
    private const float IconGap = 2f;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        // Without the plugin, nothing is patched.
        if (!PluginIds.TryGet("aedenthorn.AmmoCount", out var plugin))
        {
            return;
        }

        var contribution = AccessTools.Inner(plugin.Instance.GetType(), "HotkeyBar_Update_Patch");
        var source = contribution is null ? null : AccessTools.Method(contribution, "CheckAmmo", [typeof(ItemDrop.ItemData), typeof(GameObject)]);
        if (source is null || !source.IsStatic)
        {
            throw new System.InvalidOperationException("Ammo Count's badge check moved.");
        }

        harmony.Patch(source,
            prefix: new HarmonyMethod(typeof(AmmoCountBadge), nameof(OnlyOnWeapons)),
            postfix: new HarmonyMethod(typeof(AmmoCountBadge), nameof(LayOut)),
            transpiler: new HarmonyMethod(typeof(AmmoCountBadge), nameof(CountEveryStack)));
        log.LogInfo("Ammo Count's badge shows only on weapons, counts every stack of the ammunition, and scales with its slot with the icon beside the count.");
    }

    private static bool OnlyOnWeapons(ItemDrop.ItemData __0, GameObject __1)
    {
        if (__0.IsWeapon())
        {
            return true;
        }

        __1.SetActive(false);
        return false;
    }

    private static IEnumerable<CodeInstruction> CountEveryStack(IEnumerable<CodeInstruction> instructions)
    {
        var stack = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_stack));
        var text = AccessTools.Method(typeof(int), nameof(int.ToString), System.Type.EmptyTypes);
        var code = instructions.ToList();
        // Exactly one m_stack load followed by int.ToString() must be found.
        var matches = Enumerable.Range(0, code.Count - 1).Where(index => code[index].LoadsField(stack) && code[index + 1].Calls(text)).ToList();
        if (matches.Count != 1)
        {
            throw new System.InvalidOperationException("Ammo Count's count changed.");
        }

        var index = matches[0];
        // The ItemData that the field load would read goes to Total instead, and Total's string
        // replaces ToString's result. The call becomes a Nop so that positions and labels stay
        // put.
        code[index].opcode = OpCodes.Call;
        code[index].operand = AccessTools.Method(typeof(AmmoCountBadge), nameof(Total));
        code[index + 1].opcode = OpCodes.Nop;
        code[index + 1].operand = null;
        return code;
    }

    /// <summary>
    /// Counts all stacks in the local player's inventory that share the ammo's shared name.
    /// </summary>
    private static string Total(ItemDrop.ItemData ammo) => Player.m_localPlayer.GetInventory().CountItems(ammo.m_shared.m_name, -1, false).ToString();

    private static void LayOut(GameObject __1)
    {
        if (!__1.activeSelf)
        {
            return;
        }

        if (__1.transform.localScale != Vector3.one)
        {
            __1.transform.localScale = Vector3.one;
        }
        if (__1.transform.Find("Icon") is not RectTransform icon)
        {
            return;
        }

        var text = __1.transform.Find("Text").GetComponent<TMP_Text>();
        var rect = text.rectTransform;
        // Right edge minus preferred width gives the text's left edge. With x 10, xMax 20 and
        // width 18 that is 12, so a 16-wide icon is anchored at 12 - 2 - 8 = 2.
        var x = rect.anchoredPosition.x + rect.rect.xMax - text.preferredWidth;
        var position = new Vector2(x - IconGap - icon.rect.width / 2f, icon.anchoredPosition.y);
        if (icon.anchoredPosition != position)
        {
            icon.anchoredPosition = position;
        }
    }
}
