// Stand-in for the AzuCraftyBoxes plug-in (Azumatt.AzuCraftyBoxes): its patches that fill stations from nearby chests and write their hover hints.
using System.Linq;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Util;
using AzuCraftyBoxes.Util.Functions;
using HarmonyLib;
using UnityEngine;

namespace AzuCraftyBoxes.Patches
{
    public class SE_ContainerPull : StatusEffect
    {
        public static SE_ContainerPull SE_ContainerPulling;
        public static SE_ContainerPull SE_MineOnly;
    }

    public static class CraftyToggle
    {
        // In Only mine, a chest counts only when the local player built it.
        public static bool PullModeAllows(ZNetView nview)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPullMode() != 2) return true;
            ZDO zdo = nview.GetZDO();
            return zdo != null && zdo.GetLong(ZDOVars.s_creator) == player.GetPlayerID();
        }
    }

    public static class ContainerExtensions
    {
        public static bool IsCraftyContainer(this Container container) => Boxes.IsInList(container);
    }

    internal static class Supply
    {
        // Takes one of the item from the first nearby chest that may give it.
        internal static bool TakeOne(Component station, string itemPrefab)
        {
            ItemDrop prefab = ObjectDB.instance?.GetItemPrefab(itemPrefab)?.GetComponent<ItemDrop>();
            if (prefab == null || MiscFunctions.ShouldPrevent()) return false;
            string name = prefab.m_itemData.m_shared.m_name;
            foreach (IContainer container in Boxes.QueryFrame.Get(station, AzuCraftyBoxesPlugin.mRange.Value))
            {
                if (!API.CanItemBePulled(container.GetPrefabName(), itemPrefab) || Boxes.CheckAndDecrement(container.ItemCount(name)) <= 0)
                    continue;
                container.RemoveItem(name, 1);
                return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    public static class SmelterOnAddOrePatch
    {
        // With an empty hand and nothing of it carried, the first allowed ore comes from a chest.
        public static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (item != null || user != Player.m_localPlayer || !AzuCraftyBoxesPlugin.fillAllModKey.Value.MainKey.Equals(KeyCode.None) && !Input.GetKey(AzuCraftyBoxesPlugin.fillAllModKey.Value.MainKey))
                return true;
            foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
            {
                if (conversion.m_from == null || user.GetInventory().HaveItem(conversion.m_from.m_itemData.m_shared.m_name)) continue;
                if (!Supply.TakeOne(__instance, conversion.m_from.name)) continue;
                __instance.GetComponent<ZNetView>().InvokeRPC("RPC_AddOre", conversion.m_from.name);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    public static class SmelterOnAddFuelPatch
    {
        public static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (item != null || user != Player.m_localPlayer || __instance.m_fuelItem == null || !Input.GetKey(AzuCraftyBoxesPlugin.fillAllModKey.Value.MainKey))
                return true;
            if (!Supply.TakeOne(__instance, __instance.m_fuelItem.name)) return true;
            __instance.GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
            return false;
        }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
    public static class CookingStationOnAddFuelSwitchPatch
    {
        public static bool Prefix(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (item != null || user != Player.m_localPlayer || __instance.m_fuelItem == null || !Input.GetKey(AzuCraftyBoxesPlugin.fillAllModKey.Value.MainKey))
                return true;
            if (!Supply.TakeOne(__instance, __instance.m_fuelItem.name)) return true;
            __instance.GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
            return false;
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    public static class FireplaceInteractPatch
    {
        // Holding the fill-all key fills the fire from nearby chests.
        public static bool Prefix(Fireplace __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (hold || user != Player.m_localPlayer || __instance.m_fuelItem == null || !Input.GetKey(AzuCraftyBoxesPlugin.fillAllModKey.Value.MainKey))
                return true;
            if (!Supply.TakeOne(__instance, __instance.m_fuelItem.name)) return true;
            __instance.GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
            __result = true;
            return false;
        }
    }

    // Finds a cookable item in a nearby chest when the player carries none.
    [HarmonyPatch(typeof(CookingStation), "FindCookableItem")]
    public static class CookingStationFindCookableItemPatch
    {
        public static ItemDrop.ItemData Item;
        public static IContainer Source;

        public static void Postfix(CookingStation __instance, ref ItemDrop.ItemData __result)
        {
            Item = null;
            Source = null;
            if (__result != null || MiscFunctions.ShouldPrevent()) return;
            foreach (CookingStation.ItemConversion conversion in __instance.m_conversion)
                foreach (IContainer container in Boxes.QueryFrame.Get(__instance, AzuCraftyBoxesPlugin.mRange.Value))
                {
                    ItemDrop.ItemData item = container.GetInventory()?.GetItem(conversion.m_from.m_itemData.m_shared.m_name);
                    if (item == null) continue;
                    (Item, Source, __result) = (item, container, item);
                    return;
                }
        }
    }

    // The item found in a chest is taken from that chest when it is cooked.
    [HarmonyPatch(typeof(CookingStation), "CookItem")]
    public static class CookingStationCookItemPatch
    {
        public static void Postfix(ItemDrop.ItemData item, bool __result)
        {
            if (!__result || item != CookingStationFindCookableItemPatch.Item || CookingStationFindCookableItemPatch.Source == null) return;
            CookingStationFindCookableItemPatch.Source.GetInventory().RemoveItem(item, 1);
            CookingStationFindCookableItemPatch.Source.Save();
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
    public static class WearNTearOnDestroyPatch
    {
        // A removed piece takes its chests out of the registry.
        public static void Prefix(WearNTear __instance)
        {
            foreach (Container container in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (container.GetComponentInParent<WearNTear>() == __instance)
                    Boxes.RemoveContainer(container);
        }
    }

    public static class OverrideHoverText
    {
        /// <summary>
        /// Empty in this stub, as are the hover-text methods of the two classes below, so calling
        /// them changes no hover text, unlike AzuCraftyBoxes, whose versions write the hover text
        /// of the station's switch.
        /// </summary>
        public static void UpdateAddOreSwitchHoverText(Smelter smelter)
        {
        }

        public static void UpdateAddWoodSwitchHoverText(Smelter smelter)
        {
        }
    }

    public static class OverrideHoverTextSg
    {
        public static void UpdateAddFuelSwitchHoverText(ShieldGenerator shieldGenerator)
        {
        }
    }

    public static class OverrideHoverTextFermenter
    {
        public static void UpdateAddSwitchHoverText(Fermenter fermenter)
        {
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
    public static class FireplaceGetHoverTextPatch
    {
        public static void Postfix(Fireplace __instance, ref string __result)
        {
            __result += "\n[<b>" + AzuCraftyBoxesPlugin.fillAllModKey.Value + "</b>] Add from nearby containers";
        }
    }

    [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
    public static class TurretGetHoverTextPatch
    {
        public static void Postfix(Turret __instance, ref string __result)
        {
            __result += "\n[<b>" + AzuCraftyBoxesPlugin.fillAllModKey.Value + "</b>] Add from nearby containers";
        }
    }
}
