/*
 * Makes boss kills produce at least one magic piece of equipment. The reward for the boss
 * currently being handled is kept per thread. The begin methods save the outer reward in __state
 * and set a new one, and EndDeath restores it, so nested scopes unwind correctly. While the reward
 * still needs equipment, an equipment drop skips its drop-type roll, and spawning it sets the
 * guaranteeing flag; the first magic item of an allowed type clears the need.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BossLoot
{
  /// <summary>
  /// One instance per boss death, shared by every drop rolled in that scope.
  /// </summary>
  private sealed class Reward { internal bool NeedsEquipment = true; }

  /// <summary>
  /// ThreadStatic keeps a scope on one thread from seeing another thread's boss.
  /// </summary>
  [ThreadStatic] private static Reward current;
  [ThreadStatic] private static bool guaranteeing;

  /// <summary>
  /// True only inside an equipment spawn for a boss that has not yet produced magic equipment.
  /// </summary>
  internal static bool NeedsFallback => current != null && current.NeedsEquipment && guaranteeing;

  internal static void Initialize(IntegrationPatches harmony)
  {
    var type = typeof(BossLoot);
    CreatureLootScope.Patch(harmony, type);

    harmony.Patch(
      AccessTools.Method(typeof(LootRoller), nameof(LootRoller.SelectDropType)),
      new HarmonyMethod(type, nameof(ReserveEquipment)));
    harmony.Patch(
      AccessTools.Method(typeof(LootRoller), nameof(LootRoller.SpawnNormalItem)),
      new HarmonyMethod(type, nameof(BeginEquipment)),
      new HarmonyMethod(type, nameof(EquipmentCreated)), null,
      new HarmonyMethod(type, nameof(EndEquipment)));
  }

  private static Reward ForBoss(string name)
  {
    var character = string.IsNullOrEmpty(name) ? null
      : ZNetScene.instance.GetPrefab(name)?.GetComponent<Character>();

    // Only prefabs that are bosses with a positive BossOrder get a reward; an empty name, a
    // missing prefab or a non-boss yields null, so no guarantee applies.
    return character != null && character.IsBoss() && character.BossOrder() > 0
      ? new Reward() : null;
  }

  private static void BeginDeath(CharacterDrop __0, out Reward __state)
  {
    __state = current;

    var dead = __0 ? __0.GetComponent<Character>() : null;

    // Tamed characters never count as a boss kill.
    current = dead && !dead.IsTamed()
      ? ForBoss(EpicLoot.EpicLoot.GetCharacterCleanName(dead)) : null;
  }

  private static void BeginCorpse(Ragdoll __0, out Reward __state)
  {
    __state = current;

    var view = __0 ? __0.GetComponent<ZNetView>() : null;
    current = view && view.IsValid()
      ? ForBoss(view.GetZDO().GetString("characterName")) : null;
  }

  private static void EndDeath(Reward __state) => current = __state;

  private static bool Equipment(LootDrop drop)
  {
    ItemDrop item = drop == null ? null
      : ObjectDB.instance.GetItemPrefab(drop.Item)?.GetComponent<ItemDrop>();

    return item && EpicLoot.EpicLoot.IsAllowedMagicItemType(item.m_itemData);
  }

  /// <summary>
  /// Returning false skips SelectDropType and returns the default LootDropType. This happens only
  /// when a boss still needs equipment, the drop is an allowed magic item type and the second
  /// argument is false.
  /// </summary>
  private static bool ReserveEquipment(LootDrop lootDrop, bool __1, ref LootDropType __result)
  {
    if (current == null || !current.NeedsEquipment || __1 || !Equipment(lootDrop))
      return true;

    __result = default;
    return false;
  }

  private static void BeginEquipment(LootDrop lootDrop, out bool __state)
  {
    __state = guaranteeing;
    // The previous value goes into __state so EndEquipment can restore it when spawns nest.
    guaranteeing = current != null && current.NeedsEquipment && Equipment(lootDrop);
  }

  private static void EquipmentCreated(object output)
  {
    if (NeedsFallback && LootOutput.Items(output).Any(
          item => EpicLoot.EpicLoot.IsAllowedMagicItemType(item) && item.IsMagic()))
    {
      // Only the first qualifying magic item clears the need; after that, equipment drops roll
      // normally.
      current.NeedsEquipment = false;
    }
  }

  private static void EndEquipment(bool __state) => guaranteeing = __state;
}
