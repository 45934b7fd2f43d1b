/*
 * When StarLevelSystem is installed, patches its creature setup so that bounty bosses are treated
 * as ordinary creatures and take their base health from the bounty. Each setup method that takes a
 * Character first gets the AsOrdinary prefix and the AsBoss finalizer, which pass the cleared flag
 * between them through __state. Since a finalizer also runs when the method throws, m_boss is
 * restored either way. Two postfixes on StarLevelSystem's cache methods write the bounty's health
 * modifier into the entry's base values after each store.
 */
using System;
using System.Linq;
using System.Reflection;
using EpicLoot.Adventure;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // StarLevelSystem handles boss creatures apart and keeps its own base health for each creature.
    // A bounty creature that is a boss is treated as an ordinary one while StarLevelSystem sets it
    // up, and its base health is set from the bounty's own health modifier.
    internal static class BountyTargetStrength
    {
        internal static void Initialize(Harmony harmony)
        {
            // Without StarLevelSystem nothing is patched.
            if (!StarLevelSystem.Installed)
            {
                return;
            }
            var cacheType = StarLevelSystem.CompositeLazyCache;
            var statsType = StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.CreatureSetup.CreatureStatOverrides", true);
            var modifierType = StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.Modifiers.CreatureModifiers");
            var levelSelectionType = StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.LevelSystem.LevelSelection");
            var persistedMethod = AccessTools.Method(cacheType, "ApplyPersistedStatOverrides", new[] { typeof(ZDO), StarLevelSystem.CharacterCacheEntry });
            var localCacheMethods = new[]
            {
                AccessTools.Method(cacheType, "GetAndSetLocalCache"),
                StarLevelSystem.DetermineDamageFactor,
                AccessTools.Method(modifierType, "SelectModifiersForCreature"),
                AccessTools.Method(modifierType, "TryRollEvolutionModifier"),
                AccessTools.Method(levelSelectionType, "GetMaxCreatureLevel"),
                AccessTools.Method(statsType, "Apply")
            };
            // Single throws unless exactly one SetInEntry overload has four parameters and a
            // Character first.
            var storeMethod = AccessTools.GetDeclaredMethods(statsType).Single(method =>
                method.Name == "SetInEntry" && method.GetParameters().Length == 4 &&
                method.GetParameters()[0].ParameterType == typeof(Character));
            // AsOrdinary binds __0 as a Character, so every patched setup method must take a
            // Character as its first parameter.
            if (persistedMethod == null || localCacheMethods.Any(method => method == null ||
                method.GetParameters().FirstOrDefault()?.ParameterType != typeof(Character)))
            {
                throw new InvalidOperationException("StarLevelSystem's creature stats changed.");
            }

            var patch = typeof(BountyTargetStrength);
            harmony.Patch(persistedMethod, postfix: new HarmonyMethod(patch, nameof(RestoreBonus)));
            harmony.Patch(storeMethod, postfix: new HarmonyMethod(patch, nameof(RestoreStatBonus)));
            foreach (var method in localCacheMethods)
            {
                harmony.Patch(method,
                    prefix: new HarmonyMethod(patch, nameof(AsOrdinary)),
                    finalizer: new HarmonyMethod(patch, nameof(AsBoss)));
            }
        }

        /// <summary>
        /// The bool argument tells whether the creature is an add, read from IsAddKey.
        /// </summary>
        private static readonly Func<BountyInfo, bool, float> HealthModifier =
            AccessTools.MethodDelegate<Func<BountyInfo, bool, float>>(
                AccessTools.Method(typeof(BountyTarget), "GetMaxHealthModifier"));

        /// <summary>
        /// Positional parameters: __0 is the character and __1 is the cache entry just stored.
        /// </summary>
        private static void RestoreStatBonus(Character __0, object __1)
        {
            RestoreBonus(GameFields.CharacterView(__0)?.GetZDO(), __1);
        }

        private static void RestoreBonus(ZDO __0, object __1)
        {
            // Objects that are not bounty creatures keep StarLevelSystem's values.
            if (__0 == null || __1 == null || !BountyCreature.TryRead(__0, out var bounty))
            {
                return;
            }
            // The bounty's own health modifier replaces StarLevelSystem's base health.
            StarLevelSystem.BaseValuesOf(__1)[StarLevelSystem.BaseHealth] =
                HealthModifier(bounty, __0.GetBool(BountyCreature.IsAddKey));
        }

        private static void AsOrdinary(Character __0, out bool __state)
        {
            // Only bosses that have a view and a ZDO are checked for a bounty id.
            var view = __0 != null && __0.m_boss ? GameFields.CharacterView(__0) : null;
            var zdo = view != null ? view.GetZDO() : null;
            __state = zdo != null && zdo.GetString(BountyCreature.IdKey, "").Length > 0;
            if (__state)
            {
                __0.m_boss = false;
            }
        }

        /// <summary>
        /// Puts back only the flag that AsOrdinary cleared.
        /// </summary>
        private static void AsBoss(Character __0, bool __state)
        {
            if (__state)
            {
                __0.m_boss = true;
            }
        }
    }
}
