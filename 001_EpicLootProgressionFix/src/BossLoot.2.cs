/*
 * Tracks whether a boss kill has yet produced magic equipment through EpicLoot. BeginDeath and
 * BeginCorpse set the thread-static current Reward for an untamed boss and keep the previous value
 * for EndDeath to restore. While the reward is open, ReserveEquipment overrides EpicLoot's
 * drop-type choice for equipment drops. SpawnNormalItem is wrapped so that a magic result clears
 * NeedsEquipment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BossLoot
{
    [ThreadStatic] private static Reward current;
    [ThreadStatic] private static bool guaranteeing;

    internal static bool NeedsFallback => current != null && current.NeedsEquipment && guaranteeing;

    internal static void Initialize(Harmony harmony)
    {
        var type = typeof(BossLoot);
        CreatureLootScope.Patch(harmony, type);
        harmony.Patch(AccessTools.Method(typeof(EpicLoot.LootRoller), "SelectDropType"), prefix: new HarmonyMethod(type, nameof(ReserveEquipment)));
        harmony.Patch(AccessTools.Method(typeof(EpicLoot.LootRoller), nameof(EpicLoot.LootRoller.SpawnNormalItem)), new HarmonyMethod(type, nameof(BeginEquipment)), new HarmonyMethod(type, nameof(EquipmentCreated)), finalizer: new HarmonyMethod(type, nameof(EndEquipment)));
    }

    private static Reward ForBoss(string name)
    {
        var prefab = string.IsNullOrEmpty(name) ? null : ZNetScene.instance.GetPrefab(name)?.GetComponent<Character>();
        // Only bosses with a positive boss order get a Reward; unknown prefabs and an empty name
        // give null.
        return prefab && prefab.IsBoss() && prefab.BossOrder() > 0 ? new Reward() : null;
    }

    private static void BeginDeath(CharacterDrop __0, out Reward __state)
    {
        __state = current;
        var character = __0 ? __0.GetComponent<Character>() : null;
        current = character && !character.IsTamed() ? ForBoss(EpicLoot.EpicLoot.GetCharacterCleanName(character)) : null;
    }

    private static void BeginCorpse(Ragdoll __0, out Reward __state)
    {
        __state = current;
        var net = __0 ? __0.GetComponent<ZNetView>() : null;
        // A ragdoll finds its creature through the name stored on its network object; an invalid
        // view gives no reward.
        current = net && net.IsValid() ? ForBoss(net.GetZDO().GetString("characterName", "")) : null;
    }

    private static void EndDeath(Reward __state)
    {
        current = __state;
    }

    private static bool Equipment(EpicLoot.LootDrop drop)
    {
        var item = drop == null ? null : ObjectDB.instance.GetItemPrefab(drop.Item)?.GetComponent<ItemDrop>();
        return item && EpicLoot.EpicLoot.IsAllowedMagicItemType(item.m_itemData);
    }

    private static bool ReserveEquipment(EpicLoot.LootDrop lootDrop, bool isShardDrop, ref EpicLoot.LootDropType __result)
    {
        // Shard drops, non-equipment drops and rewards already settled go to EpicLoot's normal
        // choice.
        if (current == null || !current.NeedsEquipment || isShardDrop || !Equipment(lootDrop))
        {
            return true;
        }

        __result = EpicLoot.LootDropType.None;
        return false;
    }

    private static void BeginEquipment(EpicLoot.LootDrop lootDrop, out bool __state)
    {
        __state = guaranteeing;
        // Marks an equipment spawn for an open reward. The previous value goes to EndEquipment,
        // which runs as a finalizer so an exception still restores it.
        guaranteeing = current != null && current.NeedsEquipment && Equipment(lootDrop);
    }

    private static void EquipmentCreated(List<GameObject> results)
    {
        if (!NeedsFallback)
        {
            return;
        }

        // Only an allowed magic item type that is actually magic settles the reward; other results
        // leave NeedsEquipment set.
        if (results.Any(result => result && result.TryGetComponent<ItemDrop>(out var item) && EpicLoot.EpicLoot.IsAllowedMagicItemType(item.m_itemData) && item.m_itemData.IsMagic()))
        {
            current.NeedsEquipment = false;
        }
    }

    private static void EndEquipment(bool __state)
    {
        guaranteeing = __state;
    }

    private sealed class Reward
    {
        internal bool NeedsEquipment = true;
    }
}
