/*
 * Makes the damage-with-magic-effects calculation see the hands the local player would have after
 * equipping the inspected item. The prefix sets HandOverride.Active through AsIfEquipped and keeps
 * the previous value. The finalizer restores that value even when the original throws.
 * HandsAfterEquipping predicts the right and left hands from the current ones.
 */
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

// A loot shard's damage roll depends on the equipped weapon. The tooltip may be
// inspecting ammo or a second weapon, so make HandOverride represent the
// weapon choice before using its private code unchanged.
[HarmonyPatch(typeof(MagicItemEffects.ModifyDamage),
  nameof(MagicItemEffects.ModifyDamage.GetDamageWithMagicEffects))]
internal static class WeaponTooltip
{
  private static void Prefix(ItemDrop.ItemData item, out HandOverride.Hands __state)
  {
    __state = AsIfEquipped(item);
  }

  private static void Finalizer(HandOverride.Hands __state)
  {
    HandOverride.Active = __state;
  }

  internal static HandOverride.Hands AsIfEquipped(ItemDrop.ItemData item)
  {
    // The previous hands are returned in every case. With no item or no local player, or for an
    // equipped item or an unhandled type, nothing changes.
    var previous = HandOverride.Active;
    var humanoid = Player.m_localPlayer;
    if (item == null || humanoid == null) return previous;

    // For ammo, Equipped is null when that ammo is already loaded; otherwise it is the ammo
    // itself.
    if (IsAmmo(item))
      HandOverride.Active = new HandOverride.Hands
      {
        Player = humanoid, Ammo = item, Equipped = humanoid.GetAmmoItem() == item ? null : item
      };
    else if (!humanoid.IsItemEquiped(item) &&
      HandsAfterEquipping(humanoid, item, out var right, out var left))
      HandOverride.Active = new HandOverride.Hands
      {
        Player = humanoid, Right = right, Left = left, Ammo = humanoid.GetAmmoItem(), Equipped = item
      };
    return previous;
  }

  internal static bool IsAmmo(ItemDrop.ItemData item) => Is(item, ItemDrop.ItemData.ItemType.Ammo);

  private static bool HandsAfterEquipping(Humanoid humanoid, ItemDrop.ItemData item,
    out ItemDrop.ItemData right, out ItemDrop.ItemData left)
  {
    right = GameFields.RightItem(humanoid);
    left = GameFields.LeftItem(humanoid);
    var type = item.m_shared.m_itemType;

    // Two-handers and tools take the right hand and bows take the left, emptying the other hand.
    if (type is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Tool)
    { right = item; left = null; return true; }
    if (type is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
    { right = null; left = item; return true; }
    if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon)
    {
      // A right-hand torch with a free left hand moves to the left. With a torch in the right
      // hand, equipping a sword gives sword right, torch left.
      if (Is(right, ItemDrop.ItemData.ItemType.Torch) && left == null) left = right;
      if (!Is(left, ItemDrop.ItemData.ItemType.Shield) &&
        !Is(left, ItemDrop.ItemData.ItemType.Torch)) left = null;
      right = item;
      return true;
    }
    if (type == ItemDrop.ItemData.ItemType.Shield)
    {
      if (!Is(right, ItemDrop.ItemData.ItemType.OneHandedWeapon) &&
        !Is(right, ItemDrop.ItemData.ItemType.Torch)) right = null;
      left = item;
      return true;
    }
    if (type == ItemDrop.ItemData.ItemType.Torch)
    {
      // A torch joins a one-handed weapon when the left hand is empty. Otherwise it takes the
      // right hand and keeps only a shield on the left.
      if (Is(right, ItemDrop.ItemData.ItemType.OneHandedWeapon) && left == null)
        left = item;
      else
      {
        if (!Is(left, ItemDrop.ItemData.ItemType.Shield)) left = null;
        right = item;
      }
      return true;
    }
    return false;
  }

  private static bool Is(ItemDrop.ItemData item, ItemDrop.ItemData.ItemType type)
    => item != null && item.m_shared.m_itemType == type;
}
