/*
 * Makes a bounty's main target drop extra copies of any enchanted equipment it rolls, and forces
 * one enchanted item when its normal roll yields none. BeginDeath and BeginCorpse open a
 * per-thread Reward scope only for a main target, keeping the outer scope in Harmony state for
 * EndDeath to restore. A marker on the ragdoll carries that verdict to loot spawned from the
 * corpse. Around each normal item spawn, the results count taken before the call lets the postfix
 * inspect only what that call added.
 */
using BepInEx;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Tie each added copy to its creature's normal reward, not to a long-lived item.
    static class BountyLoot
    {
        /// <summary>
        /// Per-scope record of whether any enchanted equipment has spawned for the current target.
        /// </summary>
        sealed class Reward { internal bool HasEquipment; }

        // Give the static patch one handle for creature IDs endorsed by all peers.
        static readonly int CorpseKey = "valheim.epiclootprogressionfix.bounty-loot".GetStableHashCode();

        // This local callback reaches the private sibling upstream uses for normal enchanted loot.
        static readonly Action<LootDrop, string, Vector3, float, bool, System.Collections.Generic.List<GameObject>> SpawnEquipment =
            AccessTools.MethodDelegate<Action<LootDrop, string, Vector3, float, bool, System.Collections.Generic.List<GameObject>>>(
                AccessTools.Method(typeof(LootRoller), "SpawnNormalItem"));

        static ManualLogSource logger;
        /// <summary>
        /// Active scope for this thread; null when the loot being spawned does not belong to a main
        /// target.
        /// </summary>
        [ThreadStatic] static Reward current;
        /// <summary>
        /// True while extra copies spawn, so those copies are not copied again.
        /// </summary>
        [ThreadStatic] static bool bonus;
        /// <summary>
        /// True only during EnsureEquipment's own spawn, so that item counts as equipment but gets
        /// no copies.
        /// </summary>
        [ThreadStatic] static bool guaranteeing;

        internal static bool NeedsFallback => guaranteeing;

        internal static void Initialize(Harmony harmony, ManualLogSource log)
        {
            logger = log;
            var type = typeof(BountyLoot);
            CreatureLootScope.Patch(harmony, type);
            // The prefix records the results length and the postfix receives it as __state,
            // pairing each call with its own additions.
            harmony.Patch(AccessTools.Method(typeof(LootRoller), "SpawnNormalItem"),
                prefix: new HarmonyMethod(type, nameof(BeforeEquipment)),
                postfix: new HarmonyMethod(type, nameof(DoubleEquipment)));
        }

        static bool MainTarget(CharacterDrop drop)
        {
            // Players, tamed creatures and objects without a valid network view never count as
            // targets.
            var character = drop ? drop.GetComponent<Character>() : null;
            ZNetView view = character && !character.IsPlayer() && !character.IsTamed()
                ? character.GetComponent<ZNetView>() : null;
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && BountyCreature.IsMainTarget(zdo);
        }

        static void BeginDeath(CharacterDrop __0, out Reward __state)
        {
            // Saving the outer scope lets EndDeath restore it, so a nested drop cannot leave the
            // wrong scope active.
            __state = current;
            current = MainTarget(__0) ? new Reward() : null;
        }

        static void RememberCorpse(Ragdoll __0, CharacterDrop __1)
        {
            var view = __0 ? __0.GetComponent<ZNetView>() : null;
            // Writes true or false onto the ragdoll's record, where BeginCorpse reads it without
            // needing the creature.
            if (view && view.IsValid()) view.GetZDO().Set(CorpseKey, MainTarget(__1));
        }

        static void BeginCorpse(Ragdoll __0, out Reward __state)
        {
            __state = current;
            var view = __0 ? __0.GetComponent<ZNetView>() : null;
            current = view && view.IsValid() && view.GetZDO().GetBool(CorpseKey, false)
                ? new Reward() : null;
        }

        static void EndDeath(Reward __state) { current = __state; }

        static bool Enchanted(GameObject item)
        {
            return item && item.TryGetComponent(out ItemDrop drop) &&
                EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData) && drop.m_itemData.IsMagic();
        }

        static void BeforeEquipment(System.Collections.Generic.List<GameObject> results, out int __state)
        {
            __state = results.Count;
        }

        static void DoubleEquipment(LootDrop lootDrop, string objectName, Vector3 dropPoint,
            float luckFactor, bool initializeObject, System.Collections.Generic.List<GameObject> results, int __state)
        {
            // Skip(__state) checks only objects this call added: with 3 results before and 5
            // after, only the last 2 are inspected.
            if (current == null || bonus || !results.Skip(__state).Any(Enchanted)) return;
            current.HasEquipment = true;
            if (guaranteeing) return;
            bonus = true;
            try
            {
                // A config value of zero or less spawns no copies.
                for (int i = 0; i < Plugin.BountyExtraEquipmentCopies.Value; ++i)
                    // Pass the inspected results list: no creature ZDO word is rewritten.
                    SpawnEquipment(lootDrop, objectName, dropPoint, luckFactor, initializeObject, results);
            }
            finally { bonus = false; }
        }

        static bool EquipmentBranch(LootDrop source)
        {
            // A plain item prefab answers by whether its item type may become magic.
            if (ObjectDB.instance.GetItemPrefab(source.Item) is GameObject item && item &&
                item.TryGetComponent(out ItemDrop itemDrop))
                return EpicLoot.EpicLoot.IsAllowedMagicItemType(itemDrop.m_itemData);
            // An item set qualifies if any of its entries does, checked recursively.
            if (LootRoller.ItemSets.TryGetValue(source.Item, out var set)) return set.Loot.Any(EquipmentBranch);

            // Otherwise a "table.level" reference such as "Name.2" expands to table Name's loot
            // for level 2; three parts or a non-numeric level gives false.
            string[] parts = source.Item.Split('.');
            return parts.Length == 2 && int.TryParse(parts[1], out int level) &&
                LootRoller.GetLootTable(parts[0]).SelectMany(table => LootRoller.GetLootForLevel(table, level, true))
                    .Any(EquipmentBranch);
        }

        internal static void EnsureEquipment(System.Collections.Generic.List<LootTable> tables, int level,
            string creatureName, Vector3 dropPoint, System.Collections.Generic.List<GameObject> results)
        {
            // Nothing to do outside a bounty scope or once the normal roll already produced
            // enchanted equipment.
            if (current == null || current.HasEquipment) return;

            float luckFactor = LootRoller.GetLuckFactor(dropPoint);
            // Only branches that can lead to equipment remain, so the weighted roll below chooses
            // among them alone.
            var drops = tables.SelectMany(t => LootRoller.GetLootForLevel(t, level, true)).Where(EquipmentBranch).ToList();
            // With no such branch the guarantee is dropped and logged instead of spawning
            // something else.
            if (drops.Count == 0) { logger.LogError($"Bounty creature {creatureName} has no equipment loot branch; its guaranteed enchanted item was skipped."); return; }

            var branch = new WeightedRandomCollection<LootDrop>();
            branch.Setup(drops, source => source.Weight, false);
            LootDrop selected = LootRoller.ResolveLootDrop(branch.Roll(), luckFactor, false);

            // DoubleEquipment sees this flag and sets HasEquipment without adding copies, which
            // the check below relies on.
            guaranteeing = true;
            try
            {
                SpawnEquipment(selected, creatureName, dropPoint, luckFactor, true, results);
                if (!current.HasEquipment) logger.LogError($"Bounty creature {creatureName} did not produce its guaranteed enchanted item.");
            }
            finally { guaranteeing = false; }
        }
    }
}
