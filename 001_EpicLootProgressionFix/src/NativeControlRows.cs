/*
 * Adds extra key-binding rows to the keyboard settings screen by cloning the first existing row,
 * registering the clone in the settings' private key list and growing the row grid to fit. Private
 * fields of KeyboardMouseSettings are reached through Harmony field references, which read and
 * write the live object in place. Add needs the key list to be filled already, because it clones
 * entry 0. Calling it twice with the same button name adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace EpicLootProgressionFix;

internal static class NativeControlRows
{
    private static readonly AccessTools.FieldRef<KeyboardMouseSettings, List<KeySetting>> Keys =
        AccessTools.FieldRefAccess<KeyboardMouseSettings, List<KeySetting>>("m_keys");

    private static readonly AccessTools.FieldRef<KeyboardMouseSettings, int> Rows =
        AccessTools.FieldRefAccess<KeyboardMouseSettings, int>("m_keyRows");

    private static readonly AccessTools.FieldRef<KeyboardMouseSettings, Button> BottomLeft =
        AccessTools.FieldRefAccess<KeyboardMouseSettings, Button>("m_bottomLeftKeyButton");

    /// <summary>
    /// Binds the seven-argument overload of ZInput.AddButton as an open-instance delegate, so its
    /// first argument is the ZInput the call runs on.
    /// </summary>
    internal static readonly Action<ZInput, string, string, bool, bool, bool, float, float> AddButton =
        AccessTools.MethodDelegate<Action<ZInput, string, string, bool, bool, bool, float, float>>(
            AccessTools.Method(typeof(ZInput), nameof(ZInput.AddButton),
                [typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float)]));

    internal static void Add(KeyboardMouseSettings settings, string buttonName, string objectName, string label)
    {
        List<KeySetting> rows = Keys(settings);
        if (rows.Any(key => key.m_keyName == buttonName))
        {
            return;
        }

        // Throws when the list is empty. The clone is given the template's parent, so it lands in
        // the same grid.
        RectTransform template = rows[0].m_keyTransform;
        RectTransform row = UnityEngine.Object.Instantiate(template, template.parent);
        row.name = objectName;
        // Uses the row count from before the increment, matching the list index used below. For
        // example, with 12 rows the clone becomes sibling 12 and list entry 12.
        row.SetSiblingIndex(Rows(settings));
        row.Find("Label").GetComponent<TMP_Text>().text = label;

        Button button = row.GetComponentInChildren<Button>();
        button.onClick.RemoveAllListeners();

        rows.Insert(Rows(settings), new()
        {
            m_keyName = buttonName,
            m_keyTransform = row,
            m_blockedButtons = Array.Empty<KeyCode>()
        });
        // Incremented only after the insert and the sibling move, which both need the old count as
        // their index.
        Rows(settings)++;

        GridLayoutGroup grid = template.parent.GetComponent<GridLayoutGroup>();
        grid.constraint = GridLayoutGroup.Constraint.FixedRowCount;
        grid.constraintCount = Rows(settings);
        // Height is padding plus cells plus the gaps between them. For example, 20 vertical
        // padding, 13 rows of 40 and 5 spacing give 20 + 520 + 60 = 600.
        ((RectTransform)grid.transform).SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical,
            grid.padding.vertical + grid.constraintCount * grid.cellSize.y +
            (grid.constraintCount - 1) * grid.spacing.y);
        // The newly added row, now the last one, takes over as the bottom-left key button.
        BottomLeft(settings) = button;
    }
}
