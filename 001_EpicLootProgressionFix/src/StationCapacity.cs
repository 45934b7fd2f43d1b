/*
 * Stops stations from accepting input they cannot hold, and stops AzuCraftyBoxes from filling
 * fires that are already full. Initialize binds delegates to that mod's pull checks and fill-all
 * key, then prefixes its fireplace prefix with SkipFullFireSupply. FireSupplyOrder rewrites
 * Fireplace.Interact and CanUseItems so a full fire passes their fuel check. Two high-priority
 * prefixes block cooking stations with no free slot and smelters with a full ore queue. FireFull
 * is the full-fire test shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // When a fire is already full, AzuCraftyBoxes' fire filling prefix is skipped.
  // Holding its fill-all key then reports the fire as full instead.
  [HarmonyPatch]
  static class StationCapacity
  {
    /// <summary>
    /// Set by Initialize before the patch that uses them is applied.
    /// </summary>
    static ConfigEntry<KeyboardShortcut> fillAllKey;
    static Func<bool> pullingPrevented;
    static Func<string, string, bool> canPull;

    internal static void Initialize(IntegrationPatches harmony)
    {
      // Does nothing unless AzuCraftyBoxes is loaded.
      if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var info)) return;

      var craftyBoxes = info.Instance.GetType().Assembly;
      var fireplace = craftyBoxes.GetType("AzuCraftyBoxes.Patches.FireplaceInteractPatch", true);
      var prevented = craftyBoxes.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", true);
      var api = craftyBoxes.GetType("AzuCraftyBoxes.API", true);
      var prefix = AccessTools.Method(fireplace, "Prefix");
      var pulling = AccessTools.Method(prevented, "ShouldPrevent", Type.EmptyTypes);
      var pullable = AccessTools.Method(api, "CanItemBePulled", new[] {typeof(string), typeof(string)});
      fillAllKey = (ConfigEntry<KeyboardShortcut>)AccessTools.Field(info.Instance.GetType(), "fillAllModKey")?.GetValue(null);
      // Every lookup must resolve, or it throws before any delegate is bound or patch applied.
      if (prefix == null || pulling == null || pullable == null || fillAllKey == null)
        throw new InvalidOperationException("AzuCraftyBoxes' fire filling controls changed.");

      pullingPrevented = AccessTools.MethodDelegate<Func<bool>>(pulling);
      canPull = AccessTools.MethodDelegate<Func<string, string, bool>>(pullable);
      harmony.Patch(prefix,
        prefix: new HarmonyMethod(typeof(StationCapacity), nameof(SkipFullFireSupply)));
    }

    /// <summary>
    /// Rounds stored fuel up, so a fire within one unit of its maximum counts as full: 9.2 fuel
    /// with m_maxFuel 10 gives 10 &gt;= 10. A missing or invalid network view counts as not full.
    /// </summary>
    static bool FireFull(Fireplace fire)
    {
      var view = fire.GetComponent<ZNetView>();
      return view != null && view.IsValid() &&
        Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel)) >= fire.m_maxFuel;
    }

    /// <summary>
    /// Prefixes AzuCraftyBoxes' prefix: __0 to __3 are its fireplace, user, hold flag and
    /// by-reference result, and __result is its return value. A fire that isn't full runs it
    /// normally. For a full fire it never runs: either the full message shows and both results
    /// become false, or __result true is reported.
    /// </summary>
    static bool SkipFullFireSupply(Fireplace __0, Humanoid __1, bool __2, ref bool __3, ref bool __result)
    {
      if (!FireFull(__0)) return true;
      // The message branch needs every condition here: not kept lit, refillable, finite fuel, not
      // a hold, fill-all key held, pulling allowed and the fuel item pullable for this station.
      if (!KeepLitFires.IsKeptLit(__0) && __0.m_canRefill && !__0.m_infiniteFuel && !__2 && Input.GetKey(fillAllKey.Value.MainKey) &&
        !pullingPrevented() &&
        canPull(Utils.GetPrefabName(__0.gameObject), __0.m_fuelItem.name))
      {
        __1.Message(MessageHud.MessageType.Center, Localization.instance.Localize(
          "$msg_cantaddmore", __0.m_fuelItem.m_itemData.m_shared.m_name));
        __3 = false;
        __result = false;
        return false;
      }
      __result = true;
      return false;
    }

    // A full fire counts as supplied in Valheim's fuel inventory check.
    static bool HaveFuelOrFull(Inventory inventory, string name, bool matchWorldLevel, Fireplace fire) =>
      FireFull(fire) || inventory.HaveItem(name, matchWorldLevel);

    [HarmonyPatch]
    static class FireSupplyOrder
    {
      static IEnumerable<MethodBase> TargetMethods()
      {
        yield return AccessTools.Method(typeof(Fireplace), nameof(Fireplace.Interact));
        yield return AccessTools.Method(typeof(Fireplace), nameof(Fireplace.CanUseItems));
      }

      /// <summary>
      /// Each target must contain exactly one HaveItem(string, bool) call. Pushing argument 0, the
      /// fireplace, just before it turns the call's stack into HaveFuelOrFull's four arguments.
      /// Moving the labels keeps jumps reaching the whole check.
      /// </summary>
      static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
      {
        var haveItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveItem),
          new[] {typeof(string), typeof(bool)});
        var changes = 0;
        foreach (var instruction in instructions)
        {
          if (instruction.Calls(haveItem))
          {
            yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(StationCapacity),
              nameof(HaveFuelOrFull));
            changes++;
          }
          yield return instruction;
        }
        if (changes != 1) throw new InvalidOperationException(
          "Valheim's fire supply check changed; expected one inventory check.");
      }
    }

    /// <summary>
    /// Delegates to private station methods, bound when the class initializes.
    /// </summary>
    static readonly Func<CookingStation, int> FreeSlot = AccessTools.MethodDelegate<Func<CookingStation, int>>(
      AccessTools.Method(typeof(CookingStation), "GetFreeSlot"));
    static readonly Func<CookingStation, bool> HasDoneItem = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
      AccessTools.Method(typeof(CookingStation), "HaveDoneItem"));
    static readonly Func<CookingStation, bool> FireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
      AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    static readonly Func<Smelter, int> QueueSize = AccessTools.MethodDelegate<Func<Smelter, int>>(
      AccessTools.Method(typeof(Smelter), "GetQueueSize"));

    /// <summary>
    /// Priority.First + 1 runs this before prefixes at Priority.First. It blocks only when no
    /// finished item can be taken and no slot is free; the message depends on whether a required
    /// fire is unlit.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract)), HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
    static bool FullCooking(CookingStation __instance, Humanoid user, ref bool __result)
    {
      if (HasDoneItem(__instance) || FreeSlot(__instance) >= 0) return true;
      user.Message(MessageHud.MessageType.Center,
        __instance.m_requireFire && !FireLit(__instance) ? "$msg_needfire" : "$msg_nocookroom");
      user.UseIemBlockkMessage();
      __result = false;
      return false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre)), HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
    static bool FullOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
      // Blocks only when no item is given and the queue has reached m_maxOre, for example 10
      // queued with m_maxOre 10; a given item always goes to the original method.
      if (item != null || QueueSize(__instance) < __instance.m_maxOre) return true;
      user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
      __result = false;
      return false;
    }
  }
}
