/*
 * Repairs halved bounty rewards for the local player each time the adventure save data is fetched.
 * A signature of the lists, their internal versions, the biome table and the player lets unchanged
 * calls return early. For each open or slain bounty it looks up listed targets by biome and
 * monster ID. A target at exactly double the stored rewards is copied in, unless another matches
 * them exactly.
 */
using System;
using System.Collections.Generic;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // Restores the rewards of the local player's open or slain bounties that were stored at half of
  // their listed target's reward. A bounty that matches a listed target's reward exactly is left alone.
  [HarmonyPatch(typeof(PlayerExtensions_Adventure), nameof(PlayerExtensions_Adventure.GetAdventureSaveData))]
  internal static class BountyRewardMigration
  {
    /// <summary>
    /// List&lt;T&gt;'s private version counter changes on every modification, so it reveals edits
    /// to the same list instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<BountyInfo>, int> BountiesVersion =
      AccessTools.FieldRefAccess<List<BountyInfo>, int>("_version");
    private static readonly AccessTools.FieldRef<List<BountyTargetConfig>, int> TargetsVersion =
      AccessTools.FieldRefAccess<List<BountyTargetConfig>, int>("_version");
    /// <summary>
    /// EpicLoot's biome name table instance is part of the signature, so a replaced table forces a
    /// recheck and an index rebuild.
    /// </summary>
    private static readonly AccessTools.FieldRef<object?> BiomeNames =
      AccessTools.StaticFieldRefAccess<object?>(AccessTools.Field(
        typeof(EpicLoot.Biomes.BiomeDataManager), "_byName"));
    private static (List<BountyInfo>? Bounties, int BountyVersion, List<BountyTargetConfig>? Targets, int TargetVersion, object? Biomes, long Player)
      checkedFor;

    // The migration is idempotent, so unchanged sources can be skipped and listed targets are looked
    // up through an index.
    internal static int Checks;
    internal static bool SkipUnchanged = true;

    private static readonly
      Dictionary<(Heightmap.Biome Biome, string Name), List<BountyTargetConfig>> ByTarget = new Dictionary<(Heightmap.Biome Biome, string Name), List<BountyTargetConfig>>();
    private static (List<BountyTargetConfig>? Targets, int TargetVersion, object? Biomes)
      indexedFor;

    private static void Postfix(Player player, AdventureSaveData __result)
    {
      // Ignores other players, a missing world (UID 0) and a null result.
      if (player != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.GetWorldUID() == 0
        || __result == null) return;
      var targets = AdventureDataManager.Config?.Bounties?.Targets;
      if (targets == null) return;
      var playerID = player.GetPlayerID();
      var biomes = BiomeNames();
      var signature = (__result.Bounties, BountiesVersion(__result.Bounties),
        targets, TargetsVersion(targets), biomes, playerID);
      if (SkipUnchanged && signature.Equals(checkedFor)) return;
      Checks++;

      // Rebuilds the (biome, target ID) index only when the targets list, its version or the biome
      // table differ from the last build.
      if (!indexedFor.Equals((targets, signature.Item4, biomes)))
      {
        ByTarget.Clear();
        foreach (var target in targets)
        {
          var key = (target.GetBiome(), target.TargetID);
          if (!ByTarget.TryGetValue(key, out var entries))
            ByTarget[key] = entries = new List<BountyTargetConfig>();
          entries.Add(target);
        }
        indexedFor = (targets, signature.Item4, biomes);
      }

      var changed = false;
      foreach (var bounty in __result.Bounties)
      {
        if (bounty.PlayerID != playerID || bounty.Target == null) continue;
        // Only open or slain bounties whose biome and target are still listed are repaired.
        if (bounty.State != BountyState.Active && bounty.State != BountyState.Slain) continue;
        if (!ByTarget.TryGetValue((bounty.Biome, bounty.Target.MonsterID),
          out var configured)) continue;
        BountyTargetConfig? recovered = null;
        // An exact match on any listed target leaves the bounty unchanged; otherwise the last
        // target at double value wins, e.g. stored 50/1/0 against a target of 100/2/0 becomes
        // 100/2/0.
        foreach (var target in configured)
        {
          if (Matches(bounty, target, 1)) { recovered = null; break; }
          if (Matches(bounty, target, 2)) recovered = target;
        }
        if (recovered == null) continue;
        bounty.RewardCoins = recovered.RewardCoins;
        bounty.RewardIron = recovered.RewardIron;
        bounty.RewardGold = recovered.RewardGold;
        changed = true;
      }
      // Only write back when something actually changed.
      if (changed) PlayerExtensions_Adventure.SaveAdventureSaveData(player);
      // Stored even when nothing changed, so the next identical call returns at once.
      checkedFor = signature;
    }

    private static bool Matches(BountyInfo bounty, BountyTargetConfig target, int multiplier)
    {
      // The long casts keep the doubled value from overflowing, and a negative stored reward never
      // matches.
      return bounty.RewardCoins >= 0 && bounty.RewardIron >= 0 && bounty.RewardGold >= 0
        && (long) bounty.RewardCoins * multiplier == target.RewardCoins
        && (long) bounty.RewardIron * multiplier == target.RewardIron
        && (long) bounty.RewardGold * multiplier == target.RewardGold;
    }
  }
}
