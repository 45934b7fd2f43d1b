/*
 * Answers EpicLoot's and the game's equipment questions as if the player named in Active held the
 * hands stored there. There are two modes. When Preview is true (WornOnly, or a tooltip item is
 * set), weapon, blocker, parry and equipment getters are answered outright, and
 * EquipmentEffectCache reads and writes go to dictionaries kept per hand set. Otherwise SwapHands
 * corrects the live effect total by adding the chosen hands and subtracting the real ones. Shared
 * preview caches are checked against the magic equipment list, and any cache reset, tooltip
 * invalidation or enchantment change clears them.
 */
using EpicLoot;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace EpicLootProgressionFix
{
    // Lets EpicLoot see the hands set in Active instead of the equipped ones.
    [HarmonyPatch]
    internal static class HandOverride
    {
        /// <summary>
        /// One requested hand set. Equipped is an extra item reported as worn by Player even
        /// outside preview. A null Parry leaves IsParry to EpicLoot. PreviewValues is the cache
        /// used when SharePreviews is false and lives as long as this object.
        /// </summary>
        internal sealed class Hands
        {
            internal Player Player;
            internal ItemDrop.ItemData Right, Left, Ammo, Equipped;
            internal bool? Parry;
            internal bool WornOnly;
            internal readonly Dictionary<string, float?> PreviewValues = new Dictionary<string, float?>();
        }

        /// <summary>
        /// One shared cache entry. Items and Data record the magic equipment list and each item's
        /// raw data reference when the entry is built, so CountedFrom can tell whether the cached
        /// Values still match.
        /// </summary>
        private sealed class PreviewTotals
        {
            internal readonly Dictionary<string, float?> Values = new Dictionary<string, float?>();
            internal readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
            internal readonly List<string> Data = new List<string>();
        }

        internal static Hands Active;
        internal static bool SharePreviews = true;
        /// <summary>
        /// Keyed by player and the three chosen items, so different Hands objects with the same
        /// items share one set of cached values.
        /// </summary>
        private static readonly Dictionary<(Player, ItemDrop.ItemData, ItemDrop.ItemData, ItemDrop.ItemData), PreviewTotals> SharedPreviews = new Dictionary<(Player, ItemDrop.ItemData, ItemDrop.ItemData, ItemDrop.ItemData), PreviewTotals>();
        /// <summary>
        /// Reaches EpicLoot's non-public IsWeapon through a delegate, so each call costs no
        /// reflection.
        /// </summary>
        private static readonly Func<ItemDrop.ItemData, bool> IsWeapon = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(MagicEffectsHelper), "IsWeapon"));
        private static readonly AccessTools.FieldRef<FieldInfo[]> ModifierSources = AccessTools.StaticFieldRefAccess<FieldInfo[]>(AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields"));
        /// <summary>
        /// A one-entry memo that lets repeated lookups for the same Hands object skip rebuilding
        /// the equipment list.
        /// </summary>
        private static Hands lastHands; private static (Player, ItemDrop.ItemData, ItemDrop.ItemData, ItemDrop.ItemData) lastKey; private static PreviewTotals lastTotals;

        /// <summary>
        /// Unity's bool conversion rejects a null or destroyed player before Active.Player is
        /// compared.
        /// </summary>
        private static bool Preview(Player player) => Active != null && player && Active.Player == player && (Active.WornOnly || WeaponTooltipRange.Item != null);

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped)), HarmonyPrefix]
        private static bool Equipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (Active is { } hands && Preview(__instance as Player) && item != null)
            {
                // The chosen hands count as equipped before the real ones are ruled out, so an
                // item held both ways stays equipped.
                if (item == hands.Right || item == hands.Left || item == hands.Ammo) { __result = true; return false; }
                if (item == GameFields.RightItem(__instance) || item == GameFields.LeftItem(__instance) || item == hands.Player.GetAmmoItem()) { __result = false; return false; }
            }
            // Outside preview, only Active.Equipped is forced to true, and only for Active.Player;
            // every other call runs the original.
            if (Active?.Equipped == null || item != Active.Equipped || __instance != Active.Player) return true;
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(MagicEffectsHelper), nameof(MagicEffectsHelper.GetIgnoreWeapon)), HarmonyPrefix]
        private static bool OtherHand(Player player, ItemDrop.ItemData equippedWeapon, ref ItemDrop.ItemData __result)
        {
            if (Active is not { } hands || player != hands.Player) return true;
            // Example: with a sword on the right and a knife on the left, both weapons, asking
            // about the sword gives the knife. An item held in neither hand gives null.
            __result = hands.Right == equippedWeapon && IsWeapon(hands.Left) ? hands.Left : hands.Left == equippedWeapon && IsWeapon(hands.Right) ? hands.Right : null;
            return false;
        }

        [HarmonyPatch(typeof(PlayerExtensions), nameof(PlayerExtensions.GetTotalActiveMagicEffectValue)), HarmonyPostfix]
        private static void SwapHands(Player player, string effectType, float scale, ItemDrop.ItemData ignoreThisItem, ref float __result)
        {
            // Preview calls are left alone because their totals already come from the patched
            // equipment list and cache.
            if (Active is not { } hands || player != hands.Player || Preview(player)) return;
            ItemDrop.ItemData actualRight = GameFields.RightItem(player), actualLeft = GameFields.LeftItem(player), actualAmmo = player.GetAmmoItem();
            // Each Value call skips items that appear on the other side, so an item both held and
            // chosen cancels out. Example: real right is an axe, chosen right is the axe, chosen
            // left is a shield. The shield is added and the axe is neither added nor subtracted.
            __result += Value(hands.Right, actualRight, actualLeft, ignoreThisItem, effectType, scale)
                + Value(hands.Left, actualRight, actualLeft, ignoreThisItem, effectType, scale)
                + Value(hands.Ammo, actualAmmo, null, ignoreThisItem, effectType, scale)
                - Value(actualRight, hands.Right, hands.Left, ignoreThisItem, effectType, scale)
                - Value(actualLeft, hands.Right, hands.Left, ignoreThisItem, effectType, scale)
                - Value(actualAmmo, hands.Ammo, null, ignoreThisItem, effectType, scale);
            // The original left out the ignored item; when it is the forced Equipped item, its
            // value is added back unless a real hand already holds it.
            if (ignoreThisItem is { } ignored && ignored == hands.Equipped) __result += Value(ignored, actualRight, actualLeft, null, effectType, scale);
        }

        [HarmonyPatch(typeof(PlayerExtensions), nameof(PlayerExtensions.GetMagicEquipment)), HarmonyPostfix]
        private static void PreviewEquipment(Player player, List<ItemDrop.ItemData> __result)
        {
            if (!Preview(player)) return;
            // Only the first match is removed; a null real hand removes nothing unless the list
            // holds null.
            __result.Remove(GameFields.RightItem(player));
            __result.Remove(GameFields.LeftItem(player));
            __result.Remove(player.GetAmmoItem());
            // Contains keeps an item that is also worn in another slot from being counted twice.
            foreach (ItemDrop.ItemData item in new[] { Active.Right, Active.Left, Active.Ammo })
                if (item is { } && item.IsMagic() && !__result.Contains(item)) __result.Add(item);
        }

        [HarmonyPatch(typeof(EquipmentEffectCache), nameof(EquipmentEffectCache.TryGetValue)), HarmonyPrefix]
        private static bool PreviewCache(Player player, string effect, ref float? value, ref bool __result)
        {
            if (!Preview(player) || effect == null) return true;
            // On a miss, TryGetValue sets value to null and the result is false, as an empty cache
            // would report.
            __result = PreviewValues(Active).TryGetValue(effect, out value);
            return false;
        }

        [HarmonyPatch(typeof(EquipmentEffectCache), nameof(EquipmentEffectCache.Store)), HarmonyPrefix]
        private static bool StorePreview(Player player, string effect, float? value)
        {
            if (!Preview(player) || effect == null) return true;
            PreviewValues(Active)[effect] = value;
            return false;
        }

        private static Dictionary<string, float?> PreviewValues(Hands hands)
        {
            // Without sharing, each Hands object keeps its own values, and ForgetPreviews does not
            // clear them.
            if (!SharePreviews) return hands.PreviewValues;
            (Player, ItemDrop.ItemData, ItemDrop.ItemData, ItemDrop.ItemData) key = (hands.Player, hands.Right, hands.Left, hands.Ammo);
            // The memo holds only when the same Hands object still names the same player and items
            // as last time.
            if (hands == lastHands && lastKey.Item1 == key.Item1 && lastKey.Item2 == key.Item2 && lastKey.Item3 == key.Item3 && lastKey.Item4 == key.Item4 && lastTotals != null) return lastTotals.Values;
            // Preview is true here, so the PreviewEquipment postfix has already put the chosen
            // hands into this list.
            List<ItemDrop.ItemData> equipment = hands.Player.GetMagicEquipment();
            if (!SharedPreviews.TryGetValue(key, out PreviewTotals totals) || !CountedFrom(totals, equipment))
            {
                // Past 64 hand sets the whole table is dropped rather than evicting single
                // entries.
                if (SharedPreviews.Count >= 64) SharedPreviews.Clear();
                SharedPreviews[key] = totals = new PreviewTotals();
                // The entry starts with empty Values, which the Store patch fills in.
                foreach (ItemDrop.ItemData item in equipment) { totals.Items.Add(item); totals.Data.Add(MagicItemData.RawOf(item)); }
            }
            lastHands = hands; lastKey = key; lastTotals = totals;
            return totals.Values;
        }

        private static bool CountedFrom(PreviewTotals totals, List<ItemDrop.ItemData> equipment)
        {
            if (totals.Items.Count != equipment.Count) return false;
            // Raw data is compared by reference, so a new data instance on any item rebuilds the
            // entry even if its text is the same.
            for (int i = 0; i < equipment.Count; ++i) if (totals.Items[i] != equipment[i] || !ReferenceEquals(totals.Data[i], MagicItemData.RawOf(equipment[i]))) return false;
            return true;
        }

        private static void ForgetPreviews()
        {
            SharedPreviews.Clear();
            lastHands = null;
            lastTotals = null;
        }

        /// <summary>
        /// Every recount or change empties all shared caches and the memo, so later previews
        /// rebuild from current equipment.
        /// </summary>
        [HarmonyPatch(typeof(EquipmentEffectCache), nameof(EquipmentEffectCache.Reset)), HarmonyPostfix] private static void PlayerRecounted() => ForgetPreviews();
        [HarmonyPatch(typeof(EquipmentEffectCache), nameof(EquipmentEffectCache.ResetAll)), HarmonyPostfix] private static void AllRecounted() => ForgetPreviews();
        [HarmonyPatch(typeof(ItemTooltip), nameof(ItemTooltip.InvalidateCache)), HarmonyPostfix] private static void TooltipsChanged() => ForgetPreviews();
        [HarmonyPatch(typeof(API), nameof(API.RaiseMagicItemChanged), new[] { typeof(ItemDrop.ItemData), typeof(string) }), HarmonyPostfix]
        private static void EnchantmentsChanged() => ForgetPreviews();

        [HarmonyPatch(typeof(MagicEffectsHelper), nameof(MagicEffectsHelper.GetFiringWeaponAdjustment)), HarmonyPrefix]
        private static bool IgnorePreviousShot(Player player, ref float __result)
        {
            if (!Preview(player)) return true;
            // A preview has no shot in progress, so any adjustment from the previous shot is
            // reported as zero.
            __result = 0;
            return false;
        }

        [HarmonyPatch(typeof(MagicEffectsHelper), nameof(MagicEffectsHelper.GetActiveWeapon)), HarmonyPrefix]
        private static bool PreviewWeapon(Player player, ref ItemDrop.ItemData __result)
        {
            if (!Preview(player)) return true;
            // The right hand wins when both hands hold weapons.
            __result = IsWeapon(Active.Right) ? Active.Right : IsWeapon(Active.Left) ? Active.Left : null;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon)), HarmonyPrefix]
        private static bool PreviewCurrentWeapon(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            if (!Preview(__instance as Player)) return true;
            ItemDrop.ItemData weapon = IsWeapon(Active.Right) ? Active.Right : IsWeapon(Active.Left) ? Active.Left : null;
            // With no weapon in the chosen hands, the game's own answer is used.
            if (weapon == null) return true;
            __result = weapon;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker)), HarmonyPrefix]
        private static bool PreviewBlocker(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            if (!Preview(__instance as Player)) return true;
            // With no chosen left item, the current weapon is used, which goes through the
            // PreviewCurrentWeapon patch.
            __result = Active.Left ?? __instance.GetCurrentWeapon();
            return false;
        }

        /// <summary>
        /// Takes the Humanoid that the replaced field load would have taken off the stack, so
        /// swapping ldfld for this call keeps the stack unchanged.
        /// </summary>
        private static ItemDrop.ItemData PreviewLeftItem(Humanoid humanoid) =>
            Preview(humanoid as Player) ? Active.Left : GameFields.LeftItem(humanoid);

        [HarmonyPatch(typeof(MagicItemEffects.ModifyBlock), nameof(MagicItemEffects.ModifyBlock.GetDuelistBlockBonus))]
        [HarmonyPatch(typeof(MagicItemEffects.ModifyBlock), nameof(MagicItemEffects.ModifyBlock.GetDuelistDeflectionBonus)), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> PreviewDuelist(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo left = AccessTools.Field(typeof(Humanoid), "m_leftItem");
            int changes = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Each m_leftItem read becomes a call that returns the chosen left item during
                // preview and the real one otherwise.
                if (instruction.LoadsField(left))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(HandOverride), nameof(PreviewLeftItem));
                    ++changes;
                }
                yield return instruction;
            }
            // Thrown after the whole method has been rewritten, so patching fails if either method
            // no longer reads m_leftItem exactly once.
            if (changes != 1) throw new InvalidOperationException("EpicLoot's Duelist hand check changed.");
        }

        [HarmonyPatch(typeof(MagicItemEffects.ModifyParryWindow), nameof(MagicItemEffects.ModifyParryWindow.IsParry)), HarmonyPrefix]
        private static bool PreviewParry(ref bool __result)
        {
            // IsParry gets no player argument, so the preview only applies when Active belongs to
            // the local player.
            if (!Preview(Player.m_localPlayer) || !Active.Parry.HasValue) return true;
            __result = Active.Parry.Value;
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentModifier)), HarmonyPostfix]
        private static void NativeHandModifiers(Player __instance, int index, ref float __result)
        {
            if (!Preview(__instance)) return;
            // The index selects a field of the item's shared data; the cast assumes that field
            // holds a float.
            FieldInfo field = ModifierSources()[index];
            float Value(ItemDrop.ItemData item) => item == null ? 0 : (float)field.GetValue(item.m_shared);
            // Ammo is not counted. An item both held and chosen adds and subtracts the same
            // amount, so it cancels.
            __result += Value(Active.Right) + Value(Active.Left) - Value(GameFields.RightItem(__instance)) - Value(GameFields.LeftItem(__instance));
        }

        /// <summary>
        /// Gives zero for a null item, for one that matches either comparison item or the ignored
        /// one, and for a non-magic item. Otherwise it gives the item's total for effectType at the
        /// given scale.
        /// </summary>
        private static float Value(ItemDrop.ItemData item, ItemDrop.ItemData other, ItemDrop.ItemData secondOther, ItemDrop.ItemData ignored, string effectType, float scale) =>
            item != null && item != other && item != secondOther && item != ignored && item.IsMagic(out var magic) ? magic.GetTotalEffectValue(effectType, scale, true) : 0;
    }
}
