/*
 * Replaces EpicLoot's augment effect list with each candidate's chance of appearing among the new
 * choices, and falls back to the plain list when chances cannot be shown. Support depends on a
 * SHA-256 check of UnityPlayer.dll, which starts on a background task at type initialization, and
 * on checks for EpicLoot's rarity cheat and for other Harmony patches on the rolling methods.
 * Listing augmentable items queues every effect, and Prewarm feeds these to
 * AugmentProbabilityCache at low priority within a per-frame budget. Render requests the selected
 * effect at high priority. The cache is cleared when the session shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(EnchantingUIController), "GetAvailableAugmentEffects")]
    internal static class AugmentProbabilityDisplay
    {
        /// <summary>
        /// Expected lowercase hex SHA-256 of UnityPlayer.dll. It also opens every cache key.
        /// </summary>
        private const string VerifiedUnity =
            "95174edd85b47b326a3a22995f483a2d5cea929a4bb91b71fafef8e15a162d58";
        internal const string Feature = "Augment chances";

        /// <summary>
        /// Reuses EpicLoot's ShowEnchantSelectionChance setting, read by reflection, as this
        /// feature's switch.
        /// </summary>
        private static readonly ConfigEntry<bool> Enabled =
            (ConfigEntry<bool>)AccessTools.Field(
                AccessTools.TypeByName("EpicLoot.Config.ELConfig"),
                "ShowEnchantSelectionChance").GetValue(null);
        /// <summary>
        /// True only in a 64-bit Windows process whose UnityPlayer.dll hash equals VerifiedUnity.
        /// It is computed once.
        /// </summary>
        private static readonly Lazy<bool> VerifiedSampler = new Lazy<bool>(() =>
            Environment.OSVersion.Platform == PlatformID.Win32NT &&
            Environment.Is64BitProcess &&
            Matches(Path.Combine(Paths.GameRootPath, "UnityPlayer.dll"), VerifiedUnity));
        /// <summary>
        /// Hashing starts at type initialization so the first check rarely waits.
        /// UnsupportedSelection blocks on it.
        /// </summary>
        private static readonly Task Verification = Task.Run(() => VerifiedSampler.Value);

        internal static string Heading { get; private set; } = "Appearance chances";
        private static float patchesScanned = float.NegativeInfinity;
        private static string patchedBy;
        private static string workKey;
        private static string reportedError;
        private static Task<int[]> work;

        /// <summary>
        /// Compares lowercase hex without dashes. A missing or unreadable file counts as a mismatch
        /// rather than an error.
        /// </summary>
        private static bool Matches(string path, string expected)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant() == expected;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        internal static bool SelectionRulesSupported()
        {
            return UnsupportedSelection() == null;
        }

        /// <summary>
        /// Returns the first reason the chances cannot be trusted, or null, checking the build
        /// first, then the cheat, then foreign patches.
        /// </summary>
        private static string UnsupportedSelection()
        {
            Verification.GetAwaiter().GetResult();
            if (!VerifiedSampler.Value)
                return "this game build's random numbers are not the verified Unity Windows x64 ones";
            if (LootRoller.CheatEffectRarityTier > 0)
                return "EpicLoot's effect rarity cheat is on";
            return OtherPatches();
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class CheckOnSpawn
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    CheckSupport();
            }
        }

        private static string OtherPatches()
        {
            float now = Time.realtimeSinceStartup;
            // A scan is reused for one second of real time; for example, a scan at 10.0 serves
            // calls until 11.0. A time earlier than the last scan forces a rescan.
            if (now >= patchesScanned && now - patchesScanned < 1f) return patchedBy;
            patchesScanned = now;
            patchedBy = null;
            // A patch on any of these rolling or weighting methods can change which effects are
            // offered.
            MethodInfo[] candidates = new[] { "RollAugmentEffects", "RollEffects", "RollEffect" }
                .Select(name => AccessTools.Method(typeof(LootRoller), name))
                .Concat(AccessTools.GetDeclaredMethods(typeof(WeightedRandomCollection<MagicItemEffectDefinition>))
                    .Where(method => method.Name == "Roll" || method.Name == "Setup"))
                .ToArray();
            foreach (MethodInfo method in candidates)
            {
                // Patches owned by this mod's own Harmony ID are ignored. The first method with
                // another owner is reported and cached.
                List<string> owners = HarmonyLib.Harmony.GetPatchInfo(method)?.Owners
                    .Where(owner => owner != "valheim.epiclootprogressionfix")
                    .ToList();
                if (owners?.Count > 0)
                    return patchedBy = string.Join(", ", owners) + " patches " +
                        method.DeclaringType.Name + "." + method.Name;
            }
            return null;
        }

        internal static void CheckSupport()
        {
            // Passing null clears the reason, so turning the setting off or passing the checks
            // re-enables the feature.
            DisabledFeatures.Set(Feature,
                Enabled.Value && !SelectionRulesSupported()
                    ? UnsupportedSelection() ?? "the augment selection rules are not supported"
                    : null);
        }

        [HarmonyPatch]
        private static class Prewarm
        {
            private static readonly Queue<(ItemDrop.ItemData item, int index)> Pending =
                new Queue<(ItemDrop.ItemData item, int index)>();
            private static readonly Stopwatch BudgetClock = new Stopwatch();

            [HarmonyPatch(typeof(EnchantingUIController), "GetAugmentableItems")]
            [HarmonyPostfix]
            private static void Listed(List<InventoryItemListElement> __result)
            {
                // Each listing replaces the queue, so work for items no longer shown is dropped.
                Pending.Clear();
                foreach (InventoryItemListElement listed in __result)
                {
                    ItemDrop.ItemData item = listed.GetItem();
                    List<MagicItemEffect> shown = item.GetMagicItem().Effects;
                    for (int index = 0; index < shown.Count; index++)
                        Pending.Enqueue((item, index));
                }
            }

            [HarmonyPatch(typeof(EnchantingTableUI), "Update")]
            [HarmonyPostfix]
            private static void Step(EnchantingTableUI __instance)
            {
                // Work runs only while the table UI is visible. When the feature is off or
                // unsupported, the queue is emptied rather than kept.
                if (Pending.Count == 0 || __instance.Root == null || !__instance.Root.activeSelf) return;
                EnchantingTable table = __instance.SourceTable;
                if (!Enabled.Value || !table || !SelectionRulesSupported())
                {
                    Pending.Clear();
                    return;
                }
                int count = ChoiceCount(table);
                BudgetClock.Restart();
                // Allows about one millisecond per frame. Because the clock restarts just before,
                // at least one entry is handled whenever the queue is not empty.
                while (Pending.Count > 0 && BudgetClock.Elapsed.TotalMilliseconds < 1)
                {
                    (ItemDrop.ItemData item, int selected) = Pending.Dequeue();
                    List<MagicItemEffect> shown = item.GetMagicItem()?.Effects;
                    // An entry can be stale if the item changed since listing, so missing data or
                    // an index past its effects is skipped.
                    if (shown == null || selected >= shown.Count) continue;
                    MagicItemEffectDefinition original =
                        MagicItemEffectDefinitions.TryGet(shown[selected].EffectType, out var found)
                            ? found : null;
                    if (original == null || !original.CanBeAugmented) continue;
                    List<MagicItemEffectDefinition> pool = Pool(item, selected);
                    // Builds the same key and arrays as Render, so Render later finds this task. A
                    // null return from a full queue is ignored.
                    AugmentProbabilityCache.Get(InputKey(pool, count),
                        pool.Select(value => value.SelectionWeight).ToArray(),
                        pool.Select(value => MagicItemEffectDefinitions.IsValuelessEffect(value.Type)).ToArray(),
                        count, false);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class EndSession
        {
            private static void Prefix() => AugmentProbabilityCache.Clear();
        }

        internal static bool ShowChances => Enabled.Value;

        internal static int ChoiceCount(EnchantingTable table)
        {
            // Item1 is the number of new choices, truncated: 3.7 gives 3, and NaN gives 2.
            float effect = table.GetFeatureCurrentValue(EnchantingFeature.Augment).Item1;
            return float.IsNaN(effect) ? 2 : (int)effect;
        }

        internal static List<MagicItemEffectDefinition> Pool(
            ItemDrop.ItemData item,
            int selected)
        {
            return AffixReplacements.AugmentEffects(item, item.GetMagicItem(),
                selected, true, false, false, selected);
        }

        internal static string InputKey(
            List<MagicItemEffectDefinition> pool,
            int count)
        {
            // Each type is prefixed with its length, so separators inside a type cannot make two
            // pools join to the same text. Weights enter as raw float bits, so any change in value
            // changes the key. For example, type Foo with weight 1 gives 3:Foo:1065353216:False.
            // Pool order is part of the key.
            return VerifiedUnity + ":" + count + ":" + string.Join("|",
                pool.Select(definition => definition.Type.Length + ":" + definition.Type + ":" +
                    BitConverter.ToInt32(BitConverter.GetBytes(definition.SelectionWeight), 0) + ":" +
                    MagicItemEffectDefinitions.IsValuelessEffect(definition.Type)));
        }

        /// <summary>
        /// Returning false skips EpicLoot's method, so Render's text, possibly null, becomes the
        /// result. Each call also sets the refresh component's ready flag to false.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData item, int augmentindex, ref string __result)
        {
            __result = Render(item, augmentindex);
            EnchantingTableUI.instance?.GetComponentInChildren<AugmentProbabilityRefresh>(true)?.SetReady(false);
            return false;
        }

        internal static string Render(ItemDrop.ItemData item, int selected)
        {
            var magic = item != null ? item.GetMagicItem() : null;
            EnchantingTable table = EnchantingTableUI.instance?.SourceTable;
            // Gives empty text when there is no magic item or table, or when the index is outside
            // the item's effects.
            if (magic == null || selected < 0 || selected >= magic.Effects.Count || table == null) return "";
            List<MagicItemEffectDefinition> pool = Pool(item, selected);
            string color = EpicLoot.EpicLoot.GetRarityColor(magic.Rarity);
            if (!Enabled.Value)
                return "<color=" + color + ">" + string.Join("\n", pool.Select(definition =>
                    "‣ " + MagicEffectRarity.Decorate(definition,
                        MagicItem.GetEffectTextRange(definition, definition.GetValuesForRarity(magic.Rarity)), true))) + "</color>";
            int count = ChoiceCount(table);
            MagicItemEffect original = magic.Effects[selected];
            string currentText = MagicEffectRarity.Decorate(original.EffectType,
                MagicItem.GetEffectText(original, magic.Rarity, false, magic.LegendaryID), true);
            var result = new StringBuilder();
            string originalLabel = EnchantCostsHelper.EffectIsDeprecated(original.EffectType)
                ? " (original shown, unavailable)" : " (keep original)";
            try
            {
                // Unsupported setups go through the catch, so the plain list is still shown and
                // the reason is recorded.
                if (!SelectionRulesSupported()) throw new NotSupportedException(
                    UnsupportedSelection() ?? "the augment selection rules are not supported");
                // Chances are accepted only when every pool type appears once.
                if (pool.Select(definition => definition.Type).Distinct().Count() != pool.Count)
                    throw new NotSupportedException("the augment pool contains duplicate effect definitions");
                DisabledFeatures.Set(Feature, null);
                var weights = pool.Select(definition => definition.SelectionWeight).ToArray();
                var removable = pool.Select(definition =>
                    MagicItemEffectDefinitions.IsValuelessEffect(definition.Type)).ToArray();
                string key = InputKey(pool, count);
                workKey = key;
                work = AugmentProbabilityCache.Get(key, weights, removable, count, true);
                int[] chances = null;
                if (workKey == key && work.IsCompleted)
                {
                    if (work.IsFaulted) throw work.Exception.GetBaseException();
                    chances = work.Result;
                }
                // Returns null, building no text, until the cached task completes.
                if (chances == null) return null;
                Heading = "Chance to appear in choices";
                result.AppendLine("Up to " + count + " new choices.");
                result.AppendLine("<color=" + color + ">");
                result.AppendLine("‣ " + currentText + originalLabel);
                // Sorting on a boolean puts the original type first, because false orders before
                // true. The stable sort keeps the rest in pool order.
                foreach (int index in Enumerable.Range(0, pool.Count)
                    .OrderBy(index => pool[index].Type != original.EffectType))
                {
                    MagicItemEffectDefinition definition = pool[index];
                    string chance = AugmentProbabilities.Format(chances[index]);
                    // The original type in the pool means rerolling the same effect, so it is
                    // shown as a value range.
                    if (definition.Type == original.EffectType)
                        result.AppendLine("  Fresh roll: " + chance + " " +
                            MagicItem.GetEffectTextRange(definition,
                                definition.GetValuesForRarity(magic.Rarity)));
                    else
                        result.AppendLine("‣ " + chance + " " +
                            MagicEffectRarity.Decorate(definition, MagicItem.GetEffectTextRange(
                                definition, definition.GetValuesForRarity(magic.Rarity)), true));
                }
            }
            catch (Exception error)
            {
                Heading = "Available effects";
                string message = error.GetBaseException().Message;
                // Other errors are logged only when their message differs from the last one
                // logged: argument errors as warnings, and the rest with full details.
                if (error is NotSupportedException) DisabledFeatures.Set(Feature, message);
                else if (reportedError != message)
                {
                    reportedError = message;
                    if (error is ArgumentException)
                        UnityEngine.Debug.LogWarning(
                            "[EpicLoot Progression Fix] Augment probabilities unavailable: " + message);
                    else
                        UnityEngine.Debug.LogError(
                            "[EpicLoot Progression Fix] Augment probabilities unavailable: " + error);
                }
                // The fallback still lists the current effect and the whole pool, without chances.
                result.AppendLine(error is NotSupportedException
                    ? "Chances unavailable in this game setup."
                    : "Chances unavailable for this selection.");
                result.AppendLine("<color=" + color + ">");
                result.AppendLine("‣ " + currentText + " (current effect)");
                foreach (MagicItemEffectDefinition definition in pool)
                    result.AppendLine("‣ " + MagicEffectRarity.Decorate(definition,
                        MagicItem.GetEffectTextRange(definition, definition.GetValuesForRarity(magic.Rarity)), true));
            }
            result.Append("</color>");
            return result.ToString();
        }
    }
}
