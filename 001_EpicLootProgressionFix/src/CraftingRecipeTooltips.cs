/*
 * Gives the crafting plugin's recipe hover tooltips the scroll view EpicLoot's TooltipBox uses,
 * and keeps them inside the screen. Initialize finds the handler's OnHoverStart and LateUpdate,
 * its static m_current and m_tooltip fields, and the TooltipBoxPatches helpers and TooltipBox.Fit
 * by reflection. It throws if any of them is missing, then postfixes both handler methods. After a
 * hover builds the tooltip, AddScrollBox wraps it in the scroll view; on every later LateUpdate,
 * Place re-fits and moves it. Both postfixes read the same cached accessors and act only while
 * m_current is the instance being patched.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // AAA_Crafting's recipe tooltips are Valheim's own tooltip -- its view never scrolls and it can
  // overflow below the screen. EpicLoot's TooltipBox is a scroll view that is built, then sized,
  // then placed. Reuse it. Both hooks are skipped whenever the hovered panel is not this
  // handler's.
  internal static class CraftingRecipeTooltips
  {
    /// <summary>
    /// Static field of the handler, read with GetValue(null) and compared by reference with the
    /// patched instance.
    /// </summary>
    private static FieldInfo current;
    private static AccessTools.FieldRef<GameObject> window;
    private static Action<GameObject> addScrollBox;
    private static Action<GameObject> addShimmer;
    private static Func<GameObject, Component> mainBox;
    private static MethodInfo fit;
    /// <summary>
    /// Reused on every call to avoid allocating each frame: slot 0 holds the maximum size passed to
    /// Fit, and Invoke writes Fit's by-ref size back into slot 1.
    /// </summary>
    private static readonly object[] fitArguments = new object[2];

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
      // Without the crafting plugin nothing is patched and no error is raised.
      if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var plugin))
      {
        return;
      }
      var handler = plugin.Instance.GetType().Assembly.GetType("AzuAntiArthriticCrafting.Handlers.RecipeHoverTooltip");
      var tooltipBox = typeof(TooltipBoxPatches).Assembly.GetType("EpicLoot.TooltipBox");
      var onHover = handler == null ? null : AccessTools.Method(handler, "OnHoverStart", new[] { typeof(GameObject) });
      var place = handler == null ? null : AccessTools.Method(handler, "LateUpdate", Type.EmptyTypes);
      current = handler == null ? null : AccessTools.Field(handler, "m_current");
      var tooltip = handler == null ? null : AccessTools.Field(handler, "m_tooltip");
      var scrollBox = AccessTools.Method(typeof(TooltipBoxPatches), "AddScrollbar", new[] { typeof(GameObject) });
      var shimmer = AccessTools.Method(typeof(TooltipBoxPatches), "EnsureShimmer", new[] { typeof(GameObject) });
      var main = AccessTools.Method(typeof(TooltipBoxPatches), "GetMainBox", new[] { typeof(GameObject) });
      fit = tooltipBox == null ? null : AccessTools.Method(tooltipBox, "Fit", new[] { typeof(Vector2), typeof(Vector2).MakeByRefType() });
      // The field's type is checked because StaticFieldRefAccess<GameObject> needs a GameObject
      // field.
      if (onHover == null || place == null || current == null || tooltip == null || tooltip.FieldType != typeof(GameObject))
      {
        throw new InvalidOperationException("AAA_Crafting's recipe tooltip moved.");
      }
      if (scrollBox == null || shimmer == null || main == null || fit == null)
      {
        throw new InvalidOperationException("EpicLoot's tooltip scroll box moved.");
      }
      // Reads the static field on each call, so a tooltip rebuilt by a later hover is picked up.
      window = AccessTools.StaticFieldRefAccess<GameObject>(tooltip);
      addScrollBox = AccessTools.MethodDelegate<Action<GameObject>>(scrollBox);
      addShimmer = AccessTools.MethodDelegate<Action<GameObject>>(shimmer);
      mainBox = AccessTools.MethodDelegate<Func<GameObject, Component>>(main);
      harmony.Patch(onHover, postfix: new HarmonyMethod(typeof(CraftingRecipeTooltips), nameof(AddScrollBox)));
      harmony.Patch(place, postfix: new HarmonyMethod(typeof(CraftingRecipeTooltips), nameof(Place)));
      log.LogInfo("AAA_Crafting's recipe tooltips scroll and stay on screen like inventory tooltips.");
    }

    // TooltipBox's own scroll view (AddScrollbar) and its shimmer, added to the tooltip the
    // hover just built.
    private static void AddScrollBox(object __instance)
    {
      var active = window();
      // A different m_current means the tooltip belongs to another panel, so it is left alone.
      if (active == null || current.GetValue(null) != __instance)
      {
        return;
      }
      addScrollBox(active);
      addShimmer(active);
    }

    // Sizes the box with TooltipBox.Fit, then places it 20px right of the cursor, or 10px left
    // of it on the right half of the screen, and keeps it 5px inside the screen edges. Only
    // this handler's own panel is acted on.
    private static void Place(object __instance)
    {
      var active = window();
      if (active == null || !active.activeInHierarchy || current.GetValue(null) != __instance)
      {
        return;
      }
      var view = mainBox(active);
      if (view == null)
      {
        return;
      }
      // Screen pixels are divided by the view's world scale to work in its own units; a zero or
      // negative scale falls back to 1 so the division stays defined.
      var scale = view.transform.lossyScale.y;
      if (scale <= 0f)
      {
        scale = 1f;
      }
      var width = Screen.width / scale;
      var height = Screen.height / scale;
      // Example: a 1920x1080 screen at scale 1.5 gives 1280x720 units, so the limit is
      // min(MaxWidth, 1270) by min(MaxHeight, 710), and never less than 75 on either side.
      fitArguments[0] = new Vector2(Mathf.Max(Mathf.Min(TooltipBoxPatches.MaxWidth, width - 10f), 75f), Mathf.Max(Mathf.Min(TooltipBoxPatches.MaxHeight, height - 10f), 75f));
      // When Fit reports failure, the box keeps its current position.
      if (!(bool)fit.Invoke(view, fitArguments))
      {
        return;
      }
      var size = (Vector2)fitArguments[1];
      var cursor = active.transform.position / scale;
      // Example: with width 1280 and a 300-wide box, a cursor at x 900 is past the middle, so x =
      // 900 - 10 - 300 = 590; a cursor at x 100 gives x = 120.
      var x = cursor.x > width / 2f ? cursor.x - 10f - size.x : cursor.x + 20f;
      // Clamps the left edge to [5, width - 5 - size.x]; if the box is wider than that range, the
      // outer Max wins and the box starts at 5.
      x = Mathf.Max(5f, Mathf.Min(x, width - 5f - size.x));
      // y is the box's top, and the box reaches size.y below it. Example: height 720, size.y 400
      // and cursor y 200 give y = max(200, 405) = 405.
      var y = Mathf.Min(height - 5f, Mathf.Max(cursor.y, 5f + size.y));
      // Converts back to screen pixels and keeps the view's existing z.
      view.transform.position = new Vector3(x * scale, y * scale, view.transform.position.z);
    }
  }
}
