/*
 * Enlarges the container panel for chests whose grid would not fit the vanilla window, then lays
 * out and navigates that grid in the shown shape. Each container UpdateGui ends in Layout's
 * postfix. It asks Shape for a column and row count, and Grow resizes, scales and shifts the panel
 * before the cells are placed. Shown and Stored translate between inventory cells and on-screen
 * cells by their row-major index, and Controller, IntoWardrobe and OutOfWardrobe use them for
 * gamepad moves. The static fields hold the one grid currently shaped and the panel's original
 * geometry. Restore puts both back when the shape no longer applies or the window closes.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
  internal static class ContainerWindowLayout
  {
    private const string Wardrobe = "piece_chest_warderobe";
    private const int VisibleColumns = 8;
    private const int VisibleRows = 4;
    /// <summary>
    /// Up to MaxColumns by MaxRows cells are shown, while anything within VisibleColumns by
    /// VisibleRows already fits vanilla's window and is left alone.
    /// </summary>
    private const int MaxColumns = 10;
    private const int MaxRows = 5;
    private const float Margin = 8f;

    /// <summary>
    /// Accessors for private game fields and for SetActiveGroup, resolved once when the class is
    /// first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> PlayerGrid =
        AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_playerGrid");
    private static readonly AccessTools.FieldRef<InventoryGui, int> ActiveGroup =
        AccessTools.FieldRefAccess<InventoryGui, int>("m_activeGroup");
    private static readonly Action<InventoryGui, int, bool> SetActiveGroup =
        AccessTools.MethodDelegate<Action<InventoryGui, int, bool>>(
            AccessTools.Method(typeof(InventoryGui), "SetActiveGroup",
                new Type[] { typeof(int), typeof(bool) }));
    private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory =
        AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    private static readonly AccessTools.FieldRef<InventoryGrid, Vector2i> Selected =
        AccessTools.FieldRefAccess<InventoryGrid, Vector2i>("m_selected");
    private static readonly AccessTools.FieldRef<InventoryGrid, bool> JumpToNext =
        AccessTools.FieldRefAccess<InventoryGrid, bool>("jumpToNextContainer");

    /// <summary>
    /// Original anchored positions of centre-anchored panel children, recorded the first time Grow
    /// moves each one, so Restore can return them exactly.
    /// </summary>
    private static readonly Dictionary<RectTransform, Vector2> Moved = new Dictionary<RectTransform, Vector2>();

    /// <summary>
    /// The grid currently shaped and its shown size. reshaped is true when the shown width differs
    /// from the stored width, which is when cell order changes and the navigation patches take
    /// over. laidOut is the first element last positioned, and it reveals a rebuilt element list.
    /// </summary>
    private static InventoryGrid shaped;
    private static int columns, rows;
    private static bool reshaped;
    private static InventoryElement laidOut;

    /// <summary>
    /// The panel and its size and position from before growing, plus the extra size added to it.
    /// </summary>
    private static RectTransform panel;
    private static Vector2 panelSize, panelPosition, growth;

    // Decide the shape shown for the open container's grid; false leaves vanilla's layout.
    private static bool Shape(InventoryGui gui, Inventory inventory, out int shownColumns, out int shownRows)
    {
      // The out values are zero whenever false is returned.
      shownColumns = shownRows = 0;
      var container = GameFields.CurrentContainer(gui);
      // Only the inventory of the container currently open in this window is shaped; any other
      // inventory gives false.
      if (!container || inventory == null || container.GetInventory() != inventory) return false;

      int width = inventory.GetWidth();
      int height = inventory.GetHeight();

      // A 50-cell Wardrobe, MaxColumns times MaxRows, is always shown as MaxColumns by MaxRows
      // whatever its stored width, so its cells may be reordered.
      if (width * height == 50 && Utils.GetPrefabName(container.gameObject) == Wardrobe)
      {
        shownColumns = MaxColumns; shownRows = MaxRows;
        return true;
      }
      // Other inventories keep their own shape, and only when it exceeds the visible area yet fits
      // the maximum; for example 9 by 4 is shaped, while 8 by 4 and 11 by 4 are left to vanilla.
      if (width > MaxColumns || height > MaxRows || (width <= VisibleColumns && height <= VisibleRows)) return false;

      shownColumns = width; shownRows = height;
      return true;
    }

    /// <summary>
    /// Shown maps a stored cell to the shown grid through its row-major index. With stored width 5
    /// and 10 shown columns, (3,1) has index 8 and shows at (8,0); Stored is the inverse and takes
    /// (8,0) back to (3,1). When the width equals columns, both mappings are identity.
    /// </summary>
    private static Vector2i Shown(Vector2i cell, int width) =>
        new Vector2i((cell.y * width + cell.x) % columns, (cell.y * width + cell.x) / columns);
    private static Vector2i Stored(Vector2i shown, int width) =>
        new Vector2i((shown.y * columns + shown.x) % width, (shown.y * columns + shown.x) / width);

    // Grow the container panel to fit the cells shown.
    private static void Grow(InventoryGui gui, InventoryGrid grid, int shownColumns, int shownRows, bool reorder)
    {
      // Geometry is captured again only when the grid or shape changes. Restore runs first so the
      // captured size and position are vanilla's and not an earlier growth.
      if (shaped != grid || columns != shownColumns || rows != shownRows)
      {
        Restore();

        panel = gui.m_container;
        panelSize = panel.sizeDelta;
        panelPosition = panel.anchoredPosition;

        // Growth is the number of cells the grid's viewport cannot hold, times the cell spacing.
        // For example, a viewport fitting 8 columns with 10 shown grows by 2 spaces; it never goes
        // negative.
        var viewport = ((RectTransform)grid.transform).rect.size;
        float space = grid.m_elementSpace;
        growth = new Vector2(
            Mathf.Max(0f, shownColumns - Mathf.Floor(viewport.x / space)),
            Mathf.Max(0f, shownRows - Mathf.Floor(viewport.y / space))) * space;

        shaped = grid; columns = shownColumns; rows = shownRows; reshaped = reorder; laidOut = null;
      }

      // Size, scale and position are compared and reapplied on every call, so a value changed
      // elsewhere is corrected on the next update.
      Vector2 grown = panelSize + growth;
      if (panel.sizeDelta != grown) panel.sizeDelta = grown;

      // Keep the grown panel on screen by scaling it down, and shift it by the growth.
      var corners = new Vector3[4];
      panel.GetWorldCorners(corners);
      float scaleY = panel.parent.lossyScale.y;
      float height = panel.rect.height;
      // Scale is the panel's top-corner height above the world origin, less the margin, divided by
      // its world height, held between half and full size; with parent scale 1, a top at 700,
      // margin 8 and height 800 give 0.865.
      float scale = Mathf.Clamp((corners[1].y - Margin * scaleY) / (height * scaleY), 0.5f, 1f);
      if (!Mathf.Approximately(panel.localScale.x, scale)) panel.localScale = new Vector3(scale, scale, 1);

      // With pivot height p, shifting by (p-1) times the growth and back by the scaled-away height
      // keeps the top edge where vanilla placed it. A top pivot needs no shift, and a centred
      // pivot moves down half the growth and up half the shrink.
      float bottom = panel.pivot.y - 1;
      Vector2 position = panelPosition + new Vector2(0, bottom * growth.y - bottom * height * (1 - scale));
      if (panel.anchoredPosition != position) panel.anchoredPosition = position;

      // Centre-anchored children move outward by half the growth.
      foreach (RectTransform child in panel)
      {
        // Only children anchored at a single centre point are moved; the others are anchored to
        // edges and follow the resized panel.
        if (child.anchorMin != new Vector2(0.5f, 0.5f) || child.anchorMax != child.anchorMin) continue;
        // The first position seen is kept as the start, so repeated calls never add the growth
        // twice.
        if (!Moved.TryGetValue(child, out Vector2 start)) Moved[child] = start = child.anchoredPosition;
        // Moving up by half the growth keeps the child's distance from the fixed top edge, and
        // half the width growth pushes it toward its own side; a child at x 0 stays centred.
        Vector2 target = start + new Vector2(Math.Sign(start.x) * growth.x / 2f, growth.y / 2f);
        if (child.anchoredPosition != target) child.anchoredPosition = target;
      }
    }

    // Undo exactly what was moved, and return the grid to the inventory's own shape.
    private static void Restore()
    {
      // panel is null before any growth, so in that case only the moved children and the grid are
      // reset.
      if (panel)
      {
        panel.sizeDelta = panelSize;
        panel.anchoredPosition = panelPosition;
        panel.localScale = Vector3.one;
      }
      foreach (KeyValuePair<RectTransform, Vector2> child in Moved)
        if (child.Key) child.Key.anchoredPosition = child.Value;
      Moved.Clear();

      // Vanilla's layout skips the rebuild when the width is unchanged, though it placed the cells for its own.
      if (shaped) AccessTools.FieldRefAccess<InventoryGrid, int>("m_width")(shaped) = -1;

      // Clearing shaped lets the next Grow capture fresh geometry and switches the navigation
      // patches off.
      shaped = null; columns = rows = 0; reshaped = false; laidOut = null; panel = null;
    }

    // Gamepad navigation over the shown shape rather than the stored one.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGamepad))]
    private static class Controller
    {
      /// <summary>
      /// Runs only for the reordered shaped grid while its group is active and a gamepad alone is
      /// in use; in every other case it returns true and vanilla handles input.
      /// </summary>
      private static bool Prefix(InventoryGrid __instance)
      {
        if (__instance != shaped || !reshaped || !__instance.m_uiGroup.IsActive ||
            Console.IsVisible() || ZInput.IsTouchActive() || !ZInput.IsExclusiveGamepadActive()) return true;

        int width = GridInventory(__instance).GetWidth();
        ref Vector2i selectedRef = ref Selected(__instance);
        ref bool jump = ref JumpToNext(__instance);
        Vector2i selected = selectedRef;
        // Moves are made in shown coordinates and clamped to the shown columns and rows.
        Vector2i move = Shown(selected, width);

        if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) move.x = Math.Max(0, move.x - 1);
        if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) move.x = Math.Min(columns - 1, move.x + 1);
        if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
        {
          // On the top shown row, Up leaves for the upper grid only when jump is armed; otherwise
          // the whole update ends without moving.
          if (move.y == 0)
          {
            if (!jump) return false;
            __instance.OnMoveToUpperInventoryGrid?.Invoke(move);
          }
          else { move.y--; jump = false; }
        }
        // jump is armed again only once Up is released while on the first two rows, so a held
        // button cannot carry the cursor straight out of the grid.
        if (!ZInput.GetButton("JoyDPadUp") && !ZInput.GetButton("JoyLStickUp") && move.y - 1 <= 0) jump = true;
        if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
        {
          if (move.y == rows - 1)
          {
            if (!jump) return false;
            __instance.OnMoveToLowerInventoryGrid?.Invoke(move);
          }
          else { move.y++; jump = false; }
        }

        // The new shown cell is written back to the grid's m_selected in stored coordinates.
        var next = selectedRef = Stored(move, width);
        if (next != selected)
        {
          // A change of cell also moves UI focus and scrolling to the new element.
          var element = __instance.GetGamepadSelectedElement();
          element.GetComponent<Selectable>().Select();
          __instance.m_ensureVisible?.CenterOnItem(element);
        }
        // Down is armed again in the same way, on the last two shown rows.
        if (!ZInput.GetButton("JoyDPadDown") && !ZInput.GetButton("JoyLStickDown") && move.y + 1 >= rows - 1) jump = true;

        // The A and X actions receive the stored cell: the right trigger drops and the left
        // trigger splits or moves, while plain A selects and plain X right-clicks.
        if (ZInput.GetButtonDown("JoyButtonA"))
        {
          var modifier = ZInput.GetButton("JoyRTrigger") ? InventoryGrid.Modifier.Drop
              : ZInput.GetButton("JoyLTrigger") ? InventoryGrid.Modifier.Split : InventoryGrid.Modifier.Select;
          __instance.m_onSelected(__instance, __instance.GetGamepadSelectedItem(), next, modifier);
        }
        if (ZInput.GetButtonDown("JoyButtonX"))
        {
          var item = __instance.GetGamepadSelectedItem();
          if (ZInput.GetButton("JoyLTrigger")) __instance.m_onSelected(__instance, item, next, InventoryGrid.Modifier.Move);
          else __instance.m_onRightClick(__instance, item, next);
        }
        // Vanilla's update is skipped so the cursor is not moved a second time in stored
        // coordinates.
        return false;
      }
    }

    // Lay out the shaped container grid, and size the player's bag.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    private static class Layout
    {
      /// <summary>
      /// Routes UpdateGui's call to SetSizeWithCurrentAnchors through SetGridSize, so the grid
      /// heights can be decided there.
      /// </summary>
      private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
          Transpilers.CallInstead(instructions,
              instruction => instruction.Calls(AccessTools.Method(typeof(RectTransform), nameof(RectTransform.SetSizeWithCurrentAnchors))),
              AccessTools.Method(typeof(Layout), nameof(SetGridSize)), 1, "The inventory grid's sizing changed.");

      // The shaped grid keeps the height set in Postfix; the player's grid shows only its visible rows.
      private static void SetGridSize(RectTransform root, RectTransform.Axis axis, float size)
      {
        // Shape is asked again, so the height is left alone only while the shaped grid still
        // qualifies.
        if (axis == RectTransform.Axis.Vertical && shaped && root == shaped.m_gridRoot &&
            InventoryGui.instance && Shape(InventoryGui.instance, GridInventory(shaped), out _, out _)) return;

        else if (EquipmentAndQuickSlots.FinalBagHeight && axis == RectTransform.Axis.Vertical &&
            EquipmentAndQuickSlots.VisibleRows != null && InventoryGui.instance &&
            root == InventoryGui.instance.m_playerGrid.m_gridRoot && Player.m_localPlayer != null)
          size = EquipmentAndQuickSlots.VisibleRows() * InventoryGui.instance.m_playerGrid.m_elementSpace;

        // In all other cases the size passes through unchanged. For example, a player bag with 4
        // visible rows and spacing 70 gets a height of 280.
        root.SetSizeWithCurrentAnchors(axis, size);
      }

      private static void Postfix(InventoryGrid __instance)
      {
        var gui = InventoryGui.instance;
        // Only the open container's grid is handled here; the player's grid is sized by
        // SetGridSize alone.
        if (!gui || __instance != GameFields.ContainerGrid(gui)) return;

        var inventory = GridInventory(__instance);
        if (!Shape(gui, inventory, out int shownColumns, out int shownRows))
        {
          // A grid that stops qualifying gets its panel and layout back.
          if (shaped == __instance) Restore();
          return;
        }

        // Reordering is on exactly when the shown width differs from the stored width.
        Grow(gui, __instance, shownColumns, shownRows, shownColumns != inventory.GetWidth());

        var elements = Elements(__instance);
        // Cells are placed once the element list matches the shown cell count, and again whenever
        // a rebuilt list has a new first element.
        if (elements.Count == columns * rows && elements[0] != laidOut)
        {
          float space = __instance.m_elementSpace;
          // The rows are centred in the grid's width, so width 700 with 10 columns and spacing 70
          // starts at x 0, and each row steps down by the spacing.
          var startPos = new Vector2(((RectTransform)__instance.transform).rect.width / 2 - columns * space / 2, 0);
          for (int i = 0; i < elements.Count; i++)
            ((RectTransform)elements[i].transform).anchoredPosition = startPos + new Vector2(i % columns * space, -(i / columns) * space);
          laidOut = elements[0];
        }

        var root = __instance.m_gridRoot;
        // Keeps the root exactly rows times spacing tall, since SetGridSize leaves this height
        // alone.
        if (!Mathf.Approximately(root.rect.height, rows * __instance.m_elementSpace))
          root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * __instance.m_elementSpace);
      }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class Close
    {
      /// <summary>
      /// Closing the window undoes the growth of any shaped grid.
      /// </summary>
      private static void Postfix() { if (shaped) Restore(); }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.MoveToLowerInventoryGrid))]
    private static class IntoWardrobe
    {
      /// <summary>
      /// Entering the reordered container from above lands on its top shown row, at the previous
      /// column clamped to the shown columns and converted to a stored cell. For example, column 9
      /// in a 10-column shown grid of stored width 5 selects (4,1).
      /// </summary>
      private static bool Prefix(InventoryGui __instance, Vector2i previousGridPosition)
      {
        var grid = GameFields.ContainerGrid(__instance);
        if (grid != shaped || shaped == null || !reshaped) return true;
        // With the group inactive or no container open, the move is swallowed and not passed on to
        // vanilla.
        if (!__instance.m_inventoryGroup.IsActive || !__instance.IsContainerOpen()) return false;

        grid.SetGamepadSelection(Stored(new Vector2i(Mathf.Clamp(previousGridPosition.x, 0, columns - 1), 0),
            GridInventory(grid).GetWidth()));
        SetActiveGroup(__instance, ActiveGroup(__instance) - 1, true);
        return false;
      }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.MoveToUpperInventoryGrid))]
    private static class OutOfWardrobe
    {
      /// <summary>
      /// Leaving upward keeps the player grid's current row and takes only the column, clamped to
      /// the player inventory's width; the active group index then rises by one.
      /// </summary>
      private static bool Prefix(InventoryGui __instance, Vector2i previousGridPosition)
      {
        if (GameFields.ContainerGrid(__instance) != shaped || shaped == null || !reshaped) return true;
        if (!__instance.m_inventoryGroup.IsActive) return false;

        var grid = PlayerGrid(__instance);
        int width = GridInventory(grid).GetWidth();
        var position = Selected(grid);
        position.x = Mathf.Clamp(previousGridPosition.x, 0, width - 1);
        grid.SetGamepadSelection(position);
        SetActiveGroup(__instance, ActiveGroup(__instance) + 1, true);
        return false;
      }
    }
  }
}
