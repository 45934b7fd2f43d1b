/*
 * Points the skill-range roll and the ammo damage calculation at the item whose tooltip is being
 * built. BeginTooltip stores that item in Item for the duration of GetTooltip. While Item is set,
 * GetRandomSkillRange and ammo GetDamage calls run under WeaponTooltip.AsIfEquipped hands, and
 * ammo skills are swapped for the firing weapon's skill. Every prefix saves the previous state for
 * its finalizer to restore.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

// A loot shard's parent overload supplies a fallback skill and then calls into
// a deterministic range that ignores the synthesized weapon. Patch both the
// skill and ammo-damage paths with the same AsIfEquipped hands so the visible
// bonus and the rolled range can't disagree.
[HarmonyPatch]
internal static class WeaponTooltipRange
{
  internal static ItemDrop.ItemData Item;

  /// <summary>
  /// Runs first so that later prefixes already see Item. The saved value lets nested tooltips
  /// restore the outer item.
  /// </summary>
  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
  [HarmonyPrefix]
  [HarmonyPriority(Priority.First)]
  private static void BeginTooltip(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
  {
    __state = Item;
    Item = item;
  }

  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
  [HarmonyFinalizer]
  private static void EndTooltip(ItemDrop.ItemData __state) => Item = __state;

  private static readonly Dictionary<string, Skills.SkillType> FiringSkills = new();

  [HarmonyPatch(typeof(Skills), nameof(Skills.GetRandomSkillRange))]
  [HarmonyPrefix]
  [HarmonyPriority(Priority.First)]
  private static void BeginRange(ref Skills.SkillType skillType, out HandOverride.Hands __state)
  {
    // With no tooltip item, AsIfEquipped returns the hands unchanged.
    __state = WeaponTooltip.AsIfEquipped(Item);
    // Only the ammo's own skill is swapped, so the ammo's roll uses the skill of a weapon that
    // fires it.
    if (WeaponTooltip.IsAmmo(Item) && skillType == Item.m_shared.m_skillType)
      skillType = FiringSkill(Item);
  }

  [HarmonyPatch(typeof(Skills), nameof(Skills.GetRandomSkillRange))]
  [HarmonyFinalizer]
  private static void EndRange(HandOverride.Hands __state) => HandOverride.Active = __state;

  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
    typeof(int), typeof(float))]
  [HarmonyPrefix]
  private static void BeginAmmoDamage(ItemDrop.ItemData __instance, out HandOverride.Hands __state)
  {
    // Other items keep the current hands, which the finalizer writes back unchanged.
    __state = ReferenceEquals(__instance, Item) && WeaponTooltip.IsAmmo(__instance)
      ? WeaponTooltip.AsIfEquipped(__instance) : HandOverride.Active;
  }

  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
    typeof(int), typeof(float))]
  [HarmonyFinalizer]
  private static void EndAmmoDamage(HandOverride.Hands __state) => HandOverride.Active = __state;

  private static Skills.SkillType FiringSkill(ItemDrop.ItemData ammo)
  {
    string type = ammo.m_shared.m_ammoType;
    // Ammo with no ammo type keeps its own skill and is not cached.
    if (string.IsNullOrEmpty(type)) return ammo.m_shared.m_skillType;
    if (FiringSkills.TryGetValue(type, out var known)) return known;

    // The first weapon prefab with a matching ammo type wins. The answer, fallback included, is
    // cached per ammo type.
    var weapon = ObjectDB.instance.m_items.Select(prefab => prefab.GetComponent<ItemDrop>()).FirstOrDefault(drop =>
      drop != null && drop.m_itemData.IsWeapon() && drop.m_itemData.m_shared.m_ammoType == type);
    return FiringSkills[type] = weapon != null ? weapon.m_itemData.m_shared.m_skillType : ammo.m_shared.m_skillType;
  }
}
