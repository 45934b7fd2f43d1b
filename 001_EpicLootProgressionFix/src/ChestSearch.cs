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
      return (@field != null && (@field.isFocused || !(Time.frameCount - keyLeftFrame > 1)));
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
    RectTransform container = gui.m_container;
    TMP_Text template = gui.m_takeAllButton.GetComponentInChildren<TMP_Text>(true);
    GameObject box = new GameObject(FieldName, new Type[2]
    {
      typeof(RectTransform),
      typeof(Image)
    });
    RectTransform boxRect = (RectTransform)box.transform;
    boxRect.SetParent(container, false);
    // Anchored at the container's top-right corner with a top-left pivot, so the box sits 10 units
    // right of and 10 units below that corner.
    boxRect.anchorMax = (boxRect.anchorMin = new Vector2(1f, 1f));
    boxRect.pivot = new Vector2(0f, 1f);
    boxRect.anchoredPosition = new Vector2(10f, -10f);
    boxRect.sizeDelta = new Vector2(240f, 36f);
    Image boxImage = box.GetComponent<Image>();
    Image takeAllImage = gui.m_takeAllButton.GetComponent<Image>();
    if (takeAllImage)
    {
      boxImage.sprite = takeAllImage.sprite;
      boxImage.type = Image.Type.Sliced;
    }
    boxImage.color = new Color(0.6f, 0.6f, 0.6f, 1f);
    GameObject textArea = new GameObject("Text Area", new Type[2]
    {
      typeof(RectTransform),
      typeof(RectMask2D)
    });
    RectTransform areaRect = (RectTransform)textArea.transform;
    areaRect.SetParent(boxRect, false);
    areaRect.anchorMin = Vector2.zero;
    areaRect.anchorMax = Vector2.one;
    areaRect.offsetMin = new Vector2(10f, 2f);
    // Leaves 34 units on the right so typed text stops short of the clear button.
    areaRect.offsetMax = new Vector2(-34f, -2f);
    TextMeshProUGUI placeholder = Copy("Placeholder", new Color(1f, 1f, 1f, 0.4f));
    placeholder.text = "Search";
    placeholder.fontStyle = FontStyles.Italic;
    TextMeshProUGUI text = Copy("Text", Color.white);
    field = box.AddComponent<TMP_InputField>();
    field.textViewport = areaRect;
    field.textComponent = text;
    field.placeholder = placeholder;
    field.lineType = TMP_InputField.LineType.SingleLine;
    field.richText = false;
    field.characterLimit = 40;
    field.targetGraphic = boxImage;
    field.caretColor = Color.white;
    field.customCaretColor = true;
    field.selectionColor = new Color(1f, 1f, 1f, 0.3f);
    // Escape keeps the typed text, so the filter stays active after leaving the field.
    field.restoreOriginalTextOnEscape = false;
    field.navigation = new Navigation
    {
      mode = Navigation.Mode.None
    };
    field.onValueChanged.AddListener(Search);
    field.onSubmit.AddListener(delegate
    {
      // Recording the frame keeps Typing true for this frame and the next, so the Enter that
      // submitted is not also read by the game.
      keyLeftFrame = Time.frameCount;
      Unselect();
    });
    field.onEndEdit.AddListener(delegate
    {
      // Only a cancel is handled here. Other ways of ending the edit leave keyLeftFrame unchanged.
      if (field.wasCanceled)
      {
        keyLeftFrame = Time.frameCount;
        Unselect();
      }
    });
    GameObject clear = new GameObject(ClearName, new Type[3]
    {
      typeof(RectTransform),
      typeof(Image),
      typeof(Button)
    });
    RectTransform clearRect = (RectTransform)clear.transform;
    clearRect.SetParent(container, false);
    clearRect.anchorMax = (clearRect.anchorMin = new Vector2(1f, 1f));
    clearRect.pivot = new Vector2(1f, 0.5f);
    // Puts the button's right edge 4 units inside the field's right edge and centres it
    // vertically. With the field at (10, -10) and size 240×36, the button lands at (246, -28).
    clearRect.anchoredPosition = new Vector2(boxRect.anchoredPosition.x + boxRect.sizeDelta.x - 4f, boxRect.anchoredPosition.y - boxRect.sizeDelta.y / 2f);
    clearRect.sizeDelta = new Vector2(26f, 26f);
    Image clearImage = clear.GetComponent<Image>();
    if (takeAllImage)
    {
      clearImage.sprite = takeAllImage.sprite;
      clearImage.type = Image.Type.Sliced;
      clearImage.color = takeAllImage.color;
    }
    TextMeshProUGUI clearLabel = new GameObject("Text", new Type[1]
    {
      typeof(RectTransform)
    }).AddComponent<TextMeshProUGUI>();
    RectTransform clearLabelRect = clearLabel.rectTransform;
    clearLabelRect.SetParent(clearRect, false);
    clearLabelRect.anchorMin = Vector2.zero;
    clearLabelRect.anchorMax = Vector2.one;
    clearLabelRect.offsetMax = (clearLabelRect.offsetMin = Vector2.zero);
    clearLabel.font = template.font;
    clearLabel.fontSharedMaterial = template.fontSharedMaterial;
    clearLabel.fontSize = 18f;
    clearLabel.alignment = TextAlignmentOptions.Center;
    clearLabel.color = template.color;
    clearLabel.raycastTarget = false;
    clearLabel.text = "X";
    Button clearButton = clear.GetComponent<Button>();
    clearButton.targetGraphic = clearImage;
    clearButton.transition = gui.m_takeAllButton.transition;
    clearButton.colors = gui.m_takeAllButton.colors;
    clearButton.spriteState = gui.m_takeAllButton.spriteState;
    clearButton.navigation = new Navigation
    {
      mode = Navigation.Mode.None
    };
    clearButton.onClick.AddListener(delegate
    {
      // Setting the text fires onValueChanged. That clears the words through Search and hides this
      // button.
      field.text = "";
      EventSystem current = EventSystem.current;
      // Takes the selection off the button so it does not keep focus after a click.
      if (current && current.currentSelectedGameObject == clear)
      {
        current.SetSelectedGameObject(null);
      }
    });
    field.onValueChanged.AddListener(delegate (string typed)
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
      RectTransform textRect = result.rectTransform;
      textRect.SetParent(areaRect, false);
      textRect.anchorMin = Vector2.zero;
      textRect.anchorMax = Vector2.one;
      textRect.offsetMin = (textRect.offsetMax = Vector2.zero);
      result.font = template.font;
      result.fontSharedMaterial = template.fontSharedMaterial;
      result.fontSize = 20f;
      result.textWrappingMode = TextWrappingModes.NoWrap;
      result.alignment = TextAlignmentOptions.MidlineLeft;
      result.color = color;
      result.raycastTarget = false;
      result.richText = false;
      return result;
    }
  }

  [HarmonyPatch(typeof(InventoryGui), "Hide")]
  private static class LeaveOnClose
  {
    private static void Postfix()
    {
      // Returns early when the field was never created or has been destroyed.
      if (!field)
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
    if (field && current && current.currentSelectedGameObject == field.gameObject)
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
      foreach (string name in new string[3] { "GetKey", "GetKeyDown", "GetKeyUp" })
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
      if (instance == null || name == null || !Buttons.Invoke(instance).TryGetValue(name, out var button))
      {
        return false;
      }
      // Walks the action's bindings and stops at the first one whose effective path is a mouse
      // control path.
      ReadOnlyArray<InputBinding>.Enumerator enumerator = button.ButtonAction.bindings.GetEnumerator();
      try
      {
        while (enumerator.MoveNext())
        {
          InputBinding binding = enumerator.Current;
          if (binding.effectivePath != null && binding.effectivePath.StartsWith("<Mouse>", StringComparison.Ordinal))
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
    string folded = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
    for (int i = 0; i < folded.Length; i++)
    {
      char c = folded[i];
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
      if (!instance || __instance != GameFields.ContainerGrid.Invoke(instance))
      {
        return;
      }
      Container container = GameFields.CurrentContainer.Invoke(instance);
      Inventory inventory = (container ? container.GetInventory() : null);
      // When the grid shows an inventory other than the open container's, the filter is treated as
      // having no inventory, so matches are never laid over the wrong items.
      if (inventory != null && __instance.GetInventory() != inventory)
      {
        inventory = null;
      }
      List<InventoryElement> elements = Elements.Invoke(__instance);
      InventoryElement first = ((elements.Count > 0) ? elements[0] : null);
      // Skips the redraw when nothing that affects the result has changed: the inventory, query,
      // HoverPreviews.Inventories revision, first cell and cell count. A rebuilt cell list changes
      // the first element or the count, and so forces a redraw.
      if (inventory == shownInventory && query == shownQuery && HoverPreviews.Inventories == shownRevision && first == shownFirst && elements.Count == shownElements)
      {
        return;
      }
      shownInventory = inventory;
      shownQuery = query;
      shownRevision = HoverPreviews.Inventories;
      shownFirst = first;
      shownElements = elements.Count;
      Draw(elements, inventory);
    }
  }

  private static void Draw(List<InventoryElement> elements, Inventory inventory)
  {
    // Filtering applies only when there is an inventory and at least one word.
    bool filtering = inventory != null && words.Length != 0;
    int width = inventory?.GetWidth() ?? 0;
    Dictionary<int, bool> matches = new Dictionary<int, bool>();
    if (filtering)
    {
      foreach (ItemDrop.ItemData item in inventory.GetAllItems())
      {
        // Slot index in row-major order. With width 8, an item at (3, 2) gives 2*8+3 = 19. Cells
        // use the same formula for their lookup.
        int slot = item.m_gridPos.y * width + item.m_gridPos.x;
        // When several items report the same slot, the first one decides.
        if (!matches.ContainsKey(slot))
        {
          matches[slot] = Matches(item);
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
      bool matched = false;
      // Alpha is 0.25 only for a slot that holds an item which fails the match. Empty slots and
      // matching slots stay at 1. TryGetValue also sets matched, which later drives the outline.
      float alpha = ((filtering && matches.TryGetValue(position.y * width + position.x, out matched) && !matched) ? DimmedAlpha : 1f);
      bool stored = Cells.TryGetValue(element, out var parts);
      // A cell with no filter and no stored parts already looks normal, so it is skipped.
      if (!stored && !filtering)
      {
        continue;
      }
      if (!Lean && !stored)
      {
        parts = (element.gameObject.AddComponent<CanvasGroup>(), Outline(element));
        Cells[element] = parts;
      }
      // Adds the CanvasGroup only when the cell actually needs dimming.
      if (parts.Item1 == null && alpha != 1f)
      {
        parts = (element.gameObject.AddComponent<CanvasGroup>(), parts.Item2);
        Cells[element] = parts;
      }
      // Adds the outline only when the cell actually matches.
      if (parts.Item2 == null && matched)
      {
        parts = (parts.Item1, Outline(element));
        Cells[element] = parts;
      }
      // Writes only when the value differs, so unchanged cells do not mark their canvas dirty.
      // When the filter is cleared, the alpha becomes 1 and matched is false, which restores every
      // stored cell.
      if (parts.Item1 != null && !Mathf.Approximately(parts.Item1.alpha, alpha))
      {
        parts.Item1.alpha = alpha;
      }
      if (parts.Item2 != null && parts.Item2.activeSelf != matched)
      {
        parts.Item2.SetActive(matched);
      }
    }
  }

  private static GameObject Outline(InventoryElement element)
  {
    // Creates a child stretched over the cell that holds four 3-unit edge strips.
    GameObject outline = new GameObject(OutlineName, new Type[1]
    {
      typeof(RectTransform)
    });
    RectTransform outlineRect = (RectTransform)outline.transform;
    outlineRect.SetParent(element.transform, false);
    outlineRect.anchorMin = Vector2.zero;
    outlineRect.anchorMax = Vector2.one;
    outlineRect.offsetMin = (outlineRect.offsetMax = Vector2.zero);
    (Vector2, Vector2)[] edges = new(Vector2, Vector2)[4]
    {
      (new Vector2(0f, 0f), new Vector2(1f, 0f)),
      (new Vector2(0f, 1f), new Vector2(1f, 1f)),
      (new Vector2(0f, 0f), new Vector2(0f, 1f)),
      (new Vector2(1f, 0f), new Vector2(1f, 1f))
    };
    foreach (var (from, to) in edges)
    {
      Image image = new GameObject("Edge", new Type[1] { typeof(RectTransform) }).AddComponent<Image>();
      RectTransform edgeRect = image.rectTransform;
      edgeRect.SetParent(outlineRect, false);
      edgeRect.anchorMin = from;
      edgeRect.anchorMax = to;
      // An edge whose two anchors share x is vertical and gets width 3. An edge whose anchors
      // share y is horizontal and gets height 3. The other axis stretches with the anchors.
      edgeRect.sizeDelta = new Vector2((from.x == to.x) ? OutlineWidth : 0f, (from.y == to.y) ? OutlineWidth : 0f);
      // Shifting each strip inward by half its width keeps it inside the cell. The bottom edge
      // gets (0, 1.5), so it covers 0 to 3 above the cell's bottom. The right edge gets (-1.5, 0).
      edgeRect.anchoredPosition = new Vector2((from.x == to.x) ? (((from.x == 0f) ? 1f : (-1f)) * 1.5f) : 0f, (from.y == to.y) ? (((from.y == 0f) ? 1f : (-1f)) * 1.5f) : 0f);
      image.color = OutlineColor;
      image.raycastTarget = false;
    }
    // Made the last sibling so the outline draws above the cell's own children.
    outline.transform.SetAsLastSibling();
    // Starts hidden. Draw shows it only on matching cells.
    outline.SetActive(false);
    return outline;
  }

  private static void Prune(List<InventoryElement> elements)
  {
    HashSet<InventoryElement> live = new HashSet<InventoryElement>(elements);
    List<InventoryElement> gone = new List<InventoryElement>();
    foreach (InventoryElement key in Cells.Keys)
    {
      // !key uses Unity's destroyed-object check. This removes cells destroyed along with a
      // rebuilt grid as well as cells no longer in the list.
      if (!key || !live.Contains(key))
      {
        gone.Add(key);
      }
    }
    // Removal runs after the loop because Cells cannot change while its keys are being walked.
    foreach (InventoryElement item in gone)
    {
      Cells.Remove(item);
    }
  }

  private static bool Matches(ItemDrop.ItemData item)
  {
    string searchable = Searchable(item);
    foreach (string word in words)
    {
      // Every word must appear somewhere, in any order, so "sword fire" and "fire sword" match the
      // same items. Ordinal comparison is enough because both sides are already folded.
      if (searchable.IndexOf(word, StringComparison.Ordinal) < 0)
      {
        return false;
      }
    }
    return true;
  }

  internal static string Searchable(ItemDrop.ItemData item)
  {
    StringBuilder stringBuilder = new StringBuilder();
    Localization localization = Localization.instance;
    MagicItem magicItem = item.GetMagicItem();
    string baseName = localization.Localize(item.m_shared.m_name);
    // For magic items, the localized base name is stored without a leading rarity name.
    stringBuilder.Append((magicItem != null) ? WithoutRarity(baseName) : baseName).Append('\n');
    if (magicItem != null)
    {
      // The magic item's display name is added as well, also without its rarity prefix.
      stringBuilder.Append(WithoutRarity(localization.Localize(item.GetDisplayName()))).Append('\n');
    }
    // Unidentified magic items expose only their names. Effects and set names are added only for
    // identified magic items or non-magic items.
    if (magicItem == null || !magicItem.IsUnidentified)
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
        stringBuilder.Append(localization.Localize(legendarySetInfo.Name)).Append('\n');
        foreach (LegendarySystem.SetBonusInfo setBonus in legendarySetInfo.SetBonuses)
        {
          if (setBonus?.Effect != null && MagicItemEffectDefinitions.TryGet(setBonus.Effect.Type, out var definition))
          {
            // Format slots are removed, so only the fixed wording of each bonus text can match.
            stringBuilder.Append(Placeholders.Replace(localization.Localize(definition.DisplayText), "")).Append('\n');
          }
        }
      }
      StatusEffect setStatusEffect = item.m_shared.m_setStatusEffect;
      // For mundane set items, the name of the set's status effect is added when it has one.
      if (item.IsMundaneSetItem() && setStatusEffect != null && !string.IsNullOrEmpty(setStatusEffect.m_name))
      {
        stringBuilder.Append(localization.Localize(setStatusEffect.m_name)).Append('\n');
      }
    }
    // Entries are separated by newlines, which typed words never contain, so a word cannot match
    // across two entries. Tags are stripped before folding.
    return Fold(Tags.Replace(stringBuilder.ToString(), ""));
  }

  private static string WithoutRarity(string name)
  {
    foreach (ItemRarity rarity in (ItemRarity[])Enum.GetValues(typeof(ItemRarity)))
    {
      string rarityName = Localization.instance.Localize(EpicLoot.EpicLoot.GetRarityDisplayName(rarity));
      // Skips empty rarity names, ignores case, and the first match in enum order wins. For
      // example, if a rarity's localized name is "Rare", then "Rare Axe" becomes "Axe".
      if (rarityName.Length > 0 && name.StartsWith(rarityName + " ", StringComparison.OrdinalIgnoreCase))
      {
        return name.Substring(rarityName.Length + 1);
      }
    }
    return name;
  }
}
