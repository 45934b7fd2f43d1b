/*
 * Skips lucky-loot drop multiplication for bosses. Returning false from the prefix stops
 * MultiplyDropList from running at all.
 */
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using JetBrains.Annotations;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(LuckyLoot), "MultiplyDropList")]
[UsedImplicitly]
internal static class BossDropMultiplication
{
	private static bool Prefix(CharacterDrop characterDrop)
	{
		return !BossLuckyLoot.IsBoss(characterDrop);
	}
}
