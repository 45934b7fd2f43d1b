using BepInEx;
using EpicLoot;
using EpicLoot.Magic.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using Magic = EpicLoot.Magic.MagicItemEffects;
using MagicEffects = EpicLoot.MagicItemEffects;

namespace EpicLootProgressionFix;

/// <summary>Consumes Self Heal after damage has actually lowered health.</summary>
[HarmonyPatch(typeof(Magic.AutoMeads), nameof(Magic.AutoMeads.OnIncomingHit))]
internal static class AutomaticMeadPrediction
{
	// EpicLoot's check runs before damage is applied; consumption happens after damage instead.
	private static bool Prefix() => false;
}

/// <summary>Consumes Self Heal synchronously when ordinary damage reduces health into the gate.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class AutomaticMeadConsumption
{
	private static void Prefix(Character __instance, out float __state)
	{
		// Records the local player's health before the damage.
		__state = __instance == Player.m_localPlayer ? __instance.GetHealth() : 0f;
	}

	private static void Postfix(Character __instance, float __state)
	{
		if (__instance is not Player player || player != Player.m_localPlayer) return;
		float health = player.GetHealth();
		if (health <= 0f || health >= __state || player.IsDead() ||
		    !player.HasActiveMagicEffect(MagicEffectType.AutoMead) ||
		    !MagicEffects.ModifyWithLowHealth.PlayerHasLowHealth(player)) return;
		var inventory = player.GetInventory();
		if (inventory == null) return;
		var sources = player.GetSEMan();
		foreach (var item in inventory.GetAllItemsOfType(ItemDrop.ItemData.ItemType.Consumable))
		{
			if (!Magic.AutoMeads.HasHealthRegen(item)) continue;
			var potion = item.m_shared.m_consumeStatusEffect;
			if (sources.HaveStatusEffect(potion.NameHash()) || sources.HaveStatusEffectCategory(potion.m_category) ||
			    !player.ConsumeItem(inventory, item)) continue;
			break;
		}
	}
}
