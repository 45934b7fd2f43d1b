/*
 * Detaches the Wishbone's finder effect from the item so that the enchantment, not the item,
 * decides whether it applies, and scales the local player's wisp push with running speed. After
 * EpicLoot sets up the Wishbone, ItemFinder captures its finder and clears the item's equip
 * effect, and Refresh then passes the finder to AndvaranautEnchantment.Follow. When magic is
 * removed from a Wishbone, a custom-data marker records it as plain. While custom data initializes
 * for a marked item, the built-in magic lookup returns null, so the enchantment does not come
 * back. WispSpeedPush caches its force field's base gravity and multiplies it by a squared speed
 * factor.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Adventure;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
    static class WishboneEnchantment {
        internal const string Feature = "Wishbone enchantment";
        internal const string PlainKey = "valheim.epiclootprogressionfix.plain-wishbone";
        /// <summary>
        /// Set by Loading's prefix for the duration of InitializeCustomData and read by BuiltIn;
        /// being per thread, it affects only lookups made on the initializing thread.
        /// </summary>
        [ThreadStatic] static bool initializingPlain;

        internal static SE_CustomFinder Finder { get; private set; }

        /// <summary>
        /// Only the presence of PlainKey counts, not its value; a null item or null custom data
        /// gives false.
        /// </summary>
        internal static bool IsPlain(ItemDrop.ItemData item) {
            return item?.m_customData != null && item.m_customData.ContainsKey(PlainKey);
        }

        internal static void Refresh(Player player) {
            // Finder stays null when ItemFinder's postfix never ran or bailed out, so the feature
            // is switched off instead of following a missing effect.
            if (Finder == null) {
                DisabledFeatures.Set(Feature, "the Wishbone was not set up before the world loaded");
                return;
            }

            AndvaranautEnchantment.Follow(player, Finder, MagicEffectType.Wishbone);
        }

        [HarmonyPatch(typeof(EpicLoot.EpicLoot), nameof(global::EpicLoot.EpicLoot.SetupAndvaranaut))]
        static class ItemFinder {
            static void Postfix() {
                ItemDrop.ItemData item = ObjectDB.instance?.GetItemPrefab("Wishbone")?.GetComponent<ItemDrop>()?.m_itemData;
                SE_CustomFinder finder = item?.m_shared.m_equipStatusEffect as SE_CustomFinder;
                MagicItem magic = item == null ? null : MagicItemComponent.VanillaMagicFor(item.m_shared.m_name);
                if (finder == null || magic == null || !magic.HasEffect(MagicEffectType.Wishbone)) {
                    DisabledFeatures.Set(Feature, "EpicLoot no longer sets up the Wishbone with its enchantment and finder");
                    return;
                }

                Finder = finder;
                // Clearing the equip effect stops equipping from granting the finder by itself;
                // from then on only Refresh's call to Follow applies it.
                item.m_shared.m_equipStatusEffect = null;
            }
        }

        [HarmonyPatch(typeof(ItemDataExtensions), nameof(ItemDataExtensions.RemoveMagicItem))]
        static class Stripped {
            static void Postfix(ItemDrop.ItemData itemData) {
                // Only a Wishbone left with no magic data at all is marked; a partial removal that
                // keeps magic data leaves it unmarked.
                if (!BossRewardStacks.IsWishbone(itemData) || MagicItemData.HasMagicData(itemData)) return;

                itemData.m_customData[PlainKey] = "1";
                BossRewardStacks.LimitModified(itemData, null);
            }
        }

        [HarmonyPatch(typeof(ItemDataExtensions), nameof(ItemDataExtensions.InitializeCustomData))]
        static class Loading {
            static void Prefix(ItemDrop.ItemData itemData) {
                initializingPlain = IsPlain(itemData);
            }

            /// <summary>
            /// Clears the flag even when InitializeCustomData throws, so later VanillaMagicFor
            /// calls for other items are not nulled.
            /// </summary>
            static Exception Finalizer(Exception __exception) {
                initializingPlain = false;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(MagicItemComponent), nameof(MagicItemComponent.VanillaMagicFor))]
        static class BuiltIn {
            /// <summary>
            /// Nulling the result makes InitializeCustomData see no built-in magic for a plain
            /// Wishbone, so the Wishbone enchantment is not reapplied on load.
            /// </summary>
            static void Postfix(ref MagicItem __result) {
                if (initializingPlain) __result = null;
            }
        }
    }

    [HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
    static class WispSpeedPush {
        static ParticleSystemForceField field;
        static float baseGravity;
        static float factor = 1;

        static void Postfix(GameObject ___m_ballInstance, Character ___m_character) {
            // Only the local player's wisp is changed, and only while its ball instance exists.
            if (!___m_ballInstance || ___m_character != Player.m_localPlayer) return;

            ParticleSystemForceField current = ___m_ballInstance.GetComponentInChildren<ParticleSystemForceField>();
            if (!current) return;

            // A new ball instance brings a fresh force field, so its untouched gravity is re-read
            // as the base and the factor resets to 1.
            if (current != field) {
                field = current;
                baseGravity = current.gravity.constant;
                factor = 1;
            }

            Vector3 horizontal = ___m_character.GetVelocity();
            horizontal.y = 0;
            // Horizontal speed over run speed, rounded to the nearest 0.05 and never below 1. With
            // run speed 7 and horizontal speed 9: 9/7 is about 1.286, times 20 gives 25.7, which
            // rounds to 26, and 26/20 gives 1.3. The factor is squared to 1.69, so gravity becomes
            // 1.69 times base. Walking or standing keeps factor 1.
            float current_factor = Mathf.Max(1, Mathf.Round(horizontal.magnitude / ((Player)___m_character).m_runSpeed * 20) / 20);
            float target = current_factor * current_factor;
            // Gravity is written only when the rounded factor changes, not on every update.
            if (target == factor) return;

            factor = target;
            field.gravity = baseGravity * factor;
        }
    }
}
