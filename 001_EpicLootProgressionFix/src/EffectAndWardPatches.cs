/*
 * Harmony patches that change Epic Loot effects and some game systems, plus a ward check other
 * code can call. A stake's coins are refunded in two steps. First, the outgoing-hit postfix
 * records the target's health for the staked hit. Then the damage prefix consumes the stake and
 * pays out only if that same hit took health from above zero to zero or below. The item being
 * upgraded passes through a static field from the crafting prefix to the inventory postfix that
 * restores its durability.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class WagerRefund
{
  static HitData measuredHit;
  static float healthBeforeHit;

  static readonly AccessTools.FieldRef<HitData> StakedHit = AccessTools.StaticFieldRefAccess<HitData>(AccessTools.Field(typeof(Wager), "stakedHit"));
  static readonly AccessTools.FieldRef<int> StakedCoins = AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(Wager), "stakedCoins"));
  static readonly Action<Player, int> Refund = AccessTools.MethodDelegate<Action<Player, int>>(
    AccessTools.Method(typeof(Wager).Assembly.GetType("EpicLoot.General.CoinPurse"), "Refund"));

  [HarmonyPatch(typeof(Wager), nameof(Wager.OnDamageDealt))]
  [HarmonyPrefix]
  static bool RefundKill(Character __0, HitData hit)
  {
    var hit0 = StakedHit();
    var coins = StakedCoins();
    var measuredThisHit = measuredHit != null && measuredHit == hit;
    StakedHit() = null;
    StakedCoins() = 0;
    measuredHit = null;

    if (coins <= 0 || hit0 != hit || !measuredThisHit || !__0) return false;

    // On a peer that doesn't own the target, the stake goes to RangedHitConfirmation instead of
    // being judged by local health.
    if (!__0.IsOwner())
    {
      RangedHitConfirmation.ConfirmStake(__0, hit, coins);
      return false;
    }

    if (healthBeforeHit > 0 && __0.GetHealth() <= 0)
      Refund(Player.m_localPlayer, coins);
    return false;
  }

  [HarmonyPatch(typeof(Wager), nameof(Wager.ModifyOutgoingHit))]
  [HarmonyPostfix]
  static void RecordHealth(Character __0, HitData hit, Character attacker)
  {
    if (hit == null || !__0) return;
    // This compares references, so only the exact HitData instance that was staked gets measured.
    if (hit != StakedHit()) return;
    measuredHit = hit;
    healthBeforeHit = __0.GetHealth();
  }
}

internal static class UndyingGrace
{
  internal const float Seconds = 3;

  static readonly int BulwarkHash = "BulwarkStatusEffect".GetStableHashCode();

  internal static void Initialize(IntegrationPatches harmony)
  {
    harmony.Patch(
      AccessTools.Method(typeof(UndyingAbility), nameof(UndyingAbility.Trigger)),
      postfix: new HarmonyMethod(typeof(UndyingGrace), nameof(Shield)));
  }

  /// <summary>
  /// Runs after each undying trigger so the local player's bulwark effect has at least Seconds
  /// left. An active effect with 1.2 s remaining gets 1.8 s added to its ttl, and one with 5 s left
  /// is unchanged. Otherwise a new effect is added with its ttl set to Seconds.
  /// </summary>
  static void Shield()
  {
    var local = Player.m_localPlayer;
    var prefab = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(BulwarkHash) : null;
    if (!local || !prefab) return;

    var active = local.GetSEMan().GetStatusEffect(BulwarkHash);
    if (active)
    {
      var remaining = active.GetRemaningTime();
      if (remaining < Seconds) active.m_ttl += Seconds - remaining;
    }
    else
    {
      var shield = local.GetSEMan().AddStatusEffect(prefab);
      if (shield) shield.m_ttl = Seconds;
    }
  }
}

internal static class VanishHunters
{
  private const string HoldRpc = "valheim.epiclootprogressionfix.vanish-hunters";
  static readonly AccessTools.FieldRef<MonsterAI, float> TargetUpdateTime =
    AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");

  internal static void Initialize(IntegrationPatches harmony)
  {
    var patches = typeof(VanishHunters);
    harmony.Patch(
      AccessTools.Method(typeof(Vanish), nameof(Vanish.StartHiding)),
      prefix: new HarmonyMethod(patches, nameof(AnnounceHiding)));
    harmony.Patch(
      AccessTools.Method(typeof(Player), nameof(Player.Awake)),
      postfix: new HarmonyMethod(patches, nameof(RegisterHold)));
  }

  /// <summary>
  /// Registered on every player object as it wakes, so every peer can receive the announcement from
  /// any player's view. The handler treats the player it was registered on as the one who vanished.
  /// </summary>
  static void RegisterHold(Player __instance) =>
    GameFields.CharacterView(__instance)?.Register<Vector3, float, float>(HoldRpc,
      (sender, position, radius, seconds) => HoldHunters(__instance, position, radius, seconds));

  static void AnnounceHiding(Player player, float seconds, float radius)
  {
    var view = GameFields.CharacterView(player);
    if (!view || !view.IsValid()) return;

    view.InvokeRPC(ZNetView.Everybody, HoldRpc, player.transform.position, radius, seconds);
  }

  /// <summary>
  /// Distances are compared squared, so a radius of 10 admits monsters within 100 squared units.
  /// Only player hunters with no target, or targeting the hider, are affected. Their target update
  /// timer is set to the hiding duration, and only on the peer that owns them.
  /// </summary>
  static void HoldHunters(Player vanished, Vector3 position, float radius, float seconds)
  {
    foreach (var instance in BaseAI.BaseAIInstances)
      if (instance is MonsterAI ai && ai.HuntPlayer() && (instance.transform.position - position).sqrMagnitude <= radius * radius)
      {
        var target = ai.GetTargetCreature();
        if (!target || target == vanished)
        {
          var view = instance.GetComponent<ZNetView>();
          if (view && view.IsValid() && view.IsOwner()) TargetUpdateTime(ai) = seconds;
        }
      }
  }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class UpgradeDurability
{
  /// <summary>
  /// Set only while DoCrafting runs. The finalizer clears it even if crafting throws, so a stale
  /// item can't match a later AddItem.
  /// </summary>
  internal static ItemDrop.ItemData Upgrading;

  static void Prefix(ItemDrop.ItemData ___m_craftUpgradeItem) => Upgrading = ___m_craftUpgradeItem;
  static void Finalizer() => Upgrading = null;
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
internal static class UpgradedItemDurability
{
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void Postfix(ItemDrop.ItemData __result)
  {
    var ready = UpgradeDurability.Upgrading;
    // Matches by shared name and clears the marker on the first match, so only one added item per
    // crafting call gets full durability.
    if (ready == null || __result?.m_shared == null || __result.m_shared.m_name != ready.m_shared?.m_name) return;

    UpgradeDurability.Upgrading = null;
    __result.m_durability = __result.GetMaxDurability();
  }
}

[HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
internal static class BerrylessVineHover
{
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void Postfix(Pickable __instance, ZNetView ___m_nview, ref string __result)
  {
    if (!__instance.TryGetComponent<Vine>(out var vine)) return;

    // Blanks the prompt for vines that can hold no berries, and for picked vines whose regrowth
    // PickableRegrowth reports as overdue.
    if (vine.m_maxBerriesWithinBlocker <= 0 || (__instance.GetPicked() && ___m_nview.IsValid() && PickableRegrowth.Overdue(__instance, ___m_nview))) __result = "";
  }
}

[HarmonyPatch(typeof(Vine), nameof(Vine.Awake))]
internal static class AshvineClusters
{
  /// <summary>
  /// As a prefix, this sets the limit before Vine.Awake's body executes.
  /// </summary>
  static void Prefix(Vine __instance)
  {
    if (Utils.GetPrefabName(__instance.gameObject) == "VineAsh")
      __instance.m_maxBerriesWithinBlocker = 2;
  }
}

// A station counts as unwarded when no active ward covers it.
internal static class WardAccess
{
  static readonly Func<PrivateArea, bool> Enabled =
    AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
  static readonly Func<PrivateArea, Vector3, float, bool> Inside =
    AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
  static readonly Func<PrivateArea, long, bool> Permitted =
    AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
  static readonly List<PrivateArea> Wards =
    (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);

  /// <summary>
  /// A player id of zero is never allowed. The first enabled ward covering the station that was
  /// built by the player, or that permits them, grants access. If wards cover the station but none
  /// of them permits the player, the result is false. With no covering ward, the result is true.
  /// </summary>
  internal static bool Allowed(Component station, long playerId)
  {
    if (playerId == 0) return false;

    var warded = false;
    foreach (var ward in Wards)
    {
      if (!ward || !Enabled(ward) || !Inside(ward, station.transform.position, 0f)) continue;

      warded = true;
      if (ward.GetComponent<Piece>().GetCreator() == playerId || Permitted(ward, playerId)) return true;
    }
    return !warded;
  }
}
