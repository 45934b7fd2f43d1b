/*
 * Adjusts how StarLevelSystem treats EpicLoot bounty targets. Initialize resolves and checks every
 * member it needs, throwing if any is missing or changed, and only then patches them. During
 * BountyTarget setup, the adventure level gains one ordinary StarLevelSystem biome roll. While
 * StarLevelSystem builds stats for a boss-flagged bounty creature, the flag is cleared and then
 * restored. After stat overrides are applied, base health is set from EpicLoot's modifier and
 * StarLevelSystem's health per level.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // Keeps bounty targets' health and levels when StarLevelSystem is installed. StarLevelSystem's members
  // are resolved by name at startup, so a changed member fails there instead of during creature creation.
  internal static class BountyTargetStrength
  {
    /// <summary>
    /// EpicLoot's per-bounty health multiplier; the bool argument says whether the creature is an
    /// add.
    /// </summary>
    private static readonly Func<BountyInfo, bool, float> HealthModifier =
      AccessTools.MethodDelegate<Func<BountyInfo, bool, float>>(
        AccessTools.Method(typeof(BountyTarget), "GetMaxHealthModifier"));
    /// <summary>
    /// The biome settings selector, whose out parameters also determine the DetermineLevel
    /// signature.
    /// </summary>
    private static MethodInfo? creatureSettings;
    private static MethodInfo? ordinaryLevel;
    /// <summary>
    /// Per-level modifier dictionary on a cache entry, indexed by healthPerLevel.
    /// </summary>
    private static PropertyInfo? perLevelValues;
    private static object? healthPerLevel;
    /// <summary>
    /// Character whose BountyTarget.Initialize is running; set by BeginSetup and cleared by
    /// EndSetup, so AddBiomeLevels acts only inside that call.
    /// </summary>
    private static Character? spawning;

    internal static void Initialize(IntegrationPatches harmony)
    {
      // Nothing is patched without StarLevelSystem.
      if (!StarLevelSystem.Installed) return;
      var cache = StarLevelSystem.CompositeLazyCache;
      var overrides = StarLevelSystem.Assembly.GetType(
        "StarLevelSystem.modules.CreatureSetup.CreatureStatOverrides", throwOnError: true)!;
      var modifiers = StarLevelSystem.Assembly.GetType(
        "StarLevelSystem.modules.Modifiers.CreatureModifiers");
      var levelSystem = StarLevelSystem.Assembly.GetType(
        "StarLevelSystem.modules.LevelSystem.LevelSelection");
      var persisted = AccessTools.Method(cache, "ApplyPersistedStatOverrides",
        new[] { typeof(ZDO), StarLevelSystem.CharacterCacheEntry });
      // Each of these must take a Character first, because AsOrdinary and AsBoss read the creature
      // from argument zero.
      var caches = new[]
      {
        AccessTools.Method(cache, "GetAndSetLocalCache"),
        StarLevelSystem.DetermineDamageFactor,
        AccessTools.Method(modifiers, "SelectModifiersForCreature"),
        AccessTools.Method(modifiers, "TryRollEvolutionModifier"),
        AccessTools.Method(levelSystem, "GetMaxCreatureLevel"),
        AccessTools.Method(overrides, "Apply")
      };
      // Single throws if this overload is absent or ambiguous, stopping startup.
      var entry = AccessTools.GetDeclaredMethods(overrides)
        .Single(method => method.Name == "SetInEntry" && method.GetParameters().Length == 4
          && method.GetParameters()[0].ParameterType == typeof(Character));
      if (persisted == null || caches.Any(method => method == null
        || method.GetParameters().FirstOrDefault()?.ParameterType != typeof(Character)))
        throw new InvalidOperationException("StarLevelSystem's creature stats changed.");
      perLevelValues = AccessTools.Property(StarLevelSystem.CharacterCacheEntry,
        "CreaturePerLevelValueModifiers");
      var attribute = StarLevelSystem.Assembly.GetType(
        "StarLevelSystem.common.DataObjects+CreaturePerLevelAttribute");
      healthPerLevel = attribute != null && Enum.IsDefined(attribute, "HealthPerLevel")
        ? Enum.Parse(attribute, "HealthPerLevel") : null;
      creatureSettings = AccessTools.Method(levelSystem, "SelectCreatureBiomeSettings");
      // Looks up DetermineLevel by its expected parameters: Character, ZDO, the element types of
      // the selector's by-ref parameters after its first two, then int and bool.
      ordinaryLevel = creatureSettings == null ? null : AccessTools.Method(levelSystem, "DetermineLevel",
        new[] { typeof(Character), typeof(ZDO) }
          .Concat(creatureSettings.GetParameters().Skip(2).Select(parameter => parameter.ParameterType.GetElementType()))
          .Concat(new[] { typeof(int), typeof(bool) })
          .ToArray());
      var adventureLevel = AccessTools.Method(typeof(BountyTarget), "GetTargetLevel");
      var setup = AccessTools.Method(typeof(BountyTarget), "Initialize");
      if (!typeof(IDictionary).IsAssignableFrom(perLevelValues?.PropertyType)
        || healthPerLevel == null || creatureSettings?.GetParameters().Length != 5
        || creatureSettings.GetParameters()[0].ParameterType != typeof(GameObject)
        || ordinaryLevel?.ReturnType != typeof(int)
        || adventureLevel?.ReturnType != typeof(int)
        || setup == null)
        throw new InvalidOperationException("StarLevelSystem's level roll or EpicLoot's bounty setup changed.");
      var restore = typeof(BountyTargetStrength);
      // Patching begins only after every check above has passed.
      harmony.Patch(persisted, postfix: new(restore, nameof(RestoreBonus)));
      harmony.Patch(entry, postfix: new(restore, nameof(RestoreStatBonus)));
      foreach (var method in caches)
        harmony.Patch(method,
          prefix: new(restore, nameof(AsOrdinary)), finalizer: new(restore, nameof(AsBoss)));
      harmony.Patch(setup, prefix: new(restore, nameof(BeginSetup)),
        finalizer: new(restore, nameof(EndSetup)));
      harmony.Patch(adventureLevel, postfix: new(restore, nameof(AddBiomeLevels)));
    }

    private static void BeginSetup(BountyTarget __instance) => spawning = __instance.GetComponent<Character>();
    private static void EndSetup() => spawning = null;

    // Adds one ordinary biome level roll, through StarLevelSystem itself, to the bounty target's level.
    private static void AddBiomeLevels(ref int __result)
    {
      // Outside BountyTarget.Initialize spawning is null and the adventure level is left
      // unchanged.
      var view = spawning ? GameFields.CharacterView(spawning) : null;
      var zdo = view != null ? view.GetZDO() : null;
      if (zdo == null) return;
      // The selector fills indexes 2 to 4 of this array as out values, which are then passed on to
      // DetermineLevel.
      var parameters = new object?[]
        { spawning.gameObject, null, null, null, null };
      creatureSettings!.Invoke(null, parameters);
      var biome = (int) ordinaryLevel!.Invoke(null, new object[]
        { spawning, zdo, parameters[2]!, parameters[3]!, parameters[4]!, 0, true })!;
      // Both levels count from at least 1 and level 1 adds nothing; an adventure level of 3 and a
      // biome roll of 2 give 4.
      __result = Math.Max(biome, 1) + Math.Max(__result, 1) - 1;
    }

    private static void RestoreStatBonus(Character __0, object? __1) =>
      RestoreBonus(GameFields.CharacterView(__0)?.GetZDO(), __1);

    // Sets a bounty creature's base health from EpicLoot's health modifier and its per-level bonus.
    private static void RestoreBonus(ZDO? __0, object? __1)
    {
      // Only creatures carrying bounty data are changed.
      if (__0 == null || __1 == null || !BountyCreature.TryRead(__0, out var bounty)) return;
      var gold = HealthModifier(bounty, __0.GetBool(BountyCreature.IsAddKey));
      // Health per level times the levels above the first; a value of 0.5 at level 3 gives 1.
      var bonus = Convert.ToSingle(
        ((IDictionary) perLevelValues!.GetValue(__1)!)[healthPerLevel!])
        * (Math.Max(__0.GetInt(ZDOVars.s_level, 1), 1) - 1);
      // With a modifier of 4 and a bonus of 1, base health becomes 4 + 3 * 1 = 7.
      StarLevelSystem.BaseValuesOf(__1)[StarLevelSystem.BaseHealth]
        = gold + (gold - 1f) * bonus;
    }

    // A bounty creature flagged as a boss is treated as an ordinary creature while StarLevelSystem
    // builds its stats.
    private static void AsOrdinary(Character __0, out bool __state)
    {
      // Only boss-flagged characters with a bounty ID on their ZDO are changed; __state carries
      // that result to AsBoss.
      var view = __0 != null && __0.m_boss ? GameFields.CharacterView(__0) : null;
      var zdo = view != null ? view.GetZDO() : null;
      __state = zdo != null && zdo.GetString(BountyCreature.IdKey, "").Length > 0;
      if (__state) __0.m_boss = false;
    }

    private static void AsBoss(Character __0, bool __state)
    {
      if (__state) __0.m_boss = true;
    }
  }
}
