/*
 * After the object database is built or copied, points the upgrade requirement of each listed
 * equipment recipe at a native idol, then rewrites each idol's description from the recipes that
 * use it. Postfix sets the requirements first because Describe groups recipes by their upgrader
 * resource, so on every patched call both steps run in that order.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
    // Makes the native idols the upgrade requirement of the listed equipment recipes
    // and describes on each idol the equipment it works on and its odds.
    [HarmonyPatch]
    internal static class RefinementIdols
    {
        /// <summary>
        /// Maps an equipment prefab name to its idol prefab name; several items can share one idol.
        /// </summary>
        private static readonly Dictionary<string, string> IdolsByItem = new Dictionary<string, string>
        {
            { "AxeFlint", "Upgrader0Weapon" }, { "AxeBronze", "Upgrader1Weapon" }, { "AxeIron", "Upgrader2Weapon" },
            { "BowDraugrFang", "Upgrader3Weapon" }, { "Cultivator", "Upgrader1Weapon" }, { "Scythe", "Upgrader3Weapon" },
            { "Shovel", "Upgrader6Weapon" }, { "AxeJotunBane", "Upgrader5Weapon" }, { "HelmetBerserkerHood", "Upgrader1Armor" },
            { "SpearSplitner", "Upgrader6Weapon" }, { "SpearSplitner_Blood", "Upgrader6Weapon" }, { "SpearSplitner_Lightning", "Upgrader6Weapon" },
            { "SpearSplitner_Nature", "Upgrader6Weapon" }, { "AtgeirGold", "Upgrader7Weapon" }, { "AxeGold", "Upgrader7Weapon" },
            { "AxeGold_FrostFire", "Upgrader7Weapon" }, { "FistGold", "Upgrader7Weapon" }, { "SledgeStagbreaker", "Upgrader1Weapon" },
            { "KnifeChitin", "Upgrader2Weapon" }, { "ShieldSerpentscale", "Upgrader2Armor" }, { "PickaxeBlackMetal", "Upgrader5Weapon" },
            { "KnifeSkollAndHati", "Upgrader5Weapon" }, { "HelmetDNHeavy", "Upgrader7Armor" }
        };

        /// <summary>
        /// Both methods are patched, so a database built by Awake and one filled by CopyOtherDB
        /// receive the same changes.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake));
            yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
        }

        private static void Postfix(ObjectDB __instance)
        {
            foreach (var recipe in __instance.m_recipes)
            {
                // Recipes are matched by the prefab name of the crafted item, and disabled recipes
                // are skipped.
                if (!recipe.m_enabled || recipe.m_item == null || !IdolsByItem.TryGetValue(recipe.m_item.gameObject.name, out var idolName)) continue;
                var idol = __instance.GetItemPrefab(idolName)?.GetComponent<ItemDrop>();
                // A missing idol stops loading with an exception instead of leaving the recipe
                // without an upgrade cost.
                if (idol == null)
                    throw new System.InvalidOperationException("Refinement requires missing native idol " + idolName + ".");
                // An existing upgrader requirement is reused so that only its item changes;
                // otherwise a fixed cost of 1, not scaled by level and with m_recover off, is
                // appended.
                var requirement = recipe.m_resources.FirstOrDefault(resource => resource.m_upgraderResource);
                if (requirement == null)
                {
                    requirement = new Piece.Requirement { m_amount = 1, m_amountPerLevel = 0,
                        m_upgraderResource = true, m_recover = false };
                    recipe.m_resources = recipe.m_resources.Concat(new[] { requirement }).ToArray();
                }
                requirement.m_resItem = idol;
            }
            Describe(__instance);
        }

        private static void Describe(ObjectDB database)
        {
            var recipesByIdol = new Dictionary<ItemDrop, Dictionary<string, ItemDrop>>();
            foreach (var recipe in database.m_recipes)
            {
                // Only upgradable items (max quality above 1) that have an upgrader resource
                // count, including recipes outside IdolsByItem.
                if (!recipe.m_enabled || recipe.m_item == null || recipe.m_item.m_itemData.m_shared.m_maxQuality <= 1) continue;
                var idol = recipe.m_resources.FirstOrDefault(resource => resource.m_upgraderResource)?.m_resItem;
                if (idol == null) continue;
                if (!recipesByIdol.TryGetValue(idol, out var recipes)) recipesByIdol[idol] = recipes = new Dictionary<string, ItemDrop>();
                // Keyed by prefab name, so two recipes for the same item list it once.
                recipes[recipe.m_item.gameObject.name] = recipe.m_item;
            }

            foreach (var refinement in recipesByIdol)
            {
                // Other equipment comes first, then shields, then shoulder items, each group
                // sorted by localized name with the raw name breaking ties.
                var targets = refinement.Value.Values.Select(item => item.m_itemData.m_shared)
                    .OrderBy(item => item.m_itemType == ItemDrop.ItemData.ItemType.Shield ? 1 : item.m_itemType == ItemDrop.ItemData.ItemType.Shoulder ? 2 : 0)
                    .ThenBy(item => Localization.instance.Localize(item.m_name), System.StringComparer.InvariantCulture)
                    .ThenBy(item => item.m_name).Select(item => Localization.instance.Localize(item.m_name)).ToList();
                // A single name stands alone; three names give A, B and C.
                var list = targets.Count == 1 ? targets[0] : string.Join(", ", targets.Take(targets.Count - 1)) + " and " + targets.Last();
                var shared = refinement.Key.m_itemData.m_shared;
                var upgradePercent = Mathf.RoundToInt(shared.m_upgradeChance * 100f);
                // The shown break chance is capped at what remains after the upgrade chance: an
                // upgrade chance of 0.5 with a break chance of 0.3 gives 1 - max(0.5, 0.7) = 30%,
                // while 0.8 with 0.3 gives 20%.
                var breakPercent = Mathf.RoundToInt((1f - Mathf.Max(shared.m_upgradeChance, 1f - shared.m_breakChance)) * 100f);
                // The description is rebuilt from scratch each time, so repeated patched calls do
                // not append to it.
                shared.m_description = "This mysterious idol could grant a powerful boon, or demand a great sacrifice." +
                    "\n\nWorks on: " + list + ".\n\nUse at: $piece_upgradestation.\n\n" +
                    string.Format("Consumes 1 idol per attempt. {0}% chance: quality +1. {1}% chance: equipment destroyed.", upgradePercent, breakPercent);
            }
        }
    }
}
