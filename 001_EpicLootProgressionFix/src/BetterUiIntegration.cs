/*
 * Reworks another mod's level-progress method and the start screen's character label through
 * Harmony. One patch cuts that mod's single debug log statement out of the method's IL. The other
 * runs after the character list updates, and after the named mods' postfixes, to rewrap the name
 * label and stack it, then the JalsalinHome label, above the character buttons. Both throw when their
 * target is missing, so a changed dependency fails at patch time.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
    internal static class BetterUiProgressLog
    {
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("MK_BetterUI", out var plugin)) return;
            var original = AccessTools.Method(plugin.Instance.GetType().Assembly.GetType("BetterUI.Patches.XP"), "UpdateLevelProgressPercentage");
            if (original == null) throw new InvalidOperationException("BetterUI's level progress changed.");
            harmony.Patch(original, transpiler: new HarmonyMethod(typeof(BetterUiProgressLog), nameof(Transpiler)));
        }

        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            var code = instructions.ToList();
            var logger = AccessTools.Field(original.DeclaringType.Assembly.GetType("BetterUI.Main"), "log");
            var logDebug = AccessTools.Method(typeof(BepInEx.Logging.ManualLogSource), nameof(BepInEx.Logging.ManualLogSource.LogDebug));
            // The cut runs from the first load of the log field to the first LogDebug call.
            // LogDebug returns void, so removing the load, the message-building instructions and
            // the call together leaves the stack balanced.
            int start = code.FindIndex(x => x.LoadsField(logger));
            int end = code.FindIndex(x => x.Calls(logDebug));
            // There must be exactly one load and one call, in that order, and no instruction in
            // the range may carry a label, since a branch into a removed instruction would point
            // nowhere. Example: a load at index 10 and a call at 14 remove the five instructions
            // 10 to 14.
            if (logger == null || start < 0 || end <= start || code.FindLastIndex(x => x.LoadsField(logger)) != start ||
                code.FindLastIndex(x => x.Calls(logDebug)) != end || code.Skip(start).Take(end - start + 1).Any(x => x.labels.Count > 0))
                throw new InvalidOperationException("BetterUI's level progress changed; expected one debug line.");
            code.RemoveRange(start, end - start + 1);
            return code;
        }
    }

    internal static class BetterUiCharacterLayout
    {
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("MK_BetterUI", out var plugin)) return;
            // This lookup only confirms that the other mod's statistics code still exists; the
            // patch goes on the start screen. Priority.Last and the after list run this postfix
            // once both named mods have written the label.
            if (AccessTools.Method(plugin.Instance.GetType().Assembly.GetType("BetterUI.Patches.CharacterStats"), "Show") == null)
                throw new InvalidOperationException("BetterUI's character statistics moved.");
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList"), postfix: new HarmonyMethod(typeof(BetterUiCharacterLayout), nameof(Layout)) { priority = Priority.Last,
                after = new[] { "MK_BetterUI", "ezomic.valheim.jalsalin" } });
        }

        static void Layout(FejdStartup __instance)
        {
            var name = __instance.m_csName;
            if (!name || !name.gameObject.activeSelf || !name.text.Contains("\n")) return;
            var rect = name.rectTransform;
            var parent = rect.parent as RectTransform;
            if (!parent) return;

            // Put BetterUI's size-14 note on its own line.
            name.text = name.text.Replace("   <size=14>", "\n<size=14>");

            // Width is capped at 1100, with 40 units of margin on each side. A 1920-wide parent
            // gives 1100, a 900-wide one gives 820, and a parent 80 wide or less skips the layout.
            // The label's height is then measured at that width with no height limit.
            float width = Mathf.Min(1100f, parent.rect.width - 80f);
            if (width <= 0) return;
            name.textWrappingMode = TextWrappingModes.Normal;
            name.alignment = TextAlignmentOptions.Center;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            float height = name.GetPreferredValues(name.text, width, float.PositiveInfinity).y;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            // Place the label above the character arrows, or above the start button when there are none.
            float buttonsBottom = __instance.m_characterSelectScreen.GetComponentsInChildren<Button>(true)
                .Where(button => Enumerable.Range(0, button.onClick.GetPersistentEventCount()).Any(index =>
                    button.onClick.GetPersistentMethodName(index) == "OnCharacterLeft" || button.onClick.GetPersistentMethodName(index) == "OnCharacterRight"))
                .Select(button => RectTransformUtility.CalculateRelativeRectTransformBounds(parent, button.transform).max.y)
                .DefaultIfEmpty(RectTransformUtility.CalculateRelativeRectTransformBounds(parent, __instance.m_csStartButton.transform).max.y).Max() + 12f;
            // The bounds are in the parent's space, like localPosition, so adding height times
            // pivot puts the label's bottom edge at buttonsBottom. Arrows topping out at 100 give
            // 112; with height 60 and pivot 0.5, y is 142.
            rect.localPosition = new Vector3(rect.localPosition.x, buttonsBottom + height * rect.pivot.y, rect.localPosition.z);

            var jalsalin = __instance.m_characterSelectScreen.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(label => label.name == "JalsalinHome");
            if (!jalsalin) return;
            var jalsalinRect = jalsalin.rectTransform;
            jalsalin.textWrappingMode = TextWrappingModes.Normal;
            jalsalinRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            float jalsalinHeight = jalsalin.GetPreferredValues(jalsalin.text, width, float.PositiveInfinity).y;
            jalsalinRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, jalsalinHeight);
            // The JalsalinHome label gets the same width and sits 10 units above the name label's top
            // edge. Its world position comes from the name label's parent frame, so this holds
            // whatever its own parent is.
            jalsalinRect.position = parent.TransformPoint(new Vector3(rect.localPosition.x, buttonsBottom + height + 10 + jalsalinHeight * jalsalinRect.pivot.y, 0));
        }
    }
}
