/*
 * Lets an armor stand keep one utility and one trinket item that its own slots cannot hang. Each
 * item is stored as a byte record under its own key on the stand's ZDO, next to the game's
 * per-slot keys. A prefix on UseItem decides whether vanilla handles an item or the item goes into
 * an extra record. Storing waits until this client owns the stand, through the shared pending
 * window that WhenOwner and Wait manage. Postfixes on the drop RPC and on OnDestroyed drop the
 * extra records, but only on the owner, so each item drops once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix {
  internal static class ArmorStandStorage {
    /// <summary>
    /// Utility and Trinket are indices into both ExtraKeys and ExtraTypes, so the order of those
    /// two arrays must stay the same.
    /// </summary>
    internal const int Utility = 0;
    internal const int Trinket = 1;
    internal const byte Format = 1;
    /// <summary>
    /// Stable hashes give every client the same ZDO key.
    /// </summary>
    internal static readonly int[] ExtraKeys = new int[] {
      StringExtensionMethods.GetStableHashCode("epicloot_progression_stand_utility"),
      StringExtensionMethods.GetStableHashCode("epicloot_progression_stand_trinket"),
    };
    private static readonly ItemDrop.ItemData.ItemType[] ExtraTypes = new ItemDrop.ItemData.ItemType[] { ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket };
    /// <summary>
    /// The highest Version.Item value is written into every record so Load knows which layout to
    /// read back.
    /// </summary>
    private static readonly byte ItemVersion = (byte)Enum.GetValues(typeof(Version.Item)).Cast<int>().Max();
    internal static readonly AccessTools.FieldRef<ArmorStand, ZNetView> View = AccessTools.FieldRefAccess<ArmorStand, ZNetView>("m_nview");
    private static int[] itemKeys = Array.Empty<int>();
    private static int[] variantKeys = Array.Empty<int>();

    // The game's own keys, extended on demand to cover every vanilla slot.
    internal static int ItemKey(int index) {
      // Both caches grow together, so after any ItemKey call variantKeys[index] is valid. For
      // example, index 3 on empty caches builds keys for slots 0 to 10.
      if (index >= itemKeys.Length) {
        itemKeys = Enumerable.Range(0, index + 8).Select(slot => ($"{slot}_item").GetStableHashCode()).ToArray();
        variantKeys = Enumerable.Range(0, index + 8).Select(slot => ($"{slot}_variant").GetStableHashCode()).ToArray();
      }
      return itemKeys[index];
    }

    /// <summary>
    /// A Switch whose parent is a stand but which is not one of its slot switches still gives null.
    /// </summary>
    internal static ArmorStand Stand(Switch control) {
      ArmorStand stand = control.GetComponentInParent<ArmorStand>();
      if (stand == null) return null;
      foreach (ArmorStand.ArmorStandSlot slot in stand.m_slots) if (slot.m_switch == control) return stand;
      return null;
    }

    /// <summary>
    /// There is one pending request for all stands at once, not one per stand.
    /// </summary>
    private static ArmorStand pending;
    private static float pendingUntil;
    private const float OwnershipSeconds = 3f;

    internal static bool Pending(ArmorStand stand) => pending == stand && Time.time < pendingUntil;

    /// <summary>
    /// Runs the action at once if this client owns the stand. Otherwise it requests ownership and
    /// polls. While any request is pending, further calls are dropped without a message, whichever
    /// stand they target.
    /// </summary>
    internal static void WhenOwner(ArmorStand stand, Player player, Action<ZNetView> action) {
      if (Time.time < pendingUntil) return;
      ZNetView view = View(stand);
      if (view.IsOwner()) action(view);
      else {
        view.InvokeRPC("RPC_RequestOwn");
        pending = stand;
        pendingUntil = Time.time + OwnershipSeconds;
        player.StartCoroutine(Wait(stand, view, player, action));
      }
    }

    /// <summary>
    /// Polls every frame until ownership arrives, the stand or view goes away, or the window ends.
    /// The finally block clears the pending state on every exit, including when the action throws.
    /// </summary>
    private static System.Collections.IEnumerator Wait(ArmorStand stand, ZNetView view, Player player, Action<ZNetView> action) {
      try {
        while (stand && view.IsValid() && !view.IsOwner() && Time.time < pendingUntil) yield return null;
        // If the local player has changed, the request ends with no message.
        if (!stand || !view.IsValid() || player != Player.m_localPlayer) yield break;
        if (view.IsOwner()) action(view);
        else player.Message(MessageHud.MessageType.Center, "The armor stand did not respond.");
      } finally {
        pending = null;
        pendingUntil = 0;
      }
    }

    /// <summary>
    /// Only chest and legs items, or items whose prefab has an "attach" or "attach_skin" child, can
    /// hang in a native slot. The first slot that lists the item's apparent type (its attach
    /// override if set), or lists no types at all, wins. A utility item with no attach child gives
    /// -1.
    /// </summary>
    internal static int NativeSlot(ArmorStand stand, ItemDrop.ItemData item) {
      ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
      Transform prefab = item.m_dropPrefab.transform;
      if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs && !prefab.Find("attach") && !prefab.Find("attach_skin")) return -1;
      ItemDrop.ItemData.ItemType apparent = item.m_shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? item.m_shared.m_attachOverride : type;
      for (int i = 0; i < stand.m_slots.Count; i++) if (stand.m_slots[i].m_supportedTypes.Count == 0 || stand.m_slots[i].m_supportedTypes.Contains(apparent)) return i;
      return -1;
    }

    internal static int ExtraFor(ArmorStand stand, ItemDrop.ItemData item) {
      int extra = Array.IndexOf(ExtraTypes, item.m_shared.m_itemType);
      // A utility or trinket item that fits a native slot goes there, so it gets -1 here.
      return extra < 0 || NativeSlot(stand, item) >= 0 ? -1 : extra;
    }

    internal static ItemDrop.ItemData.ItemType ExtraType(int extra) => ExtraTypes[extra];

    /// <summary>
    /// An empty slot gives null with unreadable false. A hash with no known prefab gives null with
    /// unreadable true.
    /// </summary>
    internal static ItemDrop.ItemData Native(ZDO zdo, int index, out bool unreadable) {
      int hash = zdo.GetInt(ItemKey(index));
      GameObject prefab = hash == 0 ? null : ObjectDB.instance.GetItemPrefab(hash);
      unreadable = hash != 0 && prefab == null;
      if (prefab == null) return null;
      ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
      item.m_dropPrefab = prefab;
      ItemDrop.LoadFromZDO(item, zdo, index);
      return item;
    }

    /// <summary>
    /// Reads only the prefab type without cloning. It gives None for empty and unknown slots alike.
    /// </summary>
    internal static ItemDrop.ItemData.ItemType NativeType(ZDO zdo, int index) {
      int hash = zdo.GetInt(ItemKey(index));
      GameObject prefab = hash == 0 ? null : ObjectDB.instance.GetItemPrefab(hash);
      return prefab ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
    }

    internal static void SetNative(ZNetView view, int index, ItemDrop.ItemData item) {
      ZDO zdo = view.GetZDO();
      // Calling ItemKey first also grows variantKeys, which is indexed below.
      int key = ItemKey(index);
      if (item == null) {
        zdo.Set(key, 0);
        // The RPC goes to everybody so every client updates the visual.
        view.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", new object[] { index, 0, 0 });
        return;
      }
      ItemDrop.ItemData unworn = Unworn(item);
      int prefab = item.m_dropPrefab.name.GetStableHashCode();
      zdo.Set(key, prefab);
      zdo.Set(variantKeys[index], unworn.m_variant);
      ItemDrop.SaveToZDO(unworn, zdo, index);
      view.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", new object[] { index, prefab, unworn.m_variant });
    }

    internal static bool HasExtra(ZDO zdo, int extra) {
      byte[] bytes = zdo.GetByteArray(ExtraKeys[extra]);
      return bytes != null && bytes.Length > 0;
    }

    // Own format: [1][prefab name][item version][saved item]; unknown prefabs and malformed bodies are unreadable.
    internal static ItemDrop.ItemData Extra(ZDO zdo, int extra, out bool unreadable) {
      // A record is accepted only when the first byte is 1, the prefab is known, its type matches
      // the slot, Load returns the prefab's hash, and the read ends exactly at the last byte.
      // Truncated data, trailing bytes or a wrong type all set unreadable.
      byte[] bytes = zdo.GetByteArray(ExtraKeys[extra]);
      unreadable = false;
      if (bytes == null || bytes.Length == 0) return null;
      try {
        ZPackage package = new ZPackage(bytes);
        GameObject prefab = package.ReadByte() == 1 ? ObjectDB.instance.GetItemPrefab(package.ReadString()) : null;
        ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : null;
        if (item != null && item.m_shared.m_itemType == ExtraTypes[extra]) {
          item.m_dropPrefab = prefab;
          Version.Item version = (Version.Item)package.ReadByte();
          if (ItemDrop.ItemData.Load(package, item, version) == prefab.name.GetStableHashCode() && package.GetPos() == bytes.Length) return item;
        }
      } catch (System.IO.EndOfStreamException) {
      }
      unreadable = true;
      return null;
    }

    internal static void SetExtra(ZDO zdo, int extra, ItemDrop.ItemData item) {
      // Clearing writes an empty array, which HasExtra reads as empty.
      if (item == null) { zdo.Set(ExtraKeys[extra], Array.Empty<byte>()); return; }
      ZPackage package = new ZPackage();
      package.Write((byte)1);
      package.Write(item.m_dropPrefab.name);
      package.Write(ItemVersion);
      Unworn(item).Save(package);
      zdo.Set(ExtraKeys[extra], package.GetArray());
    }

    /// <summary>
    /// Stores a copy with stack 1 and not equipped, so the player's own item is left unchanged.
    /// </summary>
    private static ItemDrop.ItemData Unworn(ItemDrop.ItemData item) {
      ItemDrop.ItemData clone = item.Clone();
      clone.m_stack = 1;
      clone.m_equipped = false;
      return clone;
    }

    /// <summary>
    /// Only one utility item fits per stand: an extra record or any native slot that holds a
    /// utility item counts as taken.
    /// </summary>
    internal static bool UtilityTaken(ArmorStand stand, ZDO zdo) {
      if (HasExtra(zdo, 0)) return true;
      for (int i = 0; i < stand.m_slots.Count; i++) if (NativeType(zdo, i) == ItemDrop.ItemData.ItemType.Utility) return true;
      return false;
    }

    /// <summary>
    /// Readable records drop with an upward push and are cleared. Unreadable records are only
    /// logged and stay in place.
    /// </summary>
    private static void DropExtras(ArmorStand stand) {
      ZDO zdo = View(stand).GetZDO();
      for (int i = 0; i < ExtraKeys.Length; i++) { ItemDrop.ItemData item = Extra(zdo, i, out bool unreadable); if (unreadable) Debug.LogWarning($"[EpicLoot Progression Fix] An armor stand keeps an unreadable {ExtraTypes[i]} record at {stand.transform.position}."); if (item != null) {
        ItemDrop drop = ItemDrop.DropItem(item, 1, stand.m_dropSpawnPoint.position, stand.m_dropSpawnPoint.rotation);
        drop.GetComponent<Rigidbody>().linearVelocity = Vector3.up * 4f;
        stand.m_destroyEffects.Create(stand.m_dropSpawnPoint.position, Quaternion.identity);
        SetExtra(zdo, i, null);
      } }
    }

    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.UseItem))]
    private static class Attach {
      private static bool Prefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result) {
        ZNetView view = View(__instance);
        // Without a valid view or access, vanilla handles and refuses the use.
        if (!view.IsValid() || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false)) return true;
        // Swallows the use while this stand's ownership request is pending, so the item is not
        // stored twice.
        if (Pending(__instance)) { __result = true; return false; }
        ZDO zdo = view.GetZDO();
        bool retrieve = item == null;
        if (retrieve) {
          // Extras are retrieved only once the native slots are empty. Until then vanilla takes
          // the native items first.
          if (__instance.GetNrOfAttachedItems() > 0 || (!HasExtra(zdo, Utility) && !HasExtra(zdo, Trinket))) return true;
          // The owner's Retrieve postfix drops both extras.
          view.InvokeRPC("RPC_DropItemByName", caller.name);
          __result = true;
          return false;
        }
        int extra = ExtraFor(__instance, item);
        if (extra < 0) {
          // A utility item that fits natively is still refused while an extra utility is stored.
          if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || !HasExtra(zdo, Utility)) return true;
          __result = false;
          return false;
        }
        __result = user is Player && !(extra == Utility ? UtilityTaken(__instance, zdo) : HasExtra(zdo, extra));
        // Storing waits for ownership. Store checks again because the inventory or the stand may
        // have changed meanwhile.
        if (__result) WhenOwner(__instance, (Player)user, owned => Store(__instance, owned, (Player)user, item, extra));
        return false;
      }

      private static void Store(ArmorStand stand, ZNetView view, Player player, ItemDrop.ItemData item, int extra) {
        ZDO zdo = view.GetZDO();
        if (!player.GetInventory().ContainsItem(item) || (extra == Utility ? UtilityTaken(stand, zdo) : HasExtra(zdo, extra))) return;
        // The record is written before the item leaves the inventory.
        SetExtra(zdo, extra, item);
        player.UnequipItem(item);
        player.GetInventory().RemoveOneItem(item);
        stand.m_effects.Create(stand.transform.position, Quaternion.identity);
        Game.instance.IncrementPlayerStat(PlayerStatType.ArmorStandUses);
      }
    }

    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.RPC_DropItemByName))]
    private static class Retrieve {
      private static void Postfix(ArmorStand __instance, string name) {
        if (!View(__instance).IsOwner()) return;
        // Any of the stand's own switch names drops both extras at once.
        foreach (ArmorStand.ArmorStandSlot slot in __instance.m_slots) if (slot.m_switch.name == name) { DropExtras(__instance); return; }
      }
    }

    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.OnDestroyed))]
    private static class Destroyed {
      private static void Postfix(ArmorStand __instance) { if (View(__instance).IsOwner()) DropExtras(__instance); }
    }
  }
}
