namespace EpicLootProgressionFix;

using EpicLoot;
using HarmonyLib;

// The shield remains until its full HP pool cannot absorb the attack. Damage equal to the whole
// pool does not break it early.
[HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.OnDamaged))]
internal static class ShamanShield
{
	static bool Prefix(SE_Shield __instance, float ___m_damage, float ___m_totalAbsorbDamage) =>
	   ___m_damage <= ___m_totalAbsorbDamage || __instance.NameHash() != Shield;

	private static readonly int Shield = StringExtensionMethods.GetStableHashCode("GoblinShaman_shield");
}
