/*
 * Applies only to CraftSuccessDialogs whose direct parent is the table UI. Closed records the
 * frame in which such a dialog closed. The Update prefix then skips the table's own Update in that
 * frame. When B, Escape or Tab is pressed while the table is open, the prefix closes the first
 * such dialog instead of letting the table act. On Show, a transparent button is placed behind the
 * dialog, and clicking it closes the dialog.
 */
namespace EpicLootProgressionFix;

/// <summary>
/// The result dialog of the enchanting table closes on the keyboard or gamepad close input before
/// the table itself sees that input, and a click outside its bounds closes it too.
/// </summary>
[HarmonyPatch]
internal static class EnchantingResultDialog
{
    /// <summary>
    /// Starts at -1 so that no frame matches before any dialog has closed.
    /// </summary>
    static int closedFrame = -1;
    const string OutsideName = "ProgressionFixOutsideClick";

    static bool OnTable(CraftSuccessDialog dialog) => EnchantingTableUI.instance != null &&
        dialog.transform.parent == EnchantingTableUI.instance.transform;

    [HarmonyPatch(typeof(CraftSuccessDialog), nameof(CraftSuccessDialog.Close)), HarmonyPostfix]
    static void Closed(CraftSuccessDialog __instance)
    {
        if (OnTable(__instance)) closedFrame = Time.frameCount;
    }

    [HarmonyPatch(typeof(EnchantingTableUI), nameof(EnchantingTableUI.Update)), HarmonyPrefix]
    static bool CloseWindowFirst(EnchantingTableUI __instance)
    {
        // In the frame a dialog closed, the table must not act on the same close input.
        if (closedFrame == Time.frameCount) return false;
        if (__instance.Root == null || !__instance.Root.activeSelf ||
                !(ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape) ||
                ZInput.GetKeyDown(KeyCode.Tab))) return true;
        foreach (var dialog in __instance.GetComponentsInChildren<CraftSuccessDialog>())
        {
            if (!OnTable(dialog)) continue;
            dialog.Close();
            // Returning false skips the table's Update for this frame, so the same key press does
            // not also close the table.
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(CraftSuccessDialog), nameof(CraftSuccessDialog.Show)), HarmonyPostfix]
    static void CloseOnOutsideClick(CraftSuccessDialog __instance)
    {
        // The name check keeps a second click catcher from being added when the same dialog is
        // shown again.
        if (!OnTable(__instance) || __instance.transform.Find(OutsideName) != null) return;
        var obj = new GameObject(OutsideName, typeof(RectTransform), typeof(Image), typeof(Button));
        var rect = (RectTransform)obj.transform;
        rect.SetParent(__instance.transform, false);
        // Behind the dialog, so its OK and Upgrade controls still receive their own clicks.
        rect.SetAsFirstSibling();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        // A very large square centred on the dialog, so clicks well beyond its edges still land on
        // the catcher.
        rect.sizeDelta = new Vector2(20000, 20000);
        // Fully transparent, yet the Image is still a raycast target, so clicks on it register.
        obj.GetComponent<Image>().color = new Color32(0, 0, 0, 0);
        var button = obj.GetComponent<Button>();
        button.transition = Selectable.Transition.None;
        // With no transition and no navigation, a gamepad cannot select or highlight the catcher.
        button.navigation = new() { mode = Navigation.Mode.None };
        button.onClick.AddListener(__instance.Close);
    }
}
