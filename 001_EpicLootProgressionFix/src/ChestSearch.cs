/*
 * Filters a chest's grid by typed text. A text field, built each time the inventory window wakes,
 * turns its input into folded search words kept in static state. A postfix on the grid's redraw
 * then dims cells whose items miss any word and outlines cells whose items contain all of them.
 * Each item's searchable text comes from its localized names, magic effects and set names, with
 * tags removed and folded the same way as the typed words, so matching is a plain substring test.
 * While the field has focus, and for one frame after Enter or Escape leaves it, key, button and
 * text queries report nothing unless the input is bound to the mouse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using EpicLoot;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

internal static class ChestSearch
{
  private const string FieldName = "ProgressionFixChestSearch";

  private const string OutlineName = "ProgressionFixChestSearchMatch";

  private static readonly Color OutlineColor = Color.white;

  /// <summary>
  /// Removes anything between angle brackets, so rich-text markup in names and effect texts never
  /// matches a typed word.
  /// </summary>
  private static readonly Regex Tags = new Regex("<[^>]*>");
  /// <summary>
  /// Removes brace-enclosed format slots from set bonus texts and keeps only their fixed wording.
  /// </summary>
  private static readonly Regex Placeholders = new Regex("\\{[^}]*\\}");

  /// <summary>
  /// Reads the grid's private cell list, which Draw walks.
  /// </summary>
  private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

  private const string ClearName = "ProgressionFixChestSearchClear";

  private const float DimmedAlpha = 0.25f;
  private const float OutlineWidth = 3f;
  /// <summary>
  /// Typed words after folding and splitting. When this is empty, no filter applies.
  /// </summary>
  private static string[] words = Array.Empty<string>();
  /// <summary>
  /// The words joined by single spaces. Highlight compares this with shownQuery, so extra spaces in
  /// the field never force a redraw.
  /// </summary>
  private static string query = "";

  private static TMP_InputField field;

  /// <summary>
  /// Frame on which Enter or Escape last left the field. The start value of -10 keeps Typing false
  /// from the first frame, because the difference is always above 1.
  /// </summary>
  private static int keyLeftFrame = -10;

  internal static TMP_InputField Field => @field;

  internal static bool Typing
  {
    // True while the field has focus, and also on the frame it was left plus the next one. If it
    // is left at frame 100, frames 100 and 101 still count and frame 102 does not, so the key that
    // left the field is held back from the game.
    get
    {
      return ((UnityEngine.Object)@field != (UnityEngine.Object)null && (@field.isFocused || !(Time.frameCount - keyLeftFrame > 1)));
    }
  }

  /// <summary>
  /// The shown fields record the state of the last Draw. Highlight redraws only when one of them
  /// changes.
  /// </summary>
  private static int shownRevision = -1;

  private static string shownQuery = "";

  private static Inventory shownInventory;

  private static InventoryElement shownFirst;

  private static int shownElements;

  /// <summary>
  /// Holds, for each grid cell, the CanvasGroup used for dimming and the outline object. Either
  /// part may be null until it is first needed.
  /// </summary>
  private static readonly Dictionary<InventoryElement, (CanvasGroup, GameObject)> Cells = new Dictionary<InventoryElement, (CanvasGroup, GameObject)>();

  /// <summary>
  /// When true, a part is added to a cell only when that cell first needs dimming or an outline.
  /// When false, both parts are added to every cell the filter visits.
  /// </summary>
  internal static bool Lean = true;

  [HarmonyPatch(typeof(InventoryGui), "Awake")]
  private static class CreateField
  {
    /// <summary>
    /// Low Harmony priority, so this postfix runs after default-priority postfixes on Awake.
    /// </summary>
    [HarmonyPriority(200)]
    private static void Postfix(InventoryGui __instance)
    {
      Create(__instance);
    }
  }

  private static void Create(InventoryGui gui)
  {
    // Resets all shared state because the window and its cells are new. Old Cells entries and
    // shown values would point at the previous objects.
    words = Array.Empty<string>();
    query = (shownQuery = "");
    shownInventory = null;
    shownFirst = null;
    shownRevision = -1;
    keyLeftFrame = -10;
    Cells.Clear();
    RectTransform rectTransform = gui.m_container;
    TMP_Text template = ((Component)gui.m_takeAllButton).GetComponentInChildren<TMP_Text>(true);
    GameObject gameObject = new GameObject("ProgressionFixChestSearch", new Type[2]
    {
      typeof(RectTransform),
      typeof(Image)
    });
    RectTransform component = (RectTransform)gameObject.transform;
    ((Transform)component).SetParent((Transform)rectTransform, false);
    // Anchored at the container's top-right corner with a top-left pivot, so the box sits 10 units
    // right of and 10 units below that corner.
    component.anchorMax = (component.anchorMin = new Vector2(1f, 1f));
    component.pivot = new Vector2(0f, 1f);
    component.anchoredPosition = new Vector2(10f, -10f);
    component.sizeDelta = new Vector2(240f, 36f);
    Image component2 = gameObject.GetComponent<Image>();
    Image component3 = ((Component)gui.m_takeAllButton).GetComponent<Image>();
    if ((bool)(UnityEngine.Object)component3)
    {
      component2.sprite = component3.sprite;
      component2.type = Image.Type.Sliced;
    }
    ((Graphic)component2).color = new Color(0.6f, 0.6f, 0.6f, 1f);
    GameObject gameObject2 = new GameObject("Text Area", new Type[2]
    {
      typeof(RectTransform),
      typeof(RectMask2D)
    });
    RectTransform areaRect = (RectTransform)gameObject2.transform;
    ((Transform)areaRect).SetParent((Transform)component, false);
    areaRect.anchorMin = Vector2.zero;
    areaRect.anchorMax = Vector2.one;
    areaRect.offsetMin = new Vector2(10f, 2f);
    // Leaves 34 units on the right so typed text stops short of the clear button.
    areaRect.offsetMax = new Vector2(-34f, -2f);
    TextMeshProUGUI textMeshProUGUI = Copy("Placeholder", new Color(1f, 1f, 1f, 0.4f));
    textMeshProUGUI.text = "Search";
    textMeshProUGUI.fontStyle = FontStyles.Italic;
    TextMeshProUGUI text = Copy("Text", Color.white);
    field = gameObject.AddComponent<TMP_InputField>();
    field.textViewport = areaRect;
    field.textComponent = text;
    field.placeholder = (Graphic)(object)textMeshProUGUI;
    field.lineType = TMP_InputField.LineType.SingleLine;
    field.richText = false;
    field.characterLimit = 40;
    ((Selectable)field).targetGraphic = (Graphic)component2;
    field.caretColor = Color.white;
    field.customCaretColor = true;
    field.selectionColor = new Color(1f, 1f, 1f, 0.3f);
    // Escape keeps the typed text, so the filter stays active after leaving the field.
    field.restoreOriginalTextOnEscape = false;
    ((Selectable)field).navigation = new Navigation
    {
      mode = Navigation.Mode.None
    };
    ((UnityEvent<string>)(object)field.onValueChanged).AddListener((UnityAction<string>)Search);
    ((UnityEvent<string>)(object)field.onSubmit).AddListener((UnityAction<string>)delegate
    {
      // Recording the frame keeps Typing true for this frame and the next, so the Enter that
      // submitted is not also read by the game.
      keyLeftFrame = Time.frameCount;
      Unselect();
    });
    ((UnityEvent<string>)(object)field.onEndEdit).AddListener((UnityAction<string>)delegate
    {
      // Only a cancel is handled here. Other ways of ending the edit leave keyLeftFrame unchanged.
      if (field.wasCanceled)
      {
        keyLeftFrame = Time.frameCount;
        Unselect();
      }
    });
    GameObject clear = new GameObject("ProgressionFixChestSearchClear", new Type[3]
    {
      typeof(RectTransform),
      typeof(Image),
      typeof(Button)
    });
    RectTransform component4 = (RectTransform)clear.transform;
    ((Transform)component4).SetParent((Transform)rectTransform, false);
    component4.anchorMax = (component4.anchorMin = new Vector2(1f, 1f));
    component4.pivot = new Vector2(1f, 0.5f);
    // Puts the button's right edge 4 units inside the field's right edge and centres it
    // vertically. With the field at (10, -10) and size 240×36, the button lands at (246, -28).
    component4.anchoredPosition = new Vector2(component.anchoredPosition.x + component.sizeDelta.x - 4f, component.anchoredPosition.y - component.sizeDelta.y / 2f);
    component4.sizeDelta = new Vector2(26f, 26f);
    Image component5 = clear.GetComponent<Image>();
    if ((bool)(UnityEngine.Object)component3)
    {
      component5.sprite = component3.sprite;
      component5.type = Image.Type.Sliced;
      ((Graphic)component5).color = ((Graphic)component3).color;
    }
    TextMeshProUGUI textMeshProUGUI2 = new GameObject("Text", new Type[1]
    {
      typeof(RectTransform)
    }).AddComponent<TextMeshProUGUI>();
    RectTransform rectTransform2 = ((TMP_Text)textMeshProUGUI2).rectTransform;
    ((Transform)rectTransform2).SetParent((Transform)component4, false);
    rectTransform2.anchorMin = Vector2.zero;
    rectTransform2.anchorMax = Vector2.one;
    rectTransform2.offsetMax = (rectTransform2.offsetMin = Vector2.zero);
    ((TMP_Text)textMeshProUGUI2).font = template.font;
    ((TMP_Text)textMeshProUGUI2).fontSharedMaterial = template.fontSharedMaterial;
    ((TMP_Text)textMeshProUGUI2).fontSize = 18f;
    ((TMP_Text)textMeshProUGUI2).alignment = TextAlignmentOptions.Center;
    ((Graphic)textMeshProUGUI2).color = ((Graphic)template).color;
    ((Graphic)textMeshProUGUI2).raycastTarget = false;
    ((TMP_Text)textMeshProUGUI2).text = "X";
    Button component6 = clear.GetComponent<Button>();
    ((Selectable)component6).targetGraphic = (Graphic)(object)component5;
    ((Selectable)component6).transition = ((Selectable)gui.m_takeAllButton).transition;
    ((Selectable)component6).colors = ((Selectable)gui.m_takeAllButton).colors;
    ((Selectable)component6).spriteState = ((Selectable)gui.m_takeAllButton).spriteState;
    ((Selectable)component6).navigation = new Navigation
    {
      mode = Navigation.Mode.None
    };
    ((UnityEvent)component6.onClick).AddListener((UnityAction)delegate
    {
      // Setting the text fires onValueChanged. That clears the words through Search and hides this
      // button.
      field.text = "";
      EventSystem current = EventSystem.current;
      // Takes the selection off the button so it does not keep focus after a click.
      if ((bool)(UnityEngine.Object)current && (UnityEngine.Object)current.currentSelectedGameObject == (UnityEngine.Object)clear)
      {
        current.SetSelectedGameObject(null);
      }
    });
    ((UnityEvent<string>)(object)field.onValueChanged).AddListener((UnityAction<string>)delegate (string typed)
    {
      clear.SetActive((typed.Length > 0));
    });
    clear.SetActive(false);
    // Builds a text child stretched over the text area, using the font and material of the
    // take-all button's label.
    TextMeshProUGUI Copy(string name, Color color)
    {
      TextMeshProUGUI result = new GameObject(name, new Type[1]
      {
        typeof(RectTransform)
      }).AddComponent<TextMeshProUGUI>();
      RectTransform rectTransform3 = ((TMP_Text)result).rectTransform;
      ((Transform)rectTransform3).SetParent((Transform)areaRect, false);
      rectTransform3.anchorMin = Vector2.zero;
      rectTransform3.anchorMax = Vector2.one;
      rectTransform3.offsetMin = (rectTransform3.offsetMax = Vector2.zero);
      ((TMP_Text)result).font = template.font;
      ((TMP_Text)result).fontSharedMaterial = template.fontSharedMaterial;
      ((TMP_Text)result).fontSize = 20f;
      ((TMP_Text)result).textWrappingMode = TextWrappingModes.NoWrap;
      ((TMP_Text)result).alignment = TextAlignmentOptions.MidlineLeft;
      ((Graphic)result).color = color;
      ((Graphic)result).raycastTarget = false;
      ((TMP_Text)result).richText = false;
      return result;
    }
  }

  [HarmonyPatch(typeof(InventoryGui), "Hide")]
  private static class LeaveOnClose
  {
    private static void Postfix()
    {
      // Returns early when the field was never created or has been destroyed.
      if (!(bool)(UnityEngine.Object)field)
      {
        return;
      }
      if (field.isFocused)
      {
        // Ends editing, so Typing stops counting focus once the window is hidden.
        field.DeactivateInputField();
      }
      Unselect();
    }
  }

  /// <summary>
  /// Clears the event system's selection only when the field holds it, and leaves any other
  /// selection alone.
  /// </summary>
  private static void Unselect()
  {
    EventSystem current = EventSystem.current;
    if ((bool)(UnityEngine.Object)field && (bool)(UnityEngine.Object)current && (UnityEngine.Object)current.currentSelectedGameObject == (UnityEngine.Object)((Component)field).gameObject)
    {
      current.SetSelectedGameObject(null);
    }
  }

  private static void Search(string typed)
  {
    // For example, "  Épée   FEU" folds to "  epee   feu" and splits into ["epee", "feu"], which
    // gives the query "epee feu".
    words = Fold(typed).Split(new char[1]
    {
      ' '
    }, StringSplitOptions.RemoveEmptyEntries);
    query = string.Join(" ", words);
  }

  [HarmonyPatch]
  private static class TypedKeysStayInField
  {
    /// <summary>
    /// Covers the KeyCode overloads of Input and the KeyCode-plus-bool overloads of ZInput for each
    /// of the three key queries.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
      string[] array = new string[3] { "GetKey", "GetKeyDown", "GetKeyUp" };
      foreach (string name in array)
      {
        yield return AccessTools.Method(typeof(Input), name, new Type[1] { typeof(KeyCode) });
        yield return AccessTools.Method(typeof(ZInput), name, new Type[2]
        {
          typeof(KeyCode),
          typeof(bool)
        });
      }
    }

    /// <summary>
    /// Priority 0 makes this postfix run last, so an earlier postfix cannot set the result back to
    /// true.
    /// </summary>
    [HarmonyPriority(0)]
    private static void Postfix(KeyCode __0, ref bool __result)
    {
      // Only true results change. Key codes from 323 to 329 inclusive pass through; every other
      // key reads as not pressed while Typing.
      if (__result && Typing && ((int)__0 < 323 || (int)__0 > 329))
      {
        __result = false;
      }
    }
  }

  [HarmonyPatch]
  private static class TypedKeyNamesStayInField
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(Input), "GetKey", new Type[1] { typeof(string) });
      yield return AccessTools.Method(typeof(Input), "GetKeyDown", new Type[1] { typeof(string) });
      yield return AccessTools.Method(typeof(Input), "GetKeyUp", new Type[1] { typeof(string) });
    }

    [HarmonyPriority(0)]
    private static void Postfix(string __0, ref bool __result)
    {
      // Key names that start with "mouse", in any case, still report. A null name is treated as
      // empty, so it is suppressed.
      if (__result && Typing && !(__0 ?? "").StartsWith("mouse", StringComparison.OrdinalIgnoreCase))
      {
        __result = false;
      }
    }
  }

  [HarmonyPatch]
  private static class TypedButtonsStayInField
  {
    private static readonly AccessTools.FieldRef<ZInput, Dictionary<string, ZInput.ButtonDef>> Buttons = AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons");

    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(ZInput), "GetButton", new Type[1] { typeof(string) });
      yield return AccessTools.Method(typeof(ZInput), "GetButtonDown", new Type[1] { typeof(string) });
      yield return AccessTools.Method(typeof(ZInput), "GetButtonUp", new Type[1] { typeof(string) });
    }

    [HarmonyPriority(0)]
    private static void Postfix(string __0, ref bool __result)
    {
      // Buttons with any mouse binding keep working, so clicking still works while typing.
      if (__result && Typing && !MouseBound(__0))
      {
        __result = false;
      }
    }

    private static bool MouseBound(string name)
    {
      ZInput instance = ZInput.instance;
      // A missing ZInput, a null name or an unknown button name counts as not mouse-bound, so such
      // buttons are suppressed while typing.
      if (instance == null || name == null || !Buttons.Invoke(instance).TryGetValue(name, out var value))
      {
        return false;
      }
      // Walks the action's bindings and stops at the first one whose effective path is a mouse
      // control path.
      ReadOnlyArray<InputBinding>.Enumerator enumerator = value.ButtonAction.bindings.GetEnumerator();
      try
      {
        while (enumerator.MoveNext())
        {
          InputBinding current = enumerator.Current;
          if (current.effectivePath != null && current.effectivePath.StartsWith("<Mouse>", StringComparison.Ordinal))
          {
            return true;
          }
        }
      }
      finally
      {
        ((IDisposable)enumerator).Dispose();
      }
      return false;
    }
  }

  [HarmonyPatch]
  private static class TypingIsNoKeyPress
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.PropertyGetter(typeof(Input), "anyKey");
      yield return AccessTools.PropertyGetter(typeof(Input), "anyKeyDown");
    }

    [HarmonyPriority(0)]
    private static void Postfix(ref bool __result)
    {
      // anyKey and anyKeyDown read false, so a typed letter is not counted as a key press.
      if (__result && Typing)
      {
        __result = false;
      }
    }
  }

  [HarmonyPatch(typeof(Input), "inputString", MethodType.Getter)]
  private static class TypedTextStaysInField
  {
    [HarmonyPriority(0)]
    private static void Postfix(ref string __result)
    {
      // Characters typed this frame are hidden from inputString.
      if (!string.IsNullOrEmpty(__result) && Typing)
      {
        __result = "";
      }
    }
  }

  /// <summary>
  /// Lowercases the text, uses FormD to split accented letters into a base letter plus a combining
  /// mark, then drops the marks. For example, "Épée" becomes "epee".
  /// </summary>
  internal static string Fold(string text)
  {
    StringBuilder stringBuilder = new StringBuilder(text.Length);
    string text2 = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
    for (int i = 0; i < text2.Length; i++)
    {
      char c = text2[i];
      if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
      {
        // These letters have no separable mark, so they are mapped by hand. ß and the ligatures
        // expand to two letters, which can grow the builder past its starting capacity.
        switch (c)
        {
          case 'ł':
            stringBuilder.Append('l');
            continue;
          case 'ø':
            stringBuilder.Append('o');
            continue;
          case 'đ':
            stringBuilder.Append('d');
            continue;
          case 'ß':
            stringBuilder.Append("ss");
            continue;
          case 'æ':
            stringBuilder.Append("ae");
            continue;
          case 'œ':
            stringBuilder.Append("oe");
            continue;
        }
        stringBuilder.Append(c);
      }
    }
    return stringBuilder.ToString();
  }

  [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
  private static class Highlight
  {
    /// <summary>
    /// Runs after the postfix of the Harmony ID named in the attribute.
    /// </summary>
    [HarmonyAfter("MK_BetterUI")]
    private static void Postfix(InventoryGrid __instance)
    {
      InventoryGui instance = InventoryGui.instance;
      // Only the grid that GameFields.ContainerGrid returns is filtered. Every other grid is left
      // alone.
      if (!(bool)(UnityEngine.Object)instance || (UnityEngine.Object)__instance != (UnityEngine.Object)GameFields.ContainerGrid.Invoke(instance))
      {
        return;
      }
      Container container = GameFields.CurrentContainer.Invoke(instance);
      Inventory inventory = ((bool)(UnityEngine.Object)container ? container.GetInventory() : null);
      // When the grid shows an inventory other than the open container's, the filter is treated as
      // having no inventory, so matches are never laid over the wrong items.
      if (inventory != null && __instance.GetInventory() != inventory)
      {
        inventory = null;
      }
      List<InventoryElement> list = Elements.Invoke(__instance);
      InventoryElement inventoryElement = ((list.Count > 0) ? list[0] : null);
      // Skips the redraw when nothing that affects the result has changed: the inventory, query,
      // HoverPreviews.Inventories revision, first cell and cell count. A rebuilt cell list changes
      // the first element or the count, and so forces a redraw.
      if (inventory == shownInventory && query == shownQuery && HoverPreviews.Inventories == shownRevision && (UnityEngine.Object)inventoryElement == (UnityEngine.Object)shownFirst && list.Count == shownElements)
      {
        return;
      }
      shownInventory = inventory;
      shownQuery = query;
      shownRevision = HoverPreviews.Inventories;
      shownFirst = inventoryElement;
      shownElements = list.Count;
      Draw(list, inventory);
    }
  }

  private static void Draw(List<InventoryElement> elements, Inventory inventory)
  {
    // Filtering applies only when there is an inventory and at least one word.
    bool flag = inventory != null && words.Length != 0;
    int num = inventory?.GetWidth() ?? 0;
    Dictionary<int, bool> dictionary = new Dictionary<int, bool>();
    if (flag)
    {
      foreach (ItemDrop.ItemData allItem in inventory.GetAllItems())
      {
        // Slot index in row-major order. With width 8, an item at (3, 2) gives 2*8+3 = 19. Cells
        // use the same formula for their lookup.
        int key = allItem.m_gridPos.y * num + allItem.m_gridPos.x;
        // When several items report the same slot, the first one decides.
        if (!dictionary.ContainsKey(key))
        {
          dictionary[key] = Matches(allItem);
        }
      }
    }
    // Prunes only when entries exceed twice the cell count, so removal happens now and then rather
    // than on every redraw.
    if (Cells.Count > elements.Count * 2)
    {
      Prune(elements);
    }
    foreach (InventoryElement element in elements)
    {
      Vector2i position = element.Position;
      bool value = false;
      // Alpha is 0.25 only for a slot that holds an item which fails the match. Empty slots and
      // matching slots stay at 1. TryGetValue also sets value, which later drives the outline.
      float num2 = ((flag && dictionary.TryGetValue(position.y * num + position.x, out value) && !value) ? 0.25f : 1f);
      bool flag2 = Cells.TryGetValue(element, out var value2);
      // A cell with no filter and no stored parts already looks normal, so it is skipped.
      if (!flag2 && !flag)
      {
        continue;
      }
      if (!Lean && !flag2)
      {
        Dictionary<InventoryElement, (CanvasGroup, GameObject)> cells = Cells;
        InventoryElement key2 = element;
        (CanvasGroup, GameObject) tuple = (((Component)element).gameObject.AddComponent<CanvasGroup>(), Outline(element));
        value2 = tuple;
        cells[key2] = tuple;
      }
      // Adds the CanvasGroup only when the cell actually needs dimming.
      if ((UnityEngine.Object)value2.Item1 == (UnityEngine.Object)null && num2 != 1f)
      {
        Dictionary<InventoryElement, (CanvasGroup, GameObject)> cells2 = Cells;
        InventoryElement key3 = element;
        (CanvasGroup, GameObject) tuple = (((Component)element).gameObject.AddComponent<CanvasGroup>(), value2.Item2);
        value2 = tuple;
        cells2[key3] = tuple;
      }
      // Adds the outline only when the cell actually matches.
      if ((UnityEngine.Object)value2.Item2 == (UnityEngine.Object)null && value)
      {
        Dictionary<InventoryElement, (CanvasGroup, GameObject)> cells3 = Cells;
        InventoryElement key4 = element;
        (CanvasGroup, GameObject) tuple = (value2.Item1, Outline(element));
        value2 = tuple;
        cells3[key4] = tuple;
      }
      // Writes only when the value differs, so unchanged cells do not mark their canvas dirty.
      // When the filter is cleared, the alpha becomes 1 and value is false, which restores every
      // stored cell.
      if ((UnityEngine.Object)value2.Item1 != (UnityEngine.Object)null && !Mathf.Approximately(value2.Item1.alpha, num2))
      {
        value2.Item1.alpha = num2;
      }
      if ((UnityEngine.Object)value2.Item2 != (UnityEngine.Object)null && value2.Item2.activeSelf != value)
      {
        value2.Item2.SetActive(value);
      }
    }
  }

  private static GameObject Outline(InventoryElement element)
  {
    // Creates a child stretched over the cell that holds four 3-unit edge strips.
    GameObject gameObject = new GameObject("ProgressionFixChestSearchMatch", new Type[1]
    {
      typeof(RectTransform)
    });
    RectTransform rectTransform = (RectTransform)gameObject.transform;
    ((Transform)rectTransform).SetParent(((Component)element).transform, false);
    rectTransform.anchorMin = Vector2.zero;
    rectTransform.anchorMax = Vector2.one;
    rectTransform.offsetMin = (rectTransform.offsetMax = Vector2.zero);
    (Vector2, Vector2)[] array = new(Vector2, Vector2)[4]
    {
      (new Vector2(0f, 0f), new Vector2(1f, 0f)),
      (new Vector2(0f, 1f), new Vector2(1f, 1f)),
      (new Vector2(0f, 0f), new Vector2(0f, 1f)),
      (new Vector2(1f, 0f), new Vector2(1f, 1f))
    };
    foreach (var (val, val2) in array)
    {
      Image image = new GameObject("Edge", new Type[1] { typeof(RectTransform) }).AddComponent<Image>();
      RectTransform rectTransform2 = ((Graphic)image).rectTransform;
      ((Transform)rectTransform2).SetParent((Transform)rectTransform, false);
      rectTransform2.anchorMin = val;
      rectTransform2.anchorMax = val2;
      // An edge whose two anchors share x is vertical and gets width 3. An edge whose anchors
      // share y is horizontal and gets height 3. The other axis stretches with the anchors.
      rectTransform2.sizeDelta = new Vector2((val.x == val2.x) ? 3f : 0f, (val.y == val2.y) ? 3f : 0f);
      // Shifting each strip inward by half its width keeps it inside the cell. The bottom edge
      // gets (0, 1.5), so it covers 0 to 3 above the cell's bottom. The right edge gets (-1.5, 0).
      rectTransform2.anchoredPosition = new Vector2((val.x == val2.x) ? (((val.x == 0f) ? 1f : (-1f)) * 1.5f) : 0f, (val.y == val2.y) ? (((val.y == 0f) ? 1f : (-1f)) * 1.5f) : 0f);
      ((Graphic)image).color = OutlineColor;
      ((Graphic)image).raycastTarget = false;
    }
    // Made the last sibling so the outline draws above the cell's own children.
    gameObject.transform.SetAsLastSibling();
    // Starts hidden. Draw shows it only on matching cells.
    gameObject.SetActive(false);
    return gameObject;
  }

  private static void Prune(List<InventoryElement> elements)
  {
    HashSet<InventoryElement> hashSet = new HashSet<InventoryElement>(elements);
    List<InventoryElement> list = new List<InventoryElement>();
    foreach (InventoryElement key in Cells.Keys)
    {
      // !key uses Unity's destroyed-object check. This removes cells destroyed along with a
      // rebuilt grid as well as cells no longer in the list.
      if (!key || !hashSet.Contains(key))
      {
        list.Add(key);
      }
    }
    // Removal runs after the loop because Cells cannot change while its keys are being walked.
    foreach (InventoryElement item in list)
    {
      Cells.Remove(item);
    }
  }

  private static bool Matches(ItemDrop.ItemData item)
  {
    string text = Searchable(item);
    string[] array = words;
    foreach (string value in array)
    {
      // Every word must appear somewhere, in any order, so "sword fire" and "fire sword" match the
      // same items. Ordinal comparison is enough because both sides are already folded.
      if (text.IndexOf(value, StringComparison.Ordinal) < 0)
      {
        return false;
      }
    }
    return true;
  }

  internal static string Searchable(ItemDrop.ItemData item)
  {
    StringBuilder stringBuilder = new StringBuilder();
    Localization instance = Localization.instance;
    MagicItem magicItem = item.GetMagicItem();
    string text = instance.Localize(item.m_shared.m_name);
    // For magic items, the localized base name is stored without a leading rarity name.
    stringBuilder.Append(((object)magicItem != null) ? WithoutRarity(text) : text).Append('\n');
    if (magicItem != null)
    {
      // The magic item's display name is added as well, also without its rarity prefix.
      stringBuilder.Append(WithoutRarity(instance.Localize(item.GetDisplayName()))).Append('\n');
    }
    // Unidentified magic items expose only their names. Effects and set names are added only for
    // identified magic items or non-magic items.
    if ((object)magicItem == null || !magicItem.IsUnidentified)
    {
      if (magicItem != null)
      {
        foreach (MagicItemEffect effect in magicItem.GetEffects(null, true))
        {
          // Effects whose type has no definition are skipped.
          if (effect != null && MagicItemEffectDefinitions.TryGet(effect.EffectType, out var _))
          {
            stringBuilder.Append(MagicItem.GetEffectText(effect, magicItem.Rarity, false, magicItem.LegendaryID)).Append('\n');
          }
        }
      }
      LegendarySystem.LegendarySetInfo legendarySetInfo = item.GetLegendarySetInfo();
      if (legendarySetInfo != null)
      {
        stringBuilder.Append(instance.Localize(legendarySetInfo.Name)).Append('\n');
        foreach (LegendarySystem.SetBonusInfo setBonuse in legendarySetInfo.SetBonuses)
        {
          MagicItemEffectDefinition val;
          if ((object)setBonuse?.Effect != null && MagicItemEffectDefinitions.TryGet(setBonuse.Effect.Type, out val))
          {
            // Format slots are removed, so only the fixed wording of each bonus text can match.
            stringBuilder.Append(Placeholders.Replace(instance.Localize(val.DisplayText), "")).Append('\n');
          }
        }
      }
      StatusEffect setStatusEffect = item.m_shared.m_setStatusEffect;
      // For mundane set items, the name of the set's status effect is added when it has one.
      if (item.IsMundaneSetItem() && (UnityEngine.Object)setStatusEffect != (UnityEngine.Object)null && !string.IsNullOrEmpty(setStatusEffect.m_name))
      {
        stringBuilder.Append(instance.Localize(setStatusEffect.m_name)).Append('\n');
      }
    }
    // Entries are separated by newlines, which typed words never contain, so a word cannot match
    // across two entries. Tags are stripped before folding.
    return Fold(Tags.Replace(stringBuilder.ToString(), ""));
  }

  private static string WithoutRarity(string name)
  {
    ItemRarity[] array = (ItemRarity[])Enum.GetValues(typeof(ItemRarity));
    foreach (ItemRarity rarity in array)
    {
      string text = Localization.instance.Localize(EpicLoot.EpicLoot.GetRarityDisplayName(rarity));
      // Skips empty rarity names, ignores case, and the first match in enum order wins. For
      // example, if a rarity's localized name is "Rare", then "Rare Axe" becomes "Axe".
      if (text.Length > 0 && name.StartsWith(text + " ", StringComparison.OrdinalIgnoreCase))
      {
        return name.Substring(text.Length + 1);
      }
    }
    return name;
  }
}
