/*
 * Gives selected upgrade recipes a fixed sacrificial idol whenever the object database is built or
 * copied, then rewrites each idol's description from the recipes that use it. The postfix first
 * points each listed recipe's upgrader resource at the mapped idol prefab, adding that resource
 * when it is absent. Only then does it call Describe, which reads those resources back, groups the
 * target items under each idol and writes their names and odds into the idol's shared data.
 * Describe depends on the resources already being set, so the two steps must keep this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Gives each Epic Loot refinement recipe its own item to sacrifice,
    /// and describes the trade-off on the shared recipe.
    /// </summary>
    [HarmonyPatch]
    internal static class RefinementIdols
    {
        /// <summary>
        /// Recipes are applied to the shared database both when it wakes
        /// (ObjectDB.Awake) and when another database is copied into it
        /// (ObjectDB.CopyOtherDB), so both paths are patched.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake));
            yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
        }

        /// <summary>
        /// Each listed recipe requires the game's own idol as its upgrade
        /// resource; a missing idol is treated as an error.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            // Running after both Awake and CopyOtherDB does no harm: the second pass finds the
            // upgrader resource the first one added and only reassigns its item, so no recipe
            // gains a duplicate requirement.
            foreach (Recipe recipe in __instance.m_recipes)
            {
                string idol;
                // Recipes match by the item prefab's object name. Disabled recipes, recipes
                // without an item and items missing from the map are left untouched.
                if (!recipe.m_enabled || recipe.m_item == null
                    || !IdolsByItem.TryGetValue(recipe.m_item.gameObject.name, out idol))
                {
                    continue;
                }

                ItemDrop idolItem = __instance.GetItemPrefab(idol)?.GetComponent<ItemDrop>();
                if (idolItem == null)
                {
                    // Throwing here makes database setup fail loudly rather than leave a mapped
                    // recipe without its idol.
                    throw new InvalidOperationException(
                        $"Refinement requires missing native idol {idol}.");
                }

                // Only the first resource flagged as upgrader is redirected; the recipe's other
                // requirements keep their items.
                Piece.Requirement resource = recipe.m_resources.FirstOrDefault(resource => resource.m_upgraderResource);
                if (resource == null)
                {
                    // A new requirement costs exactly one idol per attempt at every quality level
                    // and is marked not recoverable.
                    resource = new Piece.Requirement
                    {
                        m_amount = 1,
                        m_amountPerLevel = 0,
                        m_upgraderResource = true,
                        m_recover = false,
                    };
                    // The requirement array has a fixed length, so a new, longer array replaces
                    // it.
                    recipe.m_resources = recipe.m_resources.Concat(new[] { resource }).ToArray();
                }
                resource.m_resItem = idolItem;
            }

            Describe(__instance);
        }

        internal static void Describe(ObjectDB database)
        {
            // Maps each idol to the items that use it. Items are keyed by prefab name, so recipes
            // that share an item list it only once.
            var idolsToDescribe = new Dictionary<ItemDrop, Dictionary<string, ItemDrop>>();
            foreach (Recipe recipe in database.m_recipes)
            {
                // Items whose maximum quality is 1 have no upgrade step, so their recipes are
                // skipped.
                if (!recipe.m_enabled || recipe.m_item == null
                    || recipe.m_item.m_itemData.m_shared.m_maxQuality <= 1)
                {
                    continue;
                }

                // Whatever item a recipe names as its upgrader resource is treated as an idol here
                // and gets its description rewritten, whether or not the map above assigned it.
                ItemDrop idol = recipe.m_resources.FirstOrDefault(resource => resource.m_upgraderResource)?.m_resItem;
                if (idol == null)
                {
                    continue;
                }

                if (!idolsToDescribe.TryGetValue(idol, out Dictionary<string, ItemDrop> items))
                {
                    idolsToDescribe[idol] = items = new Dictionary<string, ItemDrop>();
                }
                items[recipe.m_item.gameObject.name] = recipe.m_item;
            }

            foreach (KeyValuePair<ItemDrop, Dictionary<string, ItemDrop>> entry in idolsToDescribe)
            {
                // Ordinary items come first, shields second and shoulder items last, then each
                // group sorts by localised name. Only the sort uses the localised form; the raw
                // names go into the text.
                List<string> names = entry.Value
                    .Values
                    .Select(item => item.m_itemData.m_shared)
                    .OrderBy(item => item.m_itemType == ItemDrop.ItemData.ItemType.Shield ? 1
                        : item.m_itemType == ItemDrop.ItemData.ItemType.Shoulder ? 2 : 0)
                    .ThenBy(item => Localization.instance.Localize(item.m_name), StringComparer.InvariantCulture)
                    .Select(item => item.m_name)
                    .ToList();
                // The names are joined with commas and a final "and", so A, B, C become "A, B and
                // C". A single target stands alone.
                string targets = names.Count == 1
                    ? names[0]
                    : $"{string.Join(", ", names.Take(names.Count - 1))} and {names.Last()}";

                ItemDrop.ItemData.SharedData shared = entry.Key.m_itemData.m_shared;
                // The shown figure is rounded to a whole percent, so an upgrade chance of 0.3
                // shows 30%.
                int pieces = UnityEngine.Mathf.RoundToInt(shared.m_upgradeChance * 100f);
                // This equals the smaller of the failure share and the break chance. Upgrade 0.3
                // with break 0.6 gives 1 - max(0.3, 0.4) = 60%. With break 0.8 it gives 1 - 0.3 =
                // 70%, capped by the 70% failure share.
                int losses = UnityEngine.Mathf.RoundToInt(
                    (1f - UnityEngine.Mathf.Max(shared.m_upgradeChance, 1f - shared.m_breakChance)) * 100f);

                // The idol's shared description is overwritten on every run, so it follows the
                // current recipe set.
                shared.m_description =
                    "This mysterious idol could grant a powerful boon, or demand a great sacrifice.\n\n" +
                    $"Works on: {targets}.\n\n" +
                    "Use at: $piece_upgradestation.\n\n" +
                    $"Consumes 1 idol per attempt. {pieces}% chance: quality +1. {losses}% chance: equipment destroyed.";
            }
        }

        /// <summary>
        /// Keys are item prefab object names and values are idol prefab names looked up in the
        /// database. Several items share one idol, so Describe can list more than one target per
        /// idol.
        /// </summary>
        private static readonly Dictionary<string, string> IdolsByItem = new Dictionary<string, string>
        {
            ["AxeFlint"] = "Upgrader0Weapon",
            ["AxeBronze"] = "Upgrader1Weapon",
            ["AxeIron"] = "Upgrader2Weapon",
            ["PickaxeBlackMetal"] = "Upgrader4Weapon",
            ["BowDraugrFang"] = "Upgrader3Weapon",
            ["Cultivator"] = "Upgrader1Weapon",
            ["Scythe"] = "Upgrader3Weapon",
            ["Shovel"] = "Upgrader6Weapon",
            ["AxeJotunBane"] = "Upgrader5Weapon",
            ["HelmetBerserkerHood"] = "Upgrader1Armor",
            ["SpearSplitner"] = "Upgrader6Weapon",
            ["SpearSplitner_Blood"] = "Upgrader6Weapon",
            ["SpearSplitner_Lightning"] = "Upgrader6Weapon",
            ["SpearSplitner_Nature"] = "Upgrader6Weapon",
            ["AtgeirGold"] = "Upgrader7Weapon",
            ["AxeGold"] = "Upgrader7Weapon",
            ["AxeGold_FrostFire"] = "Upgrader7Weapon",
            ["FistGold"] = "Upgrader7Weapon",
            ["SledgeStagbreaker"] = "Upgrader1Weapon",
            ["KnifeChitin"] = "Upgrader2Weapon",
            ["ShieldSerpentscale"] = "Upgrader2Armor",
            ["KnifeSkollAndHati"] = "Upgrader5Weapon",
            ["Demister"] = "Upgrader5Armor",
            ["HelmetDNHeavy"] = "Upgrader7Armor",
        };
    }
}
