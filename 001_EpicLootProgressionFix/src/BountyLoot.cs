/*
 * Makes hunted bounty targets drop better loot by tracking, per thread, which creature or corpse
 * is dropping loot and by patching the item spawner. A death or corpse prefix starts a Reward when
 * the dropper is a main target, and the matching postfix restores the previous one. The spawn
 * postfix adds extra spawns whenever a new enchanted item appears and records that one did.
 * EnsureEquipment runs after the normal roll and, if no enchanted item was recorded, picks one
 * equipment-leading drop by scaled weight and spawns it with guaranteeing set, so no copies
 * follow.
 */
using EpicLoot;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BountyLoot
{
    sealed class Reward
    {
        internal bool HasEquipment;
    }

    /// <summary>
    /// ZDO key under which a ragdoll records whether it came from a main target, so its later loot
    /// drop can be treated as a bounty drop.
    /// </summary>
    static readonly int CorpseKey = "valheim.epiclootprogressionfix.bounty-loot"
        .GetStableHashCode();

    /// <summary>
    /// Reward for the drop in progress on this thread; null when the dropper is not a main target.
    /// </summary>
    [ThreadStatic] static Reward? current;
    /// <summary>
    /// True while extra copies are spawning, so their own spawn postfix adds no further copies.
    /// </summary>
    [ThreadStatic] static bool bonus;
    /// <summary>
    /// True while EnsureEquipment spawns its item; the spawn postfix then only records equipment
    /// and adds no copies.
    /// </summary>
    [ThreadStatic] static bool guaranteeing;

    static readonly MethodInfo PlanRoll =
        AccessTools.Method(typeof(LootRoller), nameof(LootRoller.PlanRoll));
    static readonly FieldInfo RollScaling =
        AccessTools.Field(PlanRoll.ReturnType, "Scaling");
    static readonly MethodInfo ResolveReference =
        AccessTools.Method(typeof(LootRoller), "TryResolveTableReference");
    static BepInEx.Logging.ManualLogSource? logger;

    internal static bool NeedsFallback => guaranteeing;

    internal static void Initialize(
        IntegrationPatches harmony, BepInEx.Logging.ManualLogSource log)
    {
        logger = log;
        var owner = typeof(BountyLoot);

        CreatureLootScope.Patch(harmony, owner);
        harmony.Patch(
            AccessTools.Method(typeof(LootRoller), "SpawnNormalItem"),
            prefix: new HarmonyMethod(owner, nameof(BeforeEquipment)),
            postfix: new HarmonyMethod(owner, nameof(DoubleEquipment)));
        harmony.Patch(
            AccessTools.Method(typeof(LootRoller), nameof(LootRoller.RollLootTableAndSpawnObjects)),
            postfix: new HarmonyMethod(owner, nameof(AfterRoll)));
    }

    static void AfterRoll(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, List<GameObject> __result) =>
        EnsureEquipment(lootTables, level, objectName, dropPoint, __result);

    /// <summary>
    /// Walks from the drop to its Character, ZNetView and ZDO, stopping at any missing or invalid
    /// link; players and tamed creatures never count.
    /// </summary>
    static bool MainTarget(CharacterDrop? drop)
    {
        var character = drop
            ? drop.GetComponent<Character>()
            : null;
        var view = character && !character.IsPlayer() && !character.IsTamed()
            ? character.GetComponent<ZNetView>()
            : null;
        var zdo = view && view.IsValid()
            ? view.GetZDO()
            : null;
        return zdo != null && BountyCreature.IsMainTarget(zdo);
    }

    /// <summary>
    /// Saves the outer Reward in Harmony state and starts a fresh one for main targets, so nested
    /// drops each get their own and EndDeath can restore the outer one.
    /// </summary>
    static void BeginDeath(CharacterDrop? __0, out Reward? __state)
    {
        __state = current;
        current = MainTarget(__0) ? new Reward() : null;
    }

    static void RememberCorpse(Ragdoll? __0, CharacterDrop? __1)
    {
        var view = __0
            ? __0.GetComponent<ZNetView>()
            : null;

        if (view && view.IsValid())
        {
            // Records the flag on the corpse's ZDO, where BeginCorpse reads it back.
            view.GetZDO().Set(CorpseKey, MainTarget(__1));
        }
    }

    static void BeginCorpse(Ragdoll? __0, out Reward? __state)
    {
        __state = current;
        var view = __0
            ? __0.GetComponent<ZNetView>()
            : null;
        // A missing or invalid view, or a false or unset key, gives null, so the corpse drop gets
        // no bounty treatment.
        current = view && view.IsValid() && view.GetZDO().GetBool(CorpseKey) ? new Reward() : null;
    }

    static void EndDeath(Reward? __state) => current = __state;

    static bool Enchanted(GameObject? item)
    {
        return item && item.TryGetComponent(out ItemDrop drop) &&
            EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData) && drop.m_itemData.IsMagic();
    }

    /// <summary>
    /// Counts the output before the spawn so the postfix checks only items this call added.
    /// </summary>
    static void BeforeEquipment(object output, out int __state)
    {
        __state = LootOutput.Count(output);
    }

    static void DoubleEquipment(
        LootDrop lootDrop, string objectName, Vector3 dropPoint, float luckFactor,
        object output, int __state)
    {
        // Returns when no bounty drop is in progress, when inside bonus spawning, or when no item
        // added by this call is an enchanted allowed type.
        if (current == null || bonus ||
            !LootOutput.Items(output).Skip(__state)
                .Any(item => EpicLoot.EpicLoot.IsAllowedMagicItemType(item) && item.IsMagic()))
        {
            return;
        }

        current.HasEquipment = true;
        if (guaranteeing)
        {
            return;
        }

        // With a setting of 2, one enchanted spawn is followed by two more spawns of the same
        // lootDrop; the finally clears bonus even if a spawn throws.
        bonus = true;
        try
        {
            for (var i = 0; i < Plugin.BountyExtraEquipmentCopies.Value; i++)
            {
                LootOutput.Spawn(lootDrop, objectName, dropPoint, luckFactor, output);
            }
        }
        finally
        {
            bonus = false;
        }
    }

    internal static bool EquipmentBranch(LootDrop source)
    {
        return EquipmentBranch(source, null);
    }

    /// <summary>
    /// Reports whether source can lead to an allowed magic item type, checking in order a direct
    /// item prefab, an item set, a named loot table at level 1, and a table.level or table.*
    /// reference; anything else gives false.
    /// </summary>
    static bool EquipmentBranch(LootDrop source, LootScalingContext? rolling)
    {
        var item = ObjectDB.instance.GetItemPrefab(source.Item);
        if (item && item.TryGetComponent(out ItemDrop drop))
        {
            return EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData);
        }

        if (LootRoller.ItemSets.TryGetValue(source.Item, out var set))
        {
            return set.Loot.Any(entry => EquipmentBranch(entry, rolling));
        }

        if (LootRoller.LootTables.TryGetValue(source.Item, out var tables))
        {
            return tables
                .SelectMany(table => LootRoller.GetLootForLevel(table, 1, true))
                .Any(entry => EquipmentBranch(entry, rolling));
        }

        // A reference needs exactly one dot, as in Swords.3 for table Swords at level 3; Swords.x
        // fails to parse and gives false.
        var reference = source.Item.Split('.');
        if (reference.Length != 2) return false;
        var level = 0;
        if (reference[1] != "*")
        {
            return int.TryParse(reference[1], out level) &&
                LootRoller.GetLootTable(reference[0])
                    .SelectMany(table => LootRoller.GetLootForLevel(table, level, true))
                    .Any(entry => EquipmentBranch(entry, rolling));
        }

        // Without a scaling context, a wildcard counts the rows of every level in the table.
        if (rolling == null)
        {
            return LootRoller.GetLootTable(reference[0])
                .SelectMany(table => table.LeveledLoot)
                .SelectMany(row => row.Loot ?? Array.Empty<LootDrop>())
                .Any(EquipmentBranch);
        }

        // TryResolveTableReference fills slots 2 and 3 with the referenced drops and their scaling
        // context; only drops with a positive scaled weight there count.
        object?[] arguments = { source.Item, rolling, null, null };
        if (!(bool)ResolveReference.Invoke(null, arguments)) return false;
        var referenced = (LootScalingContext)arguments[3]!;
        return ((LootDrop[])arguments[2]!).Any(entry =>
            LootScalingMath.ScaledWeight(entry, referenced.LootSteps) > 0 &&
            EquipmentBranch(entry, referenced));
    }

    internal static void EnsureEquipment(
        List<LootTable> tables, int level, string creatureName, Vector3 dropPoint,
        List<GameObject> results)
    {
        // Returns when current is null or an enchanted item was already recorded.
        if (current is not { HasEquipment: false })
        {
            return;
        }

        var luck = LootRoller.GetLuckFactor(dropPoint);
        var equipment = tables
            .SelectMany(table =>
            {
                // PlanRoll supplies the scaling context this table's roll uses, so candidate
                // checks and weights follow it.
                var plan = PlanRoll.Invoke(null, new object[] { table, level, creatureName })!;
                var scaling = (LootScalingContext)RollScaling.GetValue(plan)!;
                return LootRoller.GetLootForLevel(table, level, true)
                    .Where(drop => EquipmentBranch(drop, scaling))
                    .Select(drop => (drop, scaling));
            })
            .ToList();
        if (equipment.Count == 0)
        {
            logger!.LogError(
                $"Bounty creature {creatureName} has no equipment loot branch; its guaranteed enchanted item was skipped.");
            return;
        }

        var collection = new WeightedRandomCollection<(LootDrop Drop, LootScalingContext Scaling)>();
        // Each candidate is weighted by its scaled weight under its own table's context.
        collection.Setup(equipment, source =>
            LootScalingMath.ScaledWeight(source.Drop, source.Scaling.LootSteps), false);
        var pick = collection.Roll();
        var resolved = LootRoller.ResolveLootDrop(
            pick.Drop, luck, includeConditionalNestedDrops: false, pick.Scaling);

        // With guaranteeing set, the spawn postfix sets HasEquipment without adding copies; if the
        // resolved drop yields no enchanted item, the flag stays false and the error below is
        // logged.
        guaranteeing = true;
        try
        {
            LootOutput.Spawn(resolved, creatureName, dropPoint, luck, LootOutput.ForObjects(results));
            if (!current.HasEquipment)
            {
                logger!.LogError(
                    $"Bounty creature {creatureName} did not produce its guaranteed enchanted item.");
            }
        }
        finally
        {
            guaranteeing = false;
        }
    }
}
