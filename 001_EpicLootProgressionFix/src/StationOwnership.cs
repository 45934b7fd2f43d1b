/*
 * When a networked station's recorded owner has left the session, ownership passes to the local
 * player. A prefix on each listed interaction reads the instance's m_nview and calls TakeOver,
 * which claims the ZDO only when OwnerGone finds no connected player holding it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// When the local player uses a station, stand or door whose ZDO owner is no
// longer connected, the player claims ownership before the interaction runs.
[HarmonyPatch]
internal static class StationOwnership
{
  static IEnumerable<MethodBase> TargetMethods()
  {
    foreach (var name in new[] { "OnAddOre", "OnAddFuel", "OnEmpty" })
      yield return AccessTools.Method(typeof(Smelter), name);
    foreach (var name in new[] { "OnAddFoodSwitch", "OnAddFuelSwitch", "OnInteract", "OnUseItem" })
      yield return AccessTools.Method(typeof(CookingStation), name);
    foreach (var type in new[] { typeof(Fermenter), typeof(Fireplace), typeof(Turret), typeof(ItemStand) })
    {
      yield return AccessTools.Method(type, "Interact");
      yield return AccessTools.Method(type, "UseItem");
    }
    yield return AccessTools.Method(typeof(ArmorStand), "UseItem");
    yield return AccessTools.Method(typeof(Door), "Interact");
    yield return AccessTools.Method(typeof(Container), "Interact");
  }

#pragma warning disable IDE0060
  [HarmonyPriority(Priority.First + 2)]
  static void Prefix(Component __instance, object[] __args)
  {
    // The interacting Humanoid is found by type among the arguments, since the patched signatures
    // differ; calls with none, or made by another player, are ignored.
    var player = __args.OfType<Humanoid>().FirstOrDefault();
    if (!player || player != Player.m_localPlayer)
      return;
    TakeOver(Traverse.Create(__instance).Field<ZNetView>("m_nview").Value);
  }
#pragma warning restore

  internal static void TakeOver(ZNetView view)
  {
    if (view && view.IsValid() && !view.IsOwner() && OwnerGone(view))
      view.ClaimOwnership();
  }

  internal static bool OwnerGone(ZNetView view) => Gone(view.GetZDO().GetOwner());

  /// <summary>
  /// Owner 0 always counts as gone. Otherwise gone needs ZNet, an owner other than this session,
  /// and every listed player to have a set character ID with a different UserID; a single unset ID
  /// in the list keeps the current owner.
  /// </summary>
  internal static bool Gone(long owner) => owner is 0 ||
    ZNet.instance && owner != ZDOMan.GetSessionID() &&
    ZNet.instance.GetPlayerList().All(info => !info.m_characterID.IsNone() &&
      info.m_characterID.UserID != owner);
}
