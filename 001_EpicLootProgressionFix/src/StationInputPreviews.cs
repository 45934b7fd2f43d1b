/*
 * Rewrites the hover text of cooking stations, smelters, shield generators, fires, turrets and
 * item stands so they show what the use key, a bulk modifier and the fill shortcut would add, and
 * how much stock is available. Initialize binds delegates into the companion storage mod and turns
 * off that mod's own hover writers, so the postfixes below are the only ones that write the text.
 * Each postfix asks HoverPreviews for a Lines object built by a station-specific builder, then
 * Actions merges it into the game's text. Every builder makes a fresh Supplies that tracks amounts
 * already counted, so one preview never counts the same items twice.
 */
using BepInEx.Configuration;
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Class-level HarmonyPatch, so the attributed postfixes below are picked up when the class is
    /// patched. Every postfix runs at Priority.Last, so it sees the text other patches have already
    /// written.
    /// </summary>
    [HarmonyPatch]
    internal static class StationInputPreviews
    {
        /// <summary>
        /// Matches rich-text tags such as &lt;color=yellow&gt; or &lt;/b&gt;, so lines can be
        /// compared by their visible text alone.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]+>");
        /// <summary>
        /// Open-instance delegates to non-public game methods. With a null target and virtual
        /// dispatch on, the first parameter is the instance, so FireLit(station) calls
        /// station.IsFireLit().
        /// </summary>
        private static readonly Func<CookingStation, bool> FireLit =
            AccessTools.MethodDelegate<Func<CookingStation, bool>>(
                AccessTools.Method(typeof(CookingStation), "IsFireLit"),
                null,
                true);
        /// <summary>
        /// Uses the string overload of Smelter.IsItemAllowed, which filters recipes in OrdinaryOre
        /// and OreFill.
        /// </summary>
        private static readonly Func<Smelter, string, bool> OreAllowed =
            AccessTools.MethodDelegate<Func<Smelter, string, bool>>(
                AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) }),
                null,
                true);
        /// <summary>
        /// Current loaded ammo amount. TurretLines subtracts it from m_maxAmmo to get room, and
        /// NativeAmmo uses it to tell a loaded turret from an empty one.
        /// </summary>
        private static readonly Func<Turret, int> AmmoCount =
            AccessTools.MethodDelegate<Func<Turret, int>>(
                AccessTools.Method(typeof(Turret), "GetAmmo"),
                null,
                true);
        /// <summary>
        /// Prefab name of the loaded ammo. TurretLines resolves it through ZNetScene to get the
        /// ItemDrop it fills with.
        /// </summary>
        private static readonly Func<Turret, string> AmmoType =
            AccessTools.MethodDelegate<Func<Turret, string>>(
                AccessTools.Method(typeof(Turret), "GetAmmoType"),
                null,
                true);
        private static readonly Func<Turret, string, bool> AmmoAllowed =
            AccessTools.MethodDelegate<Func<Turret, string, bool>>(
                AccessTools.Method(typeof(Turret), "IsItemAllowed"),
                null,
                true);

        /// <summary>
        /// These fields are bound in Initialize from the companion mod's assembly and config. The
        /// preview code calls them without null checks, so it depends on Initialize having
        /// completed.
        /// </summary>
        private static Func<bool> prevented;
        /// <summary>
        /// Called with (container or station prefab name, item prefab name). It answers whether the
        /// companion allows pulling that item from or for that object.
        /// </summary>
        private static Func<string, string, bool> canPull;
        /// <summary>
        /// Applied to a chest's raw count before it is offered. Every result is clamped with
        /// Math.Max(0, …) so a negative value never reduces a total.
        /// </summary>
        private static Func<int, int> leaveOne;
        private static ConfigEntry<float> range;
        private static ConfigEntry<KeyboardShortcut> fillKey;

        /// <summary>
        /// Optional hooks read only by WithCookingTimers. When ShowCookingTimers is null or returns
        /// false, CookingTimers is never called.
        /// </summary>
        internal static System.Func<bool> ShowCookingTimers;
        internal static System.Func<CookingStation, string> CookingTimers;

        /// <summary>
        /// Does nothing when the companion plugin isn't loaded. When it is loaded, every type
        /// lookup passes throwOnError, and a missing key or range entry throws, so a changed
        /// companion fails loudly here and never part-way through a hover.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo metadata))
            {
                return;
            }

            // All companion types are resolved from the assembly of the loaded plugin instance,
            // not by a static reference.
            Assembly assembly = metadata.Instance.GetType().Assembly;
            Type boxes = assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes", true);
            canPull = AccessTools.MethodDelegate<Func<string, string, bool>>(
                AccessTools.Method(assembly.GetType("AzuCraftyBoxes.API", true), "CanItemBePulled", new[] { typeof(string), typeof(string) }),
                null,
                true);
            leaveOne = AccessTools.MethodDelegate<Func<int, int>>(
                AccessTools.Method(boxes, "CheckAndDecrement"),
                null,
                true);
            prevented = AccessTools.MethodDelegate<Func<bool>>(
                AccessTools.Method(assembly.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", true), "ShouldPrevent"),
                null,
                true);
            // fillAllModKey is a static field on the plugin class, so GetValue(null) reads it
            // without an instance.
            fillKey = AccessTools.Field(metadata.Instance.GetType(), "fillAllModKey").GetValue(null) as ConfigEntry<KeyboardShortcut>;
            if (fillKey == null || !metadata.Instance.Config.TryGetEntry("2 - CraftyBoxes", "Container Range", out range))
            {
                throw new InvalidOperationException("AzuCraftyBoxes' station preview inputs changed.");
            }
            // Passes a lambda rather than the value so later range changes in the config are seen
            // on every chest lookup.
            FrameChests.Initialize(assembly, () => range.Value);

            (string Type, string Method)[] owners =
            {
                ("OverrideHoverText", "UpdateAddOreSwitchHoverText"),
                ("OverrideHoverText", "UpdateAddWoodSwitchHoverText"),
                ("OverrideHoverTextSg", "UpdateAddFuelSwitchHoverText"),
                ("FireplaceGetHoverTextPatch", "Postfix"),
                ("TurretGetHoverTextPatch", "Postfix")
            };
            // Each listed companion method gets ReplaceWriter as a prefix, which skips its body so
            // the two mods don't both rewrite the same hover line.
            foreach ((string type, string method) in owners)
            {
                harmony.Patch(
                    AccessTools.Method(assembly.GetType("AzuCraftyBoxes.Patches." + type, true), method),
                    new HarmonyMethod(typeof(StationInputPreviews), nameof(ReplaceWriter)));
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original method, here the companion's own
        /// hover writers.
        /// </summary>
        private static bool ReplaceWriter()
        {
            return false;
        }

        private static string Local(string text)
        {
            // Null text is treated as empty before localizing, so missing tooltips produce an
            // empty string instead of throwing.
            return Localization.instance.Localize(text ?? "");
        }

        private static string Name(ItemDrop item)
        {
            return Local(item.m_itemData.m_shared.m_name);
        }

        private static string Name(ItemDrop.ItemData item)
        {
            return Local(item.m_shared.m_name);
        }

        /// <summary>
        /// A target counts only when the local player exists, the Unity object is alive, and a
        /// parent ZNetView is valid. Previews are not built for unspawned or ghost pieces.
        /// </summary>
        private static bool Valid(Component target)
        {
            if (!Player.m_localPlayer || !target)
            {
                return false;
            }

            ZNetView view = target.GetComponentInParent<ZNetView>();
            return view != null && view.IsValid();
        }

        private static bool Denied(string text)
        {
            // Checks both the raw token and its localized form, because the hover text may arrive
            // before or after localization.
            return text.Contains("$piece_noaccess") || text.Contains(Local("$piece_noaccess"));
        }

        private static bool OwnModifier(out float radius)
        {
            // True only when BulkPickup reports a harvest radius and a bulk modifier key is set.
            // The radius is written even when the result is false.
            return BulkPickup.TryGetHarvestRadius(out radius, true) && BulkPickup.Modifier != default;
        }

        private static string Use(string action)
        {
            return Local("[<color=yellow><b>$KEY_Use</b></color>] " + action);
        }

        private static string Bulk(string action)
        {
            // The leading newline is trimmed because Actions joins lines itself.
            return BulkPickup.Hint(action).TrimStart('\n');
        }

        private static string FillKey(bool mainOnly)
        {
            // The fire and turret hints pass mainOnly and show only the main key. The others show
            // the whole shortcut including modifiers.
            return mainOnly ? fillKey.Value.MainKey.ToString() : fillKey.Value.ToString();
        }

        private static string FillHint(string action, bool mainOnly = false)
        {
            return Local("[<color=yellow><b>" + FillKey(mainOnly) + " + $KEY_Use</b></color>] " + action);
        }

        /// <summary>
        /// Hides the fill hint without the companion, when it says to prevent pulling or when no main key is
        /// bound. When own is true, the bulk modifier is held as well, so the hint is also hidden
        /// if any fill key equals that modifier.
        /// </summary>
        private static bool ShowFill(bool own, bool mainOnly = false)
        {
            if (prevented?.Invoke() != false || fillKey.Value.MainKey == default)
            {
                return false;
            }
            if (!own)
            {
                return true;
            }

            IEnumerable<KeyCode> configured = mainOnly
                ? new[] { fillKey.Value.MainKey }
                : fillKey.Value.Modifiers.Concat(new[] { fillKey.Value.MainKey });
            KeyCode bulk = BulkPickup.Modifier;
            // Left and right Shift count as the same key. For example, a fill shortcut with
            // LeftShift conflicts with a RightShift bulk modifier, so the hint is suppressed.
            return !configured.Any(key => key == bulk || ((bulk == KeyCode.LeftShift || bulk == KeyCode.RightShift) && (key == KeyCode.LeftShift || key == KeyCode.RightShift)));
        }

        private static string Parts(List<(ItemDrop Item, int Moved, int BeforeBag)> parts)
        {
            // Entries that moved nothing are dropped. For example, [(fuel A, 5, 12), (fuel B, 0,
            // 3)] gives "5 x <fuel A name> (12)".
            return string.Join(", ", parts.Where(part => part.Moved > 0).Select(part =>
                part.Moved + " x " + Stocked(part.Item, part.BeforeBag)));
        }

        private static string Stocked(ItemDrop item, int stock)
        {
            return Name(item) + " (" + stock + ")";
        }

        /// <summary>
        /// Unity's bool conversion on ItemDrop makes a destroyed or missing item choose the
        /// unavailable message. Stock is only evaluated when an item exists.
        /// </summary>
        private static string Selected(string verb, ItemDrop item, Func<ItemDrop, int> stock, string unavailable = "$msg_noprocessableitems")
        {
            return item
                ? verb + " " + Stocked(item, stock(item))
                : Local(unavailable);
        }

        private static ItemDrop Prefab(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab
                ? item.m_dropPrefab.GetComponent<ItemDrop>()
                : null;
        }

        /// <summary>
        /// One-entry cache: if the same Lines instance comes back with identical input text, the
        /// previously merged string is returned without re-splitting. Both the reference and the
        /// text must match, so any text change forces a rebuild.
        /// </summary>
        private static string Actions(string text, Lines lines)
        {
            if (ReferenceEquals(lines, mergedLines) && text == mergedText)
            {
                return merged;
            }
            mergedText = text;
            mergedLines = lines;
            return merged = Actions(text, lines.Single, lines.Extra);
        }

        /// <summary>
        /// Packs the busy states of both bulk systems, whether the bulk modifier is held, fill-hint
        /// visibility and the bulk radius into one value. Each HoverPreviews.Get call receives it
        /// alongside the builder.
        /// </summary>
        private static int State()
        {
            bool own = OwnModifier(out float radius);
            return HoverPreviews.With(HoverPreviews.Flags(BulkProcessing.Busy, BulkCooking.Busy, own, ShowFill(false)), radius);
        }

        private static string Actions(string text, string single, params string[] extra)
        {
            // The whole text is localized first, so the search for the use line compares localized
            // strings on both sides.
            List<string> lines = Local(text).Split('\n').ToList();
            string key = "[" + Tags.Replace(Local("$KEY_Use"), "") + "]";
            // Finds the first line whose visible text starts with "[<use key>]". For example,
            // "[<color=yellow><b>E</b></color>] Add" becomes "[E] Add" and matches the key "[E]".
            int at = lines.FindIndex(line => Tags.Replace(line, "").TrimStart().StartsWith(key, StringComparison.Ordinal));
            if (at < 0)
            {
                // No use line was found, so the new one goes after the first line, which is
                // normally the station name. Split always returns at least one element, so at is 1
                // here.
                at = Math.Min(1, lines.Count);
                lines.Insert(at, Use(single));
            }
            else
            {
                lines[at] = Use(single);
            }
            // Extra lines follow the use line in their given order. Null or empty entries, such as
            // a hidden bulk or fill hint, are skipped.
            lines.InsertRange(at + 1, extra.Where(line => !string.IsNullOrEmpty(line)));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Per-preview ledger of items already promised to earlier lines. Take records an amount
        /// against a (source, item name) pair, where the source is the bag inventory or a chest
        /// object. BagCount, RawCount, ChestCount and Fill subtract those amounts, so two fills in
        /// one preview can't spend the same stack twice.
        /// </summary>
        private sealed class Supplies
        {
            private readonly Dictionary<(object Source, string Name), int> spent = new Dictionary<(object Source, string Name), int>();
            /// <summary>
            /// Captured at construction, so a Supplies belongs to one hover build for the current
            /// local player.
            /// </summary>
            internal readonly Player Player = Player.m_localPlayer;
            internal Inventory Bag => Player.GetInventory();
            /// <summary>
            /// True when the companion is loaded and doesn't report that pulling should be prevented.
            /// </summary>
            internal bool Crafty => prevented?.Invoke() == false;

            internal void Reset()
            {
                spent.Clear();
            }

            internal FrameChests.Chest[] Chests(Component origin)
            {
                return FrameChests.Around(origin);
            }

            private int Used(object source, string name)
            {
                return spent.TryGetValue((source, name), out int used) ? used : 0;
            }

            internal int BagCount(ItemDrop item)
            {
                // Bag total minus what this ledger has already taken, never below zero.
                return Math.Max(0, Bag.CountItems(item.m_itemData.m_shared.m_name) - Used(Bag, item.m_itemData.m_shared.m_name));
            }

            internal int RawCount(FrameChests.Chest chest, ItemDrop item)
            {
                return Math.Max(0, FrameChests.Count(chest, item.m_itemData.m_shared.m_name) - Used(chest, item.m_itemData.m_shared.m_name));
            }

            internal int ChestCount(FrameChests.Chest chest, ItemDrop item)
            {
                // A chest contributes only when the companion allows pulling this item from it.
                // The remaining raw count then goes through leaveOne and is clamped at zero.
                return canPull(chest.Name, item.name) ? Math.Max(0, leaveOne(RawCount(chest, item))) : 0;
            }

            /// <summary>
            /// Display stock: the bag count plus pullable chest counts around origin, but only when
            /// BulkProcessing allows pulling the item for this station. It ignores the ledger, so
            /// it shows stock before this preview's takes.
            /// </summary>
            internal int Stock(Component origin, Component station, ItemDrop item)
            {
                string name = item.m_itemData.m_shared.m_name;
                int count = Bag.CountItems(name);
                if (BulkProcessing.CanPull(station, item.name))
                {
                    foreach (FrameChests.Chest chest in Chests(origin))
                    {
                        if (canPull(chest.Name, item.name))
                        {
                            count += Math.Max(0, leaveOne(FrameChests.Count(chest, name)));
                        }
                    }
                }
                return count;
            }

            /// <summary>
            /// Records the amount against the source and returns it unchanged. Zero or negative
            /// amounts are returned without being recorded.
            /// </summary>
            internal int Take(object source, ItemDrop item, int amount)
            {
                if (amount > 0)
                {
                    string name = item.m_itemData.m_shared.m_name;
                    spent[(source, name)] = Used(source, name) + amount;
                }
                return amount;
            }

            /// <summary>
            /// Returns the item as soon as a chest has at least one unspent unit and the companion
            /// lets some be pulled. With stopAtFirstMatch, the first chest holding any unit
            /// decides, and returns null if that chest can't supply.
            /// </summary>
            internal ItemDrop ChestFirst(Component origin, ItemDrop item, bool stopAtFirstMatch = false)
            {
                foreach (FrameChests.Chest chest in Chests(origin))
                {
                    if (RawCount(chest, item) >= 1)
                    {
                        if (ChestCount(chest, item) > 0)
                        {
                            return item;
                        }
                        if (stopAtFirstMatch)
                        {
                            return null;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Reserves up to capacity: the bag first when bag is true, then chests in FrameChests
            /// order. For example, capacity 10, bag 4, chest A 3 and chest B 8 take 4, 3 and 3,
            /// stop at 10 and return 10. It returns 0 when capacity is not positive or the
            /// companion refuses this item for the station's prefab.
            /// </summary>
            internal int Fill(Component origin, ItemDrop item, int capacity, bool bag)
            {
                if (capacity <= 0 || !canPull(Utils.GetPrefabName(origin.gameObject), item.name))
                {
                    return 0;
                }

                int total = bag ? Take(Bag, item, Math.Min(capacity, BagCount(item))) : 0;
                foreach (FrameChests.Chest chest in Chests(origin))
                {
                    int count = Math.Min(capacity - total, ChestCount(chest, item));
                    total += Take(chest, item, count);
                    if (total >= capacity)
                    {
                        break;
                    }
                }
                return total;
            }
        }

        /// <summary>
        /// Preview result. Single replaces or inserts the use line, Extra follows it, and After is
        /// appended after the merged text by the cooking fuel switch.
        /// </summary>
        private sealed class Lines
        {
            internal string Single;
            internal string After;
            internal string[] Extra;
        }

        /// <summary>
        /// Backing state for the one-entry cache in Actions(string, Lines). It is shared by every
        /// station kind.
        /// </summary>
        private static string mergedText;
        private static string merged;
        private static Lines mergedLines;

        /// <summary>
        /// Conversions are tried in m_conversion order. Any input in the bag wins first, returning
        /// the bag item's own prefab. Only then is the first input that can be pulled from nearby
        /// chests chosen.
        /// </summary>
        private static ItemDrop OrdinaryCooking(CookingStation station, Supplies supplies)
        {
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion.m_from && supplies.Bag.GetItem(conversion.m_from.m_itemData.m_shared.m_name) != null)
                {
                    return Prefab(supplies.Bag.GetItem(conversion.m_from.m_itemData.m_shared.m_name));
                }
            }
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion.m_from && BulkProcessing.CanPull(station, conversion.m_from.name) && supplies.ChestFirst(station, conversion.m_from))
                {
                    return conversion.m_from;
                }
            }
            return null;
        }

        private static string CookingAction(CookingStation station)
        {
            // Labels are chosen by prefab name. The foundry reuses its own localized tooltip,
            // normalized to end in exactly one colon.
            string prefab = Utils.GetPrefabName(station.gameObject);
            if (prefab == "piece_oven")
            {
                return "Add food:";
            }
            if (prefab == "piece_FrostFoundry")
            {
                return Local(station.m_addItemTooltip).TrimEnd(':') + ":";
            }
            return "Cook item:";
        }

        /// <summary>
        /// Checked in order: finished food waiting, a required fire not lit, no empty slot, then
        /// the ingredient that the use key would add along with its stock.
        /// </summary>
        private static string CookingSingle(CookingStation station, Supplies supplies)
        {
            if (BulkCooking.FinishedCount(station) > 0)
            {
                return Local(station.m_fullyCookedTooltip);
            }
            if (station.m_requireFire && !FireLit(station))
            {
                return Local("$msg_needfire");
            }
            if (BulkCooking.EmptyCount(station) == 0)
            {
                return Local("$msg_nocookroom");
            }
            return Selected(
                CookingAction(station),
                OrdinaryCooking(station, supplies),
                item => supplies.Stock(station, station, item),
                station.m_noCookableItemsMessage);
        }

        /// <summary>
        /// Explains what the bulk modifier would do. An ingredient found by FirstSupply gives a
        /// "nearby" action. Otherwise the text says why not: no eligible empty, lit station in
        /// range, no cookable item at all, or ordinary items exist but none were offered as supply.
        /// </summary>
        private static string CookingBulk(CookingStation station, Supplies supplies, float radius)
        {
            if (BulkCooking.Busy)
            {
                return "Cooking action in progress";
            }
            if (BulkCooking.FinishedCount(station) > 0)
            {
                return "Collect finished items nearby";
            }
            BulkCooking.Supply nearby = BulkCooking.FirstSupply(station, supplies.Player, radius);
            if (nearby != null)
            {
                string action = CookingAction(station);
                // "Cook item:" becomes "Cook nearby" and "Add food:" becomes "Add food nearby".
                // The ": " added below then gives, for example, "Add food nearby: <name> (7)".
                action = action.EndsWith(" item:", StringComparison.Ordinal)
                    ? action.Replace(" item:", " nearby:").TrimEnd(':')
                    : action.TrimEnd(':') + " nearby";
                return action + ": " + Stocked(
                    Prefab(nearby.Item),
                    BulkCooking.Stock(station, supplies.Player, nearby.Item.m_dropPrefab.name, radius));
            }
            CookingStation[] empty = BulkCooking.Nearby(station, radius)
                .Where(candidate => BulkCooking.EmptyCount(candidate) > 0 &&
                    (!candidate.m_requireFire || FireLit(candidate)))
                .ToArray();
            if (empty.Length == 0)
            {
                return "No eligible cooking space nearby";
            }
            if (!empty.Any(candidate => OrdinaryCooking(candidate, supplies)))
            {
                return Local(station.m_noCookableItemsMessage);
            }
            return "Only protected ingredients available";
        }

        /// <summary>
        /// A fresh Supplies per build. The bulk line appears only when bulk cooking supports this
        /// station and the modifier is held.
        /// </summary>
        private static Lines FoodLines(CookingStation station)
        {
            Supplies supplies = new Supplies();
            bool own = BulkCooking.Supported(station) && OwnModifier(out float radius);
            OwnModifier(out float singleRadius);
            return new Lines
            {
                Single = CookingSingle(station, supplies),
                Extra = new[] { own ? Bulk(CookingBulk(station, supplies, singleRadius)) : null }
            };
        }

        private static string FoodText(CookingStation station, string text)
        {
            // Slot number 1 is shared by the food hover on the station itself and on its add-food
            // switch.
            return Actions(text, HoverPreviews.Get(station, 1, State(), () => FoodLines(station)));
        }

        private static string WithCookingTimers(CookingStation station, string text)
        {
            if (ShowCookingTimers?.Invoke() != true)
            {
                return text;
            }
            string timers = CookingTimers(station);
            // Timers are appended only when non-empty and not already present, so repeated hovers
            // don't stack them.
            return string.IsNullOrEmpty(timers) || text.Contains(timers)
                ? text
                : text + "\n" + timers;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        private static void CookingHover(CookingStation __instance, ref string __result)
        {
            // Stations with an add-food switch are skipped here because SwitchHover rewrites that
            // switch's text instead.
            if (!Valid(__instance) || __instance.m_addFoodSwitch || Denied(__result))
            {
                return;
            }
            __result = FoodText(__instance, __result);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        private static void SwitchHover(Switch __instance, ref string __result)
        {
            if (!Player.m_localPlayer || Denied(__result))
            {
                return;
            }

            // Dispatches on the switch's parent component, in order: cooking station, smelter,
            // then shield generator. Each preview kind passes its own slot number to
            // HoverPreviews.Get.
            CookingStation cooking = __instance.GetComponentInParent<CookingStation>();
            if (cooking && Valid(cooking))
            {
                if (__instance == cooking.m_addFoodSwitch)
                {
                    __result = WithCookingTimers(cooking, FoodText(cooking, __result));
                }
                else if (__instance == cooking.m_addFuelSwitch)
                {
                    Lines lines = HoverPreviews.Get(cooking, 2, State(), () => CookingFuelLines(cooking));
                    // After is added below the merged text, so a fuel switch on a cooking station
                    // also shows that station's food state.
                    __result = WithCookingTimers(cooking, Actions(__result, lines) + "\n" + lines.After);
                }
                return;
            }

            Smelter machine = __instance.GetComponentInParent<Smelter>();
            // The smelter's wood switch is handled only when AshlandsHotTubs.Heated is false for
            // it.
            if (machine && Valid(machine) && (__instance == machine.m_addOreSwitch || (__instance == machine.m_addWoodSwitch && !AshlandsHotTubs.Heated(machine))))
            {
                bool fuel = __instance == machine.m_addWoodSwitch;
                __result = Actions(__result, HoverPreviews.Get(machine, fuel ? 4 : 3, State(), () => MachineLines(machine, fuel)));
                return;
            }

            ShieldGenerator shield = __instance.GetComponentInParent<ShieldGenerator>();
            // Shields without any fuel items are left with the game's text.
            if (shield && Valid(shield) && __instance == shield.m_addFuelSwitch && shield.m_fuelItems.Count > 0)
            {
                __result = Actions(__result, HoverPreviews.Get(shield, 5, State(), () => ShieldLines(shield)));
            }
        }

        /// <summary>
        /// Fuel preview for a cooking station. Passing cooking=true to OrdinaryFuel makes the chest
        /// search stop at the first chest that holds the fuel. The same Supplies then builds the
        /// food line in After.
        /// </summary>
        private static Lines CookingFuelLines(CookingStation cooking)
        {
            Supplies supplies = new Supplies();
            bool own = BulkProcessing.Supported(cooking) && OwnModifier(out float radius);
            OwnModifier(out float singleRadius);
            string single = BulkProcessing.Room(cooking, true) == 0
                ? "Fuel full"
                : Selected(
                    "Add",
                    OrdinaryFuel(cooking, cooking.m_fuelItem, supplies, true),
                    item => supplies.Stock(cooking, cooking, item),
                    "$msg_outof " + cooking.m_fuelItem.m_itemData.m_shared.m_name);
            return new Lines
            {
                Single = single,
                Extra = new[] { own ? Bulk(MachineBulk(cooking, true, supplies, singleRadius)) : null },
                After = CookingSingle(cooking, supplies)
            };
        }

        /// <summary>
        /// The single and bulk lines only read counts. Reset runs before the fill preview so the
        /// fill starts from a clean ledger.
        /// </summary>
        private static Lines MachineLines(Smelter machine, bool fuel)
        {
            Supplies supplies = new Supplies();
            bool own = BulkProcessing.Supported(machine) && OwnModifier(out float radius);
            OwnModifier(out float singleRadius);
            string single;
            if (BulkProcessing.Room(machine, fuel) == 0)
            {
                single = fuel ? "Fuel full" : Local("$msg_itsfull");
            }
            else if (fuel)
            {
                single = Selected("Add", OrdinaryFuel(machine, machine.m_fuelItem, supplies, false), item => supplies.Stock(machine, machine, item), "$msg_outof " + machine.m_fuelItem.m_itemData.m_shared.m_name);
            }
            else
            {
                ItemDrop ordinary = OrdinaryOre(machine, supplies);
                single = Selected(
                    OreAction(machine),
                    ordinary,
                    item => supplies.Stock(supplies.Player, machine, item),
                    ordinary ? null : OreUnavailable(machine, supplies));
            }
            string bulk = own ? Bulk(MachineBulk(machine, fuel, supplies, singleRadius)) : null;
            supplies.Reset();
            string fill = ShowFill(own)
                ? FillHint(fuel ? FuelFill(machine, machine.m_fuelItem, supplies, BulkProcessing.Room(machine, true)) : OreFill(machine, supplies))
                : null;
            return new Lines { Single = single, Extra = new[] { bulk, fill } };
        }

        private static Lines ShieldLines(ShieldGenerator shield)
        {
            Supplies supplies = new Supplies();
            // Room is whole units of fuel missing. For example, max 10 with 6.5 stored gives
            // floor(3.5) = 3.
            int room = Math.Max(0, Mathf.FloorToInt(shield.m_maxFuel - shield.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f)));
            // The use-key fuel is the first fuel item with bag stock. If none, it is the first one
            // that can be pulled and is present in a nearby chest.
            ItemDrop fuel = shield.m_fuelItems.FirstOrDefault(value => supplies.BagCount(value) > 0);
            if (!fuel)
            {
                fuel = shield.m_fuelItems.FirstOrDefault(value => BulkProcessing.CanPull(shield, value.name) && supplies.ChestFirst(shield, value));
            }
            string single = room == 0 ? "Fuel full" : Selected("Add fuel:", fuel, item => supplies.Stock(shield, shield, item));

            List<(ItemDrop Item, int Moved, int BeforeBag)> filled = new List<(ItemDrop, int, int)>();
            if (ShowFill(false))
            {
                // Fills across the fuel items in order, sharing one room budget. For example, room
                // 5 with the first fuel at bag 2 and chest 10 moves 5 and stops.
                foreach (ItemDrop item in shield.m_fuelItems)
                {
                    int beforeBag = supplies.Stock(shield, shield, item);
                    int moved = supplies.Fill(shield, item, room, true);
                    room -= moved;
                    if (moved > 0)
                    {
                        filled.Add((item, moved, beforeBag));
                    }
                    if (room == 0)
                    {
                        break;
                    }
                }
            }
            return new Lines
            {
                Single = single,
                Extra = new[] { ShowFill(false) ? FillHint(filled.Count > 0 ? "Add fuel: " + Parts(filled) : room == 0 ? "Fuel full" : "No eligible fuel") : null }
            };
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        private static void FireHover(Fireplace __instance, ref string __result)
        {
            // Only refillable fires with a finite fuel item and granted access get a preview.
            if (!Valid(__instance) || __instance.m_infiniteFuel || !__instance.m_canRefill || !__instance.m_fuelItem || Denied(__result))
            {
                return;
            }

            // When the fire can be turned off and has fuel, the use key toggles it, so the use
            // line is kept and only the fill hint is appended.
            bool toggle = __instance.m_canTurnOff && __instance.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
            // KeepLitFires takes over fuelling. Without the toggle, the use and hotbar-use lines
            // are removed because adding fuel isn't offered, and a note is appended in every
            // kept-lit case.
            if (KeepLitFires.IsKeptLit(__instance))
            {
                if (!toggle)
                {
                    string use = "[" + Tags.Replace(Local("$KEY_Use"), "") + "]";
                    string manual = "[" + Tags.Replace(Local("$KEY_HotbarUse"), "") + "]";
                    __result = string.Join("\n", Local(__result)
                        .Split('\n')
                        .Where(line =>
                        {
                            string text = Tags.Replace(line, "").TrimStart();
                            return !text.StartsWith(use, StringComparison.Ordinal) && !text.StartsWith(manual, StringComparison.Ordinal);
                        }));
                }
                __result += "\nFuel maintained automatically";
                return;
            }

            // Slot 6, with a state made of the toggle and main-key fill visibility only. Fire
            // previews don't depend on the bulk state.
            Lines lines = HoverPreviews.Get(__instance, 6, HoverPreviews.Flags(toggle, ShowFill(false, mainOnly: true)), () => FireLines(__instance, toggle));
            if (toggle)
            {
                if (lines.Extra[0] != null)
                {
                    __result += "\n" + lines.Extra[0];
                }
                return;
            }

            __result = Actions(__result, lines);
        }

        private static Lines FireLines(Fireplace fire, bool toggle)
        {
            Supplies supplies = new Supplies();
            // Stored fuel is rounded up before subtracting, so a partly burned unit doesn't count
            // as room. For example, max 10 with 3.2 stored gives 10 − 4 = 6.
            int room = Math.Max(0, Mathf.FloorToInt(fire.m_maxFuel - Mathf.Ceil(fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f))));
            // The fill is built first and the ledger is then reset, so the use-line preview isn't
            // reduced by the fill's reservations.
            string fill = ShowFill(false, mainOnly: true) ? FillHint(FuelFill(fire, fire.m_fuelItem, supplies, room), mainOnly: true) : null;
            supplies.Reset();
            if (toggle)
            {
                return new Lines { Extra = new[] { fill } };
            }
            string single = room == 0 ? "Fuel full" : Selected("Add fuel:", OrdinaryFuel(fire, fire.m_fuelItem, supplies, false), item => supplies.Stock(fire, fire, item), "$msg_outof " + fire.m_fuelItem.m_itemData.m_shared.m_name);
            return new Lines { Single = single, Extra = new[] { fill } };
        }

        private static ItemDrop NativeAmmo(Turret turret, Supplies supplies)
        {
            // A loaded turret accepts only the ammo type already in it, so the bag search is
            // narrowed to that type. An empty turret takes any ammo of its ammo category.
            ItemDrop.ItemData item = AmmoCount(turret) > 0
                ? supplies.Bag.GetAmmoItem(turret.m_ammoType, AmmoType(turret))
                : supplies.Bag.GetAmmoItem(turret.m_ammoType);
            return item?.m_dropPrefab && AmmoAllowed(turret, item.m_dropPrefab.name) ? Prefab(item) : null;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
        private static void TurretHover(Turret __instance, ref string __result)
        {
            // Only turrets that hold ammo and target enemies are previewed.
            if (!Valid(__instance) || __instance.m_maxAmmo <= 0 || !__instance.m_targetEnemies || Denied(__result))
            {
                return;
            }
            __result = Actions(__result, HoverPreviews.Get(__instance, 7, HoverPreviews.Flags(ShowFill(false)), () => TurretLines(__instance)));
        }

        private static Lines TurretLines(Turret __instance)
        {
            Supplies supplies = new Supplies();
            int room = Math.Max(0, __instance.m_maxAmmo - AmmoCount(__instance));
            ItemDrop ordinary = NativeAmmo(__instance, supplies);
            // The loaded ammo's prefab, or null when the turret is empty or the name doesn't
            // resolve. Only this item is ever pulled from chests.
            ItemDrop current = ZNetScene.instance.GetPrefab(AmmoType(__instance))?.GetComponent<ItemDrop>();
            if (!ordinary && current && BulkProcessing.CanPull(__instance, current.name))
            {
                ordinary = supplies.ChestFirst(__instance, current);
            }
            string single = room == 0
                ? Local("$msg_itsfull")
                : Selected("Add ammunition:", ordinary, item => current && item.name == current.name ? supplies.Stock(__instance, __instance, item) : supplies.Bag.CountItems(item.m_itemData.m_shared.m_name), "$msg_noturretammo");

            string fill = null;
            if (ShowFill(false))
            {
                // Filling targets only the loaded ammo type. If nothing moves, the hint falls back
                // to the use-key ammo and its stock.
                int beforeBag = current ? supplies.Stock(__instance, __instance, current) : 0;
                int moved = current ? supplies.Fill(__instance, current, room, true) : 0;
                fill = FillHint(room == 0
                    ? Local("$msg_itsfull")
                    : moved > 0 ? "Add ammunition: " + moved + " x " + Stocked(current, beforeBag) : Selected("Add ammunition:", NativeAmmo(__instance, supplies), item => current && item.name == current.name ? supplies.Stock(__instance, __instance, item) : supplies.Bag.CountItems(item.m_itemData.m_shared.m_name), "$msg_noturretammo"), true);
            }
            return new Lines { Single = single, Extra = new[] { fill } };
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
        private static void StandHover(ItemStand __instance, ref string __result)
        {
            // Only auto-attaching stands with exactly one supported item and nothing attached are
            // previewed, and only the bag is counted.
            if (!Player.m_localPlayer || !__instance.m_autoAttach || __instance.m_supportedItems.Count != 1 || __instance.HaveAttachment() || Denied(__result))
            {
                return;
            }

            ItemDrop item = __instance.m_supportedItems[0];
            int count = Player.m_localPlayer.GetInventory().CountItems(item.m_itemData.m_shared.m_name);
            __result = Actions(__result, count > 0 ? "Attach item: " + Stocked(item, count) : "Missing " + Name(item));
        }

        private static ItemDrop OrdinaryOre(Smelter station, Supplies supplies)
        {
            // Only recipes the smelter currently accepts are considered.
            Smelter.ItemConversion[] usable = station.m_conversion.Where(recipe => recipe.m_from && OreAllowed(station, recipe.m_from.name)).ToArray();
            // The bag is searched when pulling is prevented, or when a usable ore is in the bag
            // and either bulk processing supports the station or the item can be pulled. Otherwise
            // the search moves to chests around the player.
            if (!supplies.Crafty || usable.Any(recipe =>
                supplies.BagCount(recipe.m_from) > 0 &&
                (BulkProcessing.Supported(station) || BulkProcessing.CanPull(station, recipe.m_from.name))))
            {
                return usable.Select(recipe => supplies.Bag.GetItem(recipe.m_from.m_itemData.m_shared.m_name))
                    .Where(item => item != null)
                    .Select(Prefab)
                    .FirstOrDefault();
            }
            foreach (Smelter.ItemConversion recipe in usable)
            {
                if (BulkProcessing.CanPull(station, recipe.m_from.name) && supplies.ChestFirst(supplies.Player, recipe.m_from))
                {
                    return recipe.m_from;
                }
            }
            return null;
        }

        private static string OreUnavailable(Smelter station, Supplies supplies)
        {
            // Returns the first progression lock message for an ore the player actually has in the
            // bag or nearby. Locks on ores the player lacks stay silent, and the generic message
            // is used instead.
            foreach (Smelter.ItemConversion recipe in station.m_conversion.Where(recipe => recipe.m_from))
            {
                string locked = SmeltingProgression.Locked(station, recipe.m_from.name);
                if (locked != null && (supplies.BagCount(recipe.m_from) > 0 || supplies.ChestFirst(supplies.Player, recipe.m_from)))
                {
                    return locked;
                }
            }
            return Local("$msg_noprocessableitems");
        }

        private static string OreAction(Smelter station)
        {
            string prefab = Utils.GetPrefabName(station.gameObject);
            if (prefab == "smelter" || prefab == "blastfurnace")
            {
                return "Smelt item:";
            }
            if (prefab == "charcoal_kiln" || prefab == "kiln engine")
            {
                return "Burn item:";
            }
            return "Process item:";
        }

        /// <summary>
        /// Spends the machine's ore room across allowed recipes, with ores held in the bag first.
        /// The ordering is stable, so ties keep m_conversion order. For example, room 10, ore A
        /// with bag 3 and chest 4 moves 7, and ore B takes the last 3 from chests.
        /// </summary>
        private static string OreFill(Smelter station, Supplies supplies)
        {
            int capacity = BulkProcessing.Room(station, false);
            if (capacity == 0)
            {
                return Local("$msg_itsfull");
            }
            List<(ItemDrop Item, int Moved, int BeforeBag)> results = new List<(ItemDrop, int, int)>();
            foreach (Smelter.ItemConversion recipe in station.m_conversion
                .Where(recipe => recipe.m_from && OreAllowed(station, recipe.m_from.name))
                .OrderByDescending(recipe => supplies.BagCount(recipe.m_from) > 0))
            {
                ItemDrop item = recipe.m_from;
                if (!BulkProcessing.CanPull(station, item.name))
                {
                    continue;
                }
                // Stock is read before the takes, so each entry shows the amount available before
                // filling.
                int beforeBag = supplies.Stock(supplies.Player, station, item);
                int moved = supplies.Take(supplies.Bag, item, Math.Min(capacity, supplies.BagCount(item)));
                capacity -= moved;
                foreach (FrameChests.Chest chest in supplies.Chests(supplies.Player))
                {
                    int amount = Math.Min(capacity, supplies.ChestCount(chest, item));
                    moved += supplies.Take(chest, item, amount);
                    // Capacity is reduced by what was asked, which equals what Take returns
                    // because amount is already capped by capacity.
                    capacity -= amount;
                    if (capacity == 0)
                    {
                        break;
                    }
                }
                if (moved > 0)
                {
                    results.Add((item, moved, beforeBag));
                }
                if (capacity == 0)
                {
                    break;
                }
            }
            // When nothing can be filled, the text explains why through OreUnavailable, including
            // any progression lock.
            return results.Count > 0 ? "Fill: " + Parts(results) : OreUnavailable(station, supplies);
        }

        /// <summary>
        /// Room of zero or less short-circuits to "Fuel full". Otherwise the bag is used first,
        /// then chests.
        /// </summary>
        private static string FuelFill(Component station, ItemDrop fuel, Supplies supplies, int room)
        {
            if (room <= 0)
            {
                return "Fuel full";
            }
            int beforeBag = supplies.Stock(station, station, fuel);
            int moved = supplies.Fill(station, fuel, room, true);
            return moved > 0 ? "Add fuel: " + moved + " x " + Stocked(fuel, beforeBag) : "No eligible fuel";
        }

        /// <summary>
        /// Bag stock wins. Chests are checked only when pulling is allowed, and cooking stations
        /// stop at the first chest holding the fuel.
        /// </summary>
        private static ItemDrop OrdinaryFuel(Component station, ItemDrop fuel, Supplies supplies, bool cooking)
        {
            if (!fuel)
            {
                return null;
            }
            if (supplies.BagCount(fuel) > 0)
            {
                return fuel;
            }
            return BulkProcessing.CanPull(station, fuel.name) ? supplies.ChestFirst(station, fuel, cooking) : null;
        }

        /// <summary>
        /// Bulk line for smelters and cooking-station fuel. The ore branches cast station and
        /// candidates to Smelter, so cooking stations must only arrive here with fuel true.
        /// </summary>
        private static string MachineBulk(Component station, bool fuel, Supplies supplies, float radius)
        {
            if (BulkProcessing.Busy)
            {
                return "Station action in progress";
            }
            Component[] nearby = BulkProcessing.Nearby(station, radius).Where(candidate => BulkProcessing.Room(candidate, fuel) > 0).ToArray();
            if (nearby.Length == 0)
            {
                return fuel ? "Nearby fuel is full" : "No input space nearby";
            }
            // The ingredient is shown only if at least one nearby station with room can actually
            // be supplied with it.
            ItemDrop ingredient = BulkProcessing.SelectIngredient(station, supplies.Player, fuel);
            if (ingredient && nearby.Any(candidate => BulkProcessing.FindSupply(candidate, supplies.Player, ingredient, fuel, false) != null))
            {
                return (fuel ? "Refuel nearby with " : OreAction((Smelter)station).Replace(" item:", " nearby:") + " ") + Stocked(ingredient, BulkProcessing.Stock(station, supplies.Player, ingredient, fuel, radius));
            }
            // No station could be supplied, but an ordinary item for some nearby station exists,
            // so the blocking comes from item protection rather than absence.
            if (nearby.Any(candidate => fuel ? OrdinaryFuel(candidate, BulkProcessing.Fuel(candidate), supplies, candidate is CookingStation) : OrdinaryOre((Smelter)candidate, supplies)))
            {
                return "Only protected ingredients available";
            }
            return fuel ? "No eligible fuel" : OreUnavailable((Smelter)station, supplies);
        }
    }
}
