/*
 * Makes boss rewards and some feast and mead materials stackable through the ItemStacksItemWeights
 * plugin, and stops wishbones and serving trays from being modified while stacked. Initialize does
 * nothing without that plugin. When it is present, Initialize binds the plugin's methods and
 * stack-size table and installs every patch. A transpiler replaces the plugin's "limit above one"
 * check with CanScale. Postfixes on stacking and on the enchanting lists, plus a prefix on each
 * panel's main action, restrict single-use items to stacks of one. An item that is modified gets a
 * cloned SharedData with a max stack of 1, so it stays apart from plain ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using EpicLoot;
using EpicLoot.CraftingV2;
using HarmonyLib;
using EpicLoot_UnityLib;

namespace EpicLootProgressionFix;

/// <summary>Lets boss rewards stack while keeping modified single-use items apart.</summary>
internal static class BossRewardStacks
{
  /// <summary>
  /// These stay null when the plugin is absent; GameStackLimit then falls back to the item's own
  /// m_maxStackSize.
  /// </summary>
  private static Func<ItemDrop.ItemData.SharedData, bool> patchShared;
  private static Func<ItemDrop.ItemData.SharedData, int> defaultStack;
  private static Dictionary<string, int> stackSizes;

  internal static bool IsWishbone(ItemDrop.ItemData item) =>
    item?.m_shared?.m_name == "$item_wishbone";

  private static bool SingleUse(ItemDrop.ItemData item) =>
    IsWishbone(item) || ServingTrayStacks.IsTray(item);

  /// <summary>
  /// A wishbone counts as modified only by the Modified test; a serving tray counts as modified
  /// whenever it carries any MagicItem.
  /// </summary>
  private static bool ModifiedSingle(ItemDrop.ItemData item, MagicItem magic) =>
    IsWishbone(item) ? Modified(item, magic) : magic != null;

  private static bool IsReward(ItemDrop.ItemData.SharedData shared) =>
    shared?.m_name == "$item_cryptkey" || shared?.m_name == "$item_wishbone"
    || shared?.m_name == "$item_bloodgoldkey";

  internal static void Initialize(IntegrationPatches harmony)
  {
    // Returning here installs no patches at all, so stacking and the single-target rules depend on
    // this plugin.
    if (!PluginIds.TryGet("shudnal.ItemStacksItemWeights", out var plugin))
      return;

    var processing = plugin.Instance.GetType().Assembly
      .GetType("ItemStacksItemWeights.ItemProcessing", true);
    var defaults = plugin.Instance.GetType().Assembly
      .GetType("ItemStacksItemWeights.ItemDefaults", true);

    defaultStack = AccessTools.MethodDelegate<Func<ItemDrop.ItemData.SharedData, int>>(
      AccessTools.Method(defaults, "GetDefaultItemStack")
        ?? throw new MissingMethodException(defaults.FullName, "GetDefaultItemStack"));

    var shared = AccessTools.Method(processing, "PatchShared")
      ?? throw new MissingMethodException(processing.FullName, "PatchShared");
    var item = AccessTools.Method(processing, "PatchItem")
      ?? throw new MissingMethodException(processing.FullName, "PatchItem");

    var config = AccessTools.Field(processing, "itemConfig")
      ?? throw new MissingFieldException(processing.FullName, "itemConfig");
    object snapshot = config.GetValue(null);
    // Keeps the dictionary object held by itemConfig at initialization; CanScale tests names
    // against it.
    stackSizes = (Dictionary<string, int>)(AccessTools.Field(snapshot.GetType(), "stackSize")
      ?? throw new MissingFieldException(snapshot.GetType().FullName, "stackSize")).GetValue(snapshot);

    patchShared = AccessTools.MethodDelegate<Func<ItemDrop.ItemData.SharedData, bool>>(shared);

    var type = typeof(BossRewardStacks);
    harmony.Patch(shared,
      transpiler: new HarmonyMethod(type, nameof(IncludeBossRewards)));
    harmony.Patch(item, postfix: new HarmonyMethod(type, nameof(RefreshItem)));

    harmony.Patch(
      AccessTools.Method(typeof(EpicLoot.EpicLoot), nameof(EpicLoot.EpicLoot.Nonstackable)),
      postfix: new HarmonyMethod(type, nameof(SingleTarget)));
    harmony.Patch(
      AccessTools.Method(typeof(MagicItemData), nameof(MagicItemData.StacksWith)),
      postfix: new HarmonyMethod(type, nameof(KeepModifiedSeparate)));
    harmony.Patch(
      AccessTools.Method(typeof(MagicItemComponent), nameof(MagicItemComponent.SetMagicItem)),
      postfix: new HarmonyMethod(type, nameof(MagicChanged)));

    foreach (string method in new[]
    {
      nameof(EnchantingUIController.GetEnchantableItems),
      nameof(EnchantingUIController.GetAugmentableItems),
      nameof(EnchantingUIController.GetRuneModifyableItems),
      nameof(EnchantingUIController.GetDisenchantItems)
    })
    {
      harmony.Patch(
        AccessTools.Method(typeof(EnchantingUIController), method),
        postfix: new HarmonyMethod(type, nameof(SingleTargets)));
    }

    Type[] actions = new[]
    {
      typeof(EnchantUI), typeof(AugmentUI), typeof(RuneUI), typeof(DisenchantUI)
    };

    foreach (Type action in actions)
    {
      harmony.Patch(
        AccessTools.Method(action, "DoMainAction"),
        new HarmonyMethod(type, nameof(RecheckSingleTarget)) { priority = 800 });
    }
  }

  /// <summary>
  /// Looks for exactly one sequence ldloc.2, ldc.i4.1, cgt (local 2 greater than 1) and rewrites it
  /// to ldloc.2, ldarg.0, call CanScale. That passes local 2 and the SharedData argument to
  /// CanScale, and its bool takes the comparison's place. Any other count throws, so a changed
  /// plugin fails at startup.
  /// </summary>
  private static IEnumerable<CodeInstruction> IncludeBossRewards(
    IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> list = instructions.ToList();
    int patched = 0;

    for (int i = 1; i < list.Count - 1; i++)
    {
      if (list[i-1].opcode != OpCodes.Ldloc_2 || list[i].opcode != OpCodes.Ldc_I4_1
          || list[i+1].opcode != OpCodes.Cgt)
      {
        continue;
      }

      list[i].opcode = OpCodes.Ldarg_0;
      list[i].operand = null;
      list[i + 1].opcode = OpCodes.Call;
      list[i + 1].operand = AccessTools.Method(typeof(BossRewardStacks), nameof(CanScale));
      patched++;
    }

    if (patched != 1)
      throw new InvalidOperationException("ItemStacksItemWeights' original stack-limit check changed.");

    return list;
  }

  /// <summary>
  /// Example: a wishbone with limit 1 passes as a reward. A material named $item_feast… passes only
  /// if the plugin's stackSize table has its name. Other items with limit 1 stay unscalable.
  /// </summary>
  private static bool CanScale(int originalLimit, ItemDrop.ItemData.SharedData shared) =>
    originalLimit > 1 || IsReward(shared) || shared.m_name == "$item_feaster"
    || (shared.m_itemType == ItemDrop.ItemData.ItemType.Material && stackSizes.ContainsKey(shared.m_name)
      && (shared.m_name.StartsWith("$item_feast", StringComparison.Ordinal)
        || shared.m_name.StartsWith("$item_meadbase", StringComparison.Ordinal)
        || shared.m_name == "$item_barleywinebase"));

  internal static int GameStackLimit(ItemDrop.ItemData.SharedData shared) =>
    defaultStack?.Invoke(shared) ?? shared.m_maxStackSize;

  internal static bool Modified(ItemDrop.ItemData wishbone, MagicItem magic) =>
    WishboneEnchantment.IsPlain(wishbone) || Modified(magic);

  /// <summary>
  /// Anything other than an epic item with exactly one Wishbone effect of value 1, no sockets, and
  /// no legendary or set ID counts as modified.
  /// </summary>
  private static bool Modified(MagicItem magic) =>
    magic != null && (magic.Rarity != ItemRarity.Epic || magic.Effects.Count != 1
      || magic.Effects[0].EffectType != MagicEffectType.Wishbone
      || magic.Effects[0].EffectValue != 1f || magic.SocketCount != 0 || magic.Sockets.Count != 0
      || !string.IsNullOrEmpty(magic.LegendaryID) || !string.IsNullOrEmpty(magic.SetID));

  private static void KeepModifiedSeparate(
    ItemDrop.ItemData existing, ItemDrop.ItemData item, ref bool __result)
  {
    // Merges already refused stay refused, and an item compared with itself keeps the original
    // answer.
    if (!__result || ReferenceEquals(existing, item))
      return;

    // A serving tray that Full rejects never merges; single-use items also refuse to merge when
    // either side is modified.
    if ((ServingTrayStacks.IsTray(existing) && !ServingTrayStacks.Full(existing))
        || (ServingTrayStacks.IsTray(item) && !ServingTrayStacks.Full(item))
        || (SingleUse(existing) && ModifiedSingle(existing, existing.GetMagicItem()))
        || (SingleUse(item) && ModifiedSingle(item, item.GetMagicItem())))
    {
      __result = false;
    }
  }

  private static void SingleTarget(ItemDrop.ItemData item, ref bool __result)
  {
    if (SingleUse(item))
      __result = item.m_stack == 1;
  }

  private static void SingleTargets(List<InventoryItemListElement> __result) =>
    __result.RemoveAll(entry => SingleUse(entry.GetItem()) && entry.GetItem().m_stack != 1);

  private static object CloneShared(object shared) =>
    AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(shared, null);

  private static bool RecheckSingleTarget(EnchantingTableUIPanelBase __instance)
  {
    MultiSelectItemList list = __instance switch
    {
      EnchantUI enchant => enchant.AvailableItems,
      AugmentUI augment => augment.AvailableItems,
      RuneUI rune => rune.AvailableItems,
      DisenchantUI disenchant => disenchant.AvailableItems,
      _ => throw new InvalidOperationException("Unexpected item modification panel.")
    };

    // Only the first selected entry is checked; no selection gives null, and SingleUse(null) is
    // false, so the action proceeds.
    ItemDrop.ItemData item = list.GetSelectedItems<InventoryItemListElement>()
      .FirstOrDefault()?.Item1.GetItem();
    if (!SingleUse(item) || item.m_stack == 1)
      return true;

    // Cancels, clears the selection and tells the local player to split the stack; returning false
    // skips DoMainAction.
    __instance.Cancel();
    list.DeselectAll();
    ((Character) Player.m_localPlayer)?.Message(
      MessageHud.MessageType.Center,
      "Separate one " + Localization.instance.Localize(item.m_shared.m_name)
      + " before modifying it.");
    return false;
  }

  internal static bool LimitModified(ItemDrop.ItemData item, MagicItem magic)
  {
    // An item already limited to 1 returns false, so repeated calls do not clone again.
    if (!SingleUse(item) || !ModifiedSingle(item, magic) || item.m_shared.m_maxStackSize == 1)
      return false;

    // The clone means the limit of 1 applies only to this item, not to every item holding the same
    // SharedData object.
    item.m_shared = (ItemDrop.ItemData.SharedData) CloneShared(item.m_shared);
    item.m_shared.m_maxStackSize = 1;
    return true;
  }

  private static void RefreshItem(ItemDrop.ItemData __0, ref int __result)
  {
    // When the item gets limited, the PatchItem result is replaced with 1.
    if (SingleUse(__0) && LimitModified(__0, __0.GetMagicItem()))
      __result = 1;
  }

  private static void MagicChanged(MagicItemComponent __instance)
  {
    ItemDrop.ItemData item = __instance.Item;
    if (!SingleUse(item))
      return;

    // The plugin reapplies its settings first, and LimitModified runs afterwards, so a modified
    // item ends with a limit of 1.
    patchShared(item.m_shared);
    LimitModified(item, __instance.MagicItem);
  }
}
