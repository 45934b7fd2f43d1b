using BepInEx.Logging;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using EpicLoot_UnityLib;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// The game's private fields this mod reads or writes.
/// </summary>
internal static class GameFields
{
    internal static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Character, bool> Blocking =
        AccessTools.FieldRefAccess<Character, bool>("m_blocking");
    internal static readonly AccessTools.FieldRef<Character, bool> AttackHold =
        AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
    internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    internal static readonly AccessTools.FieldRef<Player, int> InteractMask =
        AccessTools.FieldRefAccess<Player, int>("m_interactMask");
    internal static readonly AccessTools.FieldRef<SEMan, Character> StatusCharacter =
        AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    internal static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    internal static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    internal static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    internal static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> ProjectileWeapon =
        AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
    internal static readonly AccessTools.FieldRef<Aoe, Character> AoeOwner =
        AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
    internal static readonly AccessTools.FieldRef<Aoe, ZNetView> AoeView =
        AccessTools.FieldRefAccess<Aoe, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory =
        AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
    internal static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
        AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
    internal static readonly AccessTools.FieldRef<Inventory, Action> InventoryChanged =
        AccessTools.FieldRefAccess<Inventory, Action>("m_onChanged");
    internal static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearView =
        AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<PlayerProfile, byte[]> ProfileData =
        AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");
    internal static readonly AccessTools.FieldRef<ConvertUI, MaterialConversionType> ConversionMode =
        AccessTools.FieldRefAccess<ConvertUI, MaterialConversionType>("_mode");
}

/// <summary>
/// Gives the Gjall its configured base mass when it wakes.
/// </summary>
[HarmonyPatch(typeof(Character), "Awake")]
internal static class GjallMass
{
    private static readonly AccessTools.FieldRef<Character, float> OriginalMass =
        AccessTools.FieldRefAccess<Character, float>("m_originalMass");

    /// <summary>
    /// Sets both the stored original mass and the rigidbody's mass.
    /// </summary>
    [HarmonyPostfix]
    static void Initialized(Character __instance)
    {
        if (Utils.GetPrefabName(__instance.gameObject) != "Gjall")
            return;
        OriginalMass(__instance) = Plugin.GjallBaseMass.Value;
        __instance.GetComponent<Rigidbody>().mass = Plugin.GjallBaseMass.Value;
    }
}

/// <summary>
/// Counts EpicLoot carry enchantments on armour and accessories that the listed EAQS mod
/// will return to the player's body, without installed-mod hard references in the solution.
/// </summary>
internal static class GraveCarryWeight
{
    static Func<Player, ItemDrop.ItemData, string, bool> willEquip;
    static Func<ItemDrop.ItemData, object> slotOf;
    static PropertyInfo slotId;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out var eaqs))
            return;

        var eaqsAssembly = eaqs.Instance.GetType().Assembly;
        var auto = AccessTools.Method(eaqsAssembly.GetType("EquipmentAndQuickSlots.DeathPatches", true),
            "IsItemToEquip");
        var equipmentSlots = eaqsAssembly.GetType("EquipmentAndQuickSlots.Slots", true);
        var slot = AccessTools.Method(equipmentSlots, "GetItemSlot");
        slotId = equipmentSlots.GetNestedType("Slot").GetProperty("ID");
        if (auto is null || slot is null || slotId is null)
            throw new InvalidOperationException("EquipmentAndQuickSlots' grave auto-equip check moved.");
        willEquip = AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, string, bool>>(auto);
        slotOf = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, object>>(slot);
        harmony.Patch(AccessTools.Method(typeof(TombStone), "EasyFitInInventory"),
            prefix: new HarmonyMethod(typeof(GraveCarryWeight), nameof(Prefix)),
            finalizer: new HarmonyMethod(typeof(GraveCarryWeight), nameof(Finalizer)));
        log.LogInfo("Grave recovery counts EpicLoot carry enchantments on returned armor and accessories.");
    }

    /// <summary>
    /// Raises the carry limit by the bonus of the gear that will be equipped from the grave.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(Player player, Container ___m_container, out float __state)
    {
        __state = 0;
        if (player != Player.m_localPlayer || player == null || player.IsDead() || player.InAttack() ||
            player.InDodge() || (player.IsSwimming() && !player.IsOnGround()))
            return;

        var profile = Game.instance.GetPlayerProfile().GetPlayerID().ToString();
        var returnAt = new Dictionary<string, ItemDrop.ItemData>();
        foreach (var item in ___m_container.GetInventory().GetAllItems()
                     .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
        {
            if (!IsArmorOrAccessory(item.m_shared.m_itemType) || !willEquip(player, item, profile))
                continue;
            if (item.m_shared.m_useDurability && item.m_durability <= 0 &&
                item.GetMagicItem()?.HasEffect(MagicEffectType.Indestructible) != true)
                continue;
            if (!(item.m_shared.m_dlc.Length == 0 || DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)))
                continue;
            if (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel &&
                item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Utility or
                    ItemDrop.ItemData.ItemType.Trinket)
                continue;
            returnAt[EquipmentSlot(item, true)] = item;
        }
        float returning = 0;
        foreach (var item in returnAt.Values)
            returning += CarryBonus(item);
        foreach (var worn in player.GetInventory().GetAllItems())
            if (returnAt.ContainsKey(EquipmentSlot(worn, false)) && player.IsItemEquiped(worn))
                returning -= CarryBonus(worn);
        player.m_maxCarryWeight += returning;
        __state = returning;
    }

    [HarmonyPriority(Priority.Last)]
    static void Finalizer(Player player, float __state)
    {
        if (player != null) player.m_maxCarryWeight -= __state;
    }

    static float CarryBonus(ItemDrop.ItemData item) =>
        item.GetMagicItem()?.GetTotalEffectValue(MagicEffectType.AddCarryWeight) ?? 0;

    static string EquipmentSlot(ItemDrop.ItemData item, bool returning)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            if (returning && item.m_customData.TryGetValue("eaqs_slot", out var quickSlot) &&
                quickSlot.StartsWith("Utility", StringComparison.Ordinal))
                return quickSlot;
            var eaqsSlot = slotOf(item);
            if (eaqsSlot is not null)
                return (string)slotId.GetValue(eaqsSlot);
        }
        return item.m_shared.m_itemType.ToString();
    }

    static bool IsArmorOrAccessory(ItemDrop.ItemData.ItemType type) => type is
        ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or
        ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or
        ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket;
}

/// <summary>
/// Makes room for returned items under the extra equipment and quick slot rows.
/// </summary>
internal static class GraveSlotRecovery
{
    const string GraveRows = "valheim.epiclootprogressionfix.grave-rows";
    static readonly Func<TombStone, bool> OwnGrave =
        AccessTools.MethodDelegate<Func<TombStone, bool>>(
            AccessTools.Method(typeof(TombStone), "IsOwner"));
    static readonly Action<Inventory, bool, bool> Changed =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed"));
    static readonly Action<Container> Save =
        AccessTools.MethodDelegate<Action<Container>>(
            AccessTools.Method(typeof(Container), "Save"));

    static readonly Func<Vector2i, object> SlotAt;
    static readonly Func<int> VisibleRows;
    static readonly MethodInfo ItemFits;
    static readonly PropertyInfo Active, QuickSlot, EquipmentSlot;

    static GraveSlotRecovery()
    {
        if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out var eaqs))
            return;

        var eaqsAssembly = eaqs.Instance.GetType().Assembly;
        var equipmentSlots = eaqsAssembly.GetType("EquipmentAndQuickSlots.Slots", true);
        var slotType = equipmentSlots.GetNestedType("Slot");
        var hitTest = AccessTools.Method(equipmentSlots, "GetSlotInGrid", new[] { typeof(Vector2i) });
        var rows = AccessTools.PropertyGetter(equipmentSlots, "VisibleRows");
        ItemFits = slotType is null ? null : AccessTools.Method(slotType, "ItemFits");
        Active = slotType is null ? null : AccessTools.Property(slotType, "IsActive");
        QuickSlot = slotType is null ? null : AccessTools.Property(slotType, "IsQuickSlot");
        EquipmentSlot = slotType is null ? null : AccessTools.Property(slotType, "IsEquipmentSlot");
        if (hitTest is null || rows is null || ItemFits is null || Active is null ||
            QuickSlot is null || EquipmentSlot is null)
            throw new InvalidOperationException("EquipmentAndQuickSlots' slot layout moved.");
        SlotAt = AccessTools.MethodDelegate<Func<Vector2i, object>>(hitTest);
        VisibleRows = AccessTools.MethodDelegate<Func<int>>(rows);
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
    static class RecordRows
    {
        static void Postfix(long ownerUID, ZNetView ___m_nview)
        {
            if (VisibleRows is null || !___m_nview.IsValid() || !Game.instance ||
                ownerUID != Game.instance.GetPlayerProfile().GetPlayerID())
                return;
            ___m_nview.GetZDO().Set(GraveRows, VisibleRows());
        }
    }

    /// <summary>
    /// Shifts the grave's slot rows down by any rows added since death, then clears room in the
    /// player's inventory for items that return to their old cells.
    /// </summary>
    static bool Prepare(Container container)
    {
        var grave = container.GetComponent<TombStone>();
        if (!grave || !OwnGrave(grave))
            return true;

        var zdo = grave.GetComponent<ZNetView>().GetZDO();
        var originalRows = zdo.GetInt(GraveRows);
        var rows = VisibleRows is null || originalRows <= 0
            ? 0 : VisibleRows() - originalRows;
        if (rows > 0)
            Lower(container.GetInventory(), originalRows, rows);
        if (!MakeRoom(container))
        {
            if (rows > 0) Lower(container.GetInventory(), originalRows + rows, -rows);
            return false;
        }

        if (rows > 0)
        {
            zdo.Set(GraveRows, originalRows + rows);
            Save(container);
        }
        return true;
    }

    static void Lower(Inventory grave, int firstSlotRow, int rows)
    {
        foreach (var item in grave.GetAllItems().Where(i => i.m_gridPos.y >= firstSlotRow))
            item.m_gridPos = new(item.m_gridPos.x, item.m_gridPos.y + rows);
    }

    /// <summary>
    /// Moves carried items out of cells the grave items return to, stacking them where possible.
    /// </summary>
    static bool MakeRoom(Container container)
    {
        var player = Player.m_localPlayer;
        var inventory = player.GetInventory();
        var layout = new Dictionary<Vector2i, ItemDrop.ItemData>();
        var returning = 0;
        foreach (var item in container.GetInventory().GetAllItems())
        {
            var cell = item.m_gridPos;
            if (cell.x >= 0 && cell.y >= 0 && cell.x < inventory.GetWidth() &&
                cell.y < inventory.GetHeight() && !layout.ContainsKey(cell) && Fits(cell, item))
                layout[cell] = item;
            else returning++;
        }
        var moved = inventory.GetAllItems().Where(item => layout.ContainsKey(item.m_gridPos))
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        if (moved.Count == 0)
            return true;

        var empty = new List<Vector2i>();
        for (var y = 0; y < inventory.GetHeight(); y++)
        for (var x = 0; x < inventory.GetWidth(); x++)
        {
            var cell = new Vector2i(x, y);
            if (!layout.ContainsKey(cell) && inventory.GetItemAt(x, y) is null && Ordinary(cell) &&
                !RecallRecovery.Reserves(inventory, cell))
                empty.Add(cell);
        }
        var spare = empty.Count - returning;
        var stackInto = new Dictionary<ItemDrop.ItemData, Vector2i>();
        foreach (var carried in moved)
        {
            if (moved.Count - stackInto.Count <= spare) break;
            foreach (var target in layout)
            {
                if (target.Key != carried.m_gridPos && inventory.GetItemAt(target.Key.x, target.Key.y) is not null)
                    continue;
                if (!stackInto.ContainsValue(target.Key) && Joins(carried, target.Value))
                {
                    stackInto[carried] = target.Key;
                    break;
                }
            }
        }
        if (moved.Count - stackInto.Count > spare)
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }

        var next = 0;
        foreach (var item in moved)
        {
            var cell = stackInto.TryGetValue(item, out var stack) ? stack : empty[next++];
            if (cell != item.m_gridPos && player.IsItemEquiped(item) && InEquipmentSlot(item.m_gridPos))
                player.UnequipItem(item, false);
            item.m_gridPos = cell;
        }
        Changed(inventory, false, false);
        return true;
    }

    static bool Joins(ItemDrop.ItemData carried, ItemDrop.ItemData returning) =>
        carried.m_shared.m_maxStackSize > 1 && carried.IsSameType(returning) &&
        carried.m_stack + returning.m_stack <= carried.m_shared.m_maxStackSize &&
        RuneStacks.StackData.Invoke(returning, carried) is not null;

    static bool Fits(Vector2i cell, ItemDrop.ItemData item)
    {
        var slot = SlotAt?.Invoke(cell);
        return slot is null || (bool)ItemFits.Invoke(slot, new object[] { item });
    }

    /// <summary>Plain cells and active quick slots may take moved items.</summary>
    static bool Ordinary(Vector2i cell)
    {
        var slot = SlotAt?.Invoke(cell);
        return slot is null || (bool)QuickSlot.GetValue(slot) && (bool)Active.GetValue(slot);
    }

    static bool InEquipmentSlot(Vector2i cell)
    {
        var slot = SlotAt?.Invoke(cell);
        return slot is not null && (bool)EquipmentSlot.GetValue(slot);
    }

    [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
    static class AutomaticPickup
    {
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Container __instance, bool granted, bool __runOriginal) =>
            __runOriginal && (!granted || !Player.m_localPlayer || Prepare(__instance));
    }

    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
    static class TakeAll
    {
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Container ___m_currentContainer, bool __runOriginal) =>
            __runOriginal && (!___m_currentContainer || !Player.m_localPlayer ||
                Player.m_localPlayer.IsTeleporting() || Prepare(___m_currentContainer));
    }
}

/// <summary>
/// Skips support updates for pieces fully supported by terrain until the terrain or their cached support changes.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
internal static class GroundSupport
{
    sealed class State
    {
        internal bool grounded;
        internal int terrain = -1;
    }

    static readonly ConditionalWeakTable<WearNTear, State> States =
        new ConditionalWeakTable<WearNTear, State>();
    static int terrainVersion;
    static bool touchedTerrain;

    static readonly AccessTools.FieldRef<WearNTear, float> Support =
        AccessTools.FieldRefAccess<WearNTear, float>("m_support");
    static readonly AccessTools.FieldRef<WearNTear, bool> ClearsNeighbours =
        AccessTools.FieldRefAccess<WearNTear, bool>("m_clearCachedSupport");
    static readonly Func<WearNTear, float> MaxSupport =
        AccessTools.MethodDelegate<Func<WearNTear, float>>(
            AccessTools.Method(typeof(WearNTear), "GetMaxSupport"));

    static bool Prefix(WearNTear __instance)
    {
        if (States.TryGetValue(__instance, out var state) && state.grounded &&
            state.terrain == terrainVersion && !ClearsNeighbours(__instance))
            return false;

        touchedTerrain = false;
        return true;
    }

    static void Postfix(WearNTear __instance, bool __runOriginal)
    {
        if (!__runOriginal)
            return;
        var state = States.GetOrCreateValue(__instance);
        state.terrain = terrainVersion;
        state.grounded = touchedTerrain && Support(__instance) >= MaxSupport(__instance);
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var layer = AccessTools.Field(typeof(WearNTear), "s_terrainLayer");
        var users = Enumerable.Range(0, code.Count).Where(index => code[index].LoadsField(layer)).ToList();
        var hit = users.Count == 1 ?
            code.FindIndex(users[0], instruction => instruction.opcode == OpCodes.Ldc_I4_1) : -1;
        if (hit < 0 || hit + 1 >= code.Count || !code[hit + 1].IsStloc())
            throw new InvalidOperationException("The game's ground support check changed.");
        code.Insert(hit + 2, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(GroundSupport), nameof(Touched))));
        return code;
    }

    static void Touched() => touchedTerrain = true;

    [HarmonyPatch(typeof(WearNTear), "ClearCachedSupport")]
    static class Cleared
    {
        /// <summary>Forces the next support update after the cached support is cleared.</summary>
        static void Postfix(WearNTear __instance)
        {
            if (States.TryGetValue(__instance, out var state))
                state.terrain = -1;
        }
    }

    [HarmonyPatch]
    static class TerrainChanged
    {
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods() => new MethodInfo[]
        {
            AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Regenerate)),
            AccessTools.Method(typeof(Heightmap), "OnEnable"),
            AccessTools.Method(typeof(Heightmap), "OnDisable")
        };

        static void Prefix() => terrainVersion++;
    }
}

/// <summary>
/// Supplies another EpicLoot hand without installing a live equipment change.
/// </summary>
[HarmonyPatch]
internal static class HandOverride
{
    static readonly Func<ItemDrop.ItemData, bool> IsWeapon =
        AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(
            AccessTools.Method(typeof(MagicEffectsHelper), "IsWeapon"));

    internal sealed class Hands
    {
        internal Player Player;
        internal ItemDrop.ItemData Right, Left, Ammo, Equipped;
    }

    internal static Hands Active;

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    [HarmonyPrefix]
    static bool Equipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        var hands = Active;
        if (hands?.Equipped is null || item != hands.Equipped || __instance != hands.Player)
            return true;
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(MagicEffectsHelper), nameof(MagicEffectsHelper.GetIgnoreWeapon))]
    [HarmonyPrefix]
    static bool OtherHand(Player player, ItemDrop.ItemData equippedWeapon, ref ItemDrop.ItemData __result)
    {
        var hands = Active;
        if (hands is null || player != hands.Player)
            return true;
        __result = hands.Right == equippedWeapon && IsWeapon(hands.Left) ? hands.Left :
            hands.Left == equippedWeapon && IsWeapon(hands.Right) ? hands.Right : null;
        return false;
    }

    /// <summary>
    /// Replaces the effect values of the current hands and ammo with those of the supplied ones.
    /// </summary>
    [HarmonyPatch(typeof(PlayerExtensions), nameof(PlayerExtensions.GetTotalActiveMagicEffectValue))]
    [HarmonyPostfix]
    static void SwapHands(Player player, string effectType, float scale,
        ItemDrop.ItemData ignoreThisItem, ref float __result)
    {
        var hands = Active;
        if (hands is null || player != hands.Player)
            return;

        var currentRight = GameFields.RightItem(player);
        var currentLeft = GameFields.LeftItem(player);
        var currentAmmo = player.GetAmmoItem();
        var original = Value(hands.Right, currentRight, currentLeft, ignoreThisItem, effectType, scale) +
            Value(hands.Left, currentRight, currentLeft, ignoreThisItem, effectType, scale) +
            Value(hands.Ammo, currentAmmo, null, ignoreThisItem, effectType, scale);
        var current = Value(currentRight, hands.Right, hands.Left, ignoreThisItem, effectType, scale) +
            Value(currentLeft, hands.Right, hands.Left, ignoreThisItem, effectType, scale) +
            Value(currentAmmo, hands.Ammo, null, ignoreThisItem, effectType, scale);
        __result += original - current;

        if (ignoreThisItem is not null && ignoreThisItem == hands.Equipped)
            __result += Value(ignoreThisItem, currentRight, currentLeft, null, effectType, scale);
    }

    static float Value(ItemDrop.ItemData item, ItemDrop.ItemData other, ItemDrop.ItemData secondOther,
        ItemDrop.ItemData ignored, string effectType, float scale)
    {
        return item is null || item == other || item == secondOther || item == ignored ||
            !item.IsMagic(out var magic) ? 0 : magic.GetTotalEffectValue(effectType, scale);
    }
}
