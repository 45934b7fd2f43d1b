/*
 * Treats a smelter as a heated tub only when its ZDO prefab is the bathtub and it stands in the
 * Ashlands, caching that answer per instance. For such tubs, the fuel burn path refills fuel to
 * the maximum, fuel is zeroed just before destruction, and adding wood, the wood menu and the fuel
 * hover text are all intercepted with a message or the plain name. Every other smelter passes
 * through to the original methods.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace EpicLootProgressionFix;

// A bathtub in the Ashlands stays heated without fuel and refuses wood.
[HarmonyPatch]
internal static class AshlandsHotTubs
{
    internal const string Message = "It's hot enough here already!";
    private static readonly int Bathtub = "piece_bathtub".GetStableHashCode();
    /// <summary>
    /// Entries vanish when their smelter is collected; the boxed bool is the cached Heated answer.
    /// </summary>
    private static readonly ConditionalWeakTable<Smelter, object> Heat = new();

    internal static bool Heated(Smelter tub)
    {
        if (Heat.TryGetValue(tub, out var status)) return (bool)status;
        var view = tub.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        // This result is not cached, so the check is retried once the ZDO and the world generator
        // exist.
        if (zdo is null || WorldGenerator.instance is null) return false;
        var heated = zdo.GetPrefab() == Bathtub &&
                     WorldGenerator.instance.GetBiome(tub.transform.position) == Heightmap.Biome.AshLands;
        Heat.Add(tub, heated);
        return heated;
    }

    /// <summary>
    /// Callers get true for any other smelter; a heated tub has its stored fuel topped up to
    /// m_maxFuel and returns false.
    /// </summary>
    internal static bool BurnsFuel(ZNetView view, Smelter tub)
    {
        if (!Heated(tub)) return true;
        view.GetZDO().Set(ZDOVars.s_fuel, tub.m_maxFuel);
        return false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnDestroyed))]
    [HarmonyPrefix]
    private static void NoWood(Smelter __instance)
    {
        // As a prefix, this empties the stored fuel before the original destruction handler reads
        // it.
        if (Heated(__instance)) __instance.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First + 1)]
    private static bool AddFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        // Items other than the tub's fuel item fall through to the original; a null item or the
        // fuel item is refused with the message.
        if (!Heated(__instance) || item is not null && item.m_shared.m_name != __instance.m_fuelItem.m_itemData.m_shared.m_name) return true;
        user.Message(MessageHud.MessageType.Center, Message);
        // The result is true when an item was offered and false for a null item, and the original
        // never runs.
        __result = item is not null;
        return false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.TryGetItems))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool MenuItems(Smelter __instance, Player player, Switch switchRef,
        ref System.Collections.Generic.List<string> items, ref bool __result)
    {
        // Only the add-wood switch is blocked; other switches on the tub keep their normal item
        // handling.
        if (!Heated(__instance) || switchRef != __instance.m_addWoodSwitch) return true;
        items = new System.Collections.Generic.List<string>();
        player.Message(MessageHud.MessageType.Center, Message);
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.CanUseItems))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool MenuUse(Smelter __instance, Player player, Switch switchRef, bool sendErrorMessage, ref bool __result)
    {
        if (!Heated(__instance) || switchRef != __instance.m_addWoodSwitch) return true;
        if (sendErrorMessage) player.Message(MessageHud.MessageType.Center, Message);
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Hover(Smelter __instance, ref string __result)
    {
        if (!Heated(__instance)) return true;
        // The hover shows only the localized tub name, with no fuel prompt.
        __result = Localization.instance.Localize(__instance.m_name);
        return false;
    }
}
