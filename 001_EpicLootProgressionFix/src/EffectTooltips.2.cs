/*
 * Adds detail to EpicLoot's magic-effect tooltips. Initialize wraps the registered display-value
 * providers so chosen effects get extra format arguments, computed from effect config and plugin
 * settings. The Harmony patches rewrite calls in the shard-preview, set-bonus and damage tooltips,
 * append explanatory lines to effect detail blocks, and annotate the rune, augment and consumable
 * UIs. DetailLines is shared by the detail-block postfix and is also callable from outside.
 * EitrImbueDamage passes state from its transpiled call to its postfix through one static field,
 * which the postfix clears after use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.LegendarySystem;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
	internal static class EffectTooltips
	{
		// Resistance caps are per damage type in damage application, not one shared effect cap.
		private const string MaxResistance = "MaxResistance";

		/// <summary>
		/// Field ref to EpicLoot's private static provider table, keyed by effect type; Extend
		/// reads it so it can wrap an existing provider instead of replacing it.
		/// </summary>
		private static readonly AccessTools.FieldRef<Dictionary<string, Func<float, object[]>>> Providers =
			AccessTools.StaticFieldRefAccess<Dictionary<string, Func<float, object[]>>>(AccessTools.Field(typeof(MagicItem), "DisplayValueProviders"));
		/// <summary>
		/// Delegate to the private rarity lookup, used only when an Icy Retribution value matches
		/// no per-rarity minimum.
		/// </summary>
		private static readonly Func<Player, ItemRarity> IcyRetributionRarity =
			AccessTools.MethodDelegate<Func<Player, ItemRarity>>(AccessTools.Method(typeof(ModerIcyRetribution), "GetEffectRarity"));
		/// <summary>
		/// These sets choose which explanatory blocks DetailLines emits; a type in several sets, or
		/// matching the LowHealth suffix as well, gets each matching block.
		/// </summary>
		private static readonly HashSet<string> HealthCriticalEffects = new HashSet<string> { MagicEffectType.InstantMead, MagicEffectType.AutoMead, MagicEffectType.ModifyLowHealth };
		private static readonly HashSet<string> StaminaRegenEffects = new HashSet<string> { MagicEffectType.ModifyStaminaRegen, MagicEffectType.ModifyStaminaRegenLowHealth };
		private static readonly HashSet<string> SkillEffects = new HashSet<string> {
			MagicEffectType.AddSwordsSkill, MagicEffectType.AddKnivesSkill, MagicEffectType.AddClubsSkill, MagicEffectType.AddPolearmsSkill, MagicEffectType.AddSpearsSkill,
			MagicEffectType.AddBlockingSkill, MagicEffectType.AddAxesSkill, MagicEffectType.AddBowsSkill, MagicEffectType.AddCrossbowsSkill, MagicEffectType.AddUnarmedSkill,
			MagicEffectType.AddPickaxesSkill, MagicEffectType.AddFishingSkill, MagicEffectType.AddElementalMagicSkill, MagicEffectType.AddBloodMagicSkill,
			MagicEffectType.AddMovementSkills, MagicEffectType.AddCrafterSkills, MagicEffectType.IncreaseMeleeSkills, MagicEffectType.IncreaseRangedSkills,
			MagicEffectType.BlockAsDodgeAsBlock, MagicEffectType.BlockAsWoodCuttingAndPickaxes
		};
		private static readonly HashSet<string> PerfectDodgeEffects = new HashSet<string> {
			MagicEffectType.PerfectDodge, MagicEffectType.PerfectDodgeGivesStamina,
			MagicEffectType.PerfectDodgeGivesEitr, MagicEffectType.PerfectDodgeGivesSpeed, MagicEffectType.DodgeBuff
		};

		/// <summary>
		/// Each Extend call wraps whatever provider is registered at that moment, so running this
		/// twice would append the extra arguments twice.
		/// </summary>
		internal static void Initialize()
		{
			Extend(MagicEffectType.TripleBowShot, _ => new object[] { Percent(MagicEffectType.TripleBowShot, "Damage", 0.4f) });
			// Accuracy is shown as a bonus over normal, for example the 1.2 fallback gives 120 -
			// 100 = 20.
			Extend(MagicEffectType.DoubleMagicShot, _ => new object[]
			{
				Percent(MagicEffectType.DoubleMagicShot, "Chance", 1f), Percent(MagicEffectType.DoubleMagicShot, "Damage", 0.66f),
				Percent(MagicEffectType.DoubleMagicShot, "Accuracy", 1.2f) - 100f
			});
			Extend(MagicEffectType.Andvaranaut, _ => new object[] { Plugin.AndvaranautMaxRange.Value, Plugin.AndvaranautSearchRadius.Value });
			Extend(MagicEffectType.Riches, _ => new object[] { Plugin.LootBonusRadius.Value });
			Extend(MagicEffectType.Luck, _ => new object[] { Plugin.LootBonusRadius.Value });
			Extend(MagicEffectType.LuckyLoot, _ => new object[] { Plugin.LootBonusRadius.Value });
			// Both sailing effects show the resulting speed gain rather than the raw sail force;
			// see SailingSpeedText.
			Extend(MagicEffectType.DaySailingSpeed, value => new object[] { SailingSpeedText(value) });
			Extend(MagicEffectType.SailingSpeed, value => new object[] { SailingSpeedText(value) });
			Extend(MagicEffectType.StrikeCausesLightning, value => new object[] { value * EffectConfig.Get(MagicEffectType.StrikeCausesLightning, "DamagePerValue", 6f), EffectConfig.Get(MagicEffectType.StrikeCausesLightning, "Radius", 1f) });
			Extend(MagicEffectType.IcyRetribution, value => new object[]
			{
				EffectConfig.Get(MagicEffectType.IcyRetribution, "Radius", 8f), IcyRetributionCooldown(value)
			});
			// Example with the defaults: value 3 gives round(3 - 1) = 2 summons and max(2, round(2
			// * 2)) = 4 concurrent, shown as "2 bats" and 4. Value 1 rounds to 0 and is raised to
			// 1, giving "1 bat" and 2 concurrent.
			Extend(MagicEffectType.SummonBatWhenActivatingAdrenaline, value =>
			{
				int summons = Math.Max(1, Mathf.RoundToInt(value + EffectConfig.Get(MagicEffectType.SummonBatWhenActivatingAdrenaline, "SummonCountOffset", -1f)));
				int concurrent = Math.Max(summons, Mathf.RoundToInt(summons * EffectConfig.Get(MagicEffectType.SummonBatWhenActivatingAdrenaline, "ConcurrentPerSummon", 2f)));
				return new object[] { summons == 1 ? "1 bat" : summons.ToString(CultureInfo.CurrentCulture) + " bats", (float)concurrent };
			});
		}

		/// <summary>
		/// New arguments go after the existing ones, so the effect text's existing placeholders
		/// keep their positions. With no earlier provider, the raw value fills position 0.
		/// </summary>
		private static void Extend(string effectType, Func<float, object[]> extra)
		{
			Providers().TryGetValue(effectType, out Func<float, object[]> existing);
			MagicItem.RegisterDisplayValues(effectType, value => (existing?.Invoke(value) ?? new object[] { value }).Concat(extra(value)).ToArray());
		}

		/// <summary>
		/// Converts a config fraction to a percent, e.g. 0.4 becomes 40.
		/// </summary>
		private static float Percent(string effectType, string key, float fallback) => EffectConfig.Get(effectType, key, fallback) * 100f;
		/// <summary>
		/// Speed is taken to grow with the square root of sail force, e.g. +21% force gives 100 *
		/// (sqrt(1.21) - 1) = 10.0. Formatted with invariant culture and one decimal.
		/// </summary>
		internal static string SailingSpeedText(float sailForcePercent) =>
			(100d * (Math.Sqrt(1d + sailForcePercent / 100d) - 1d)).ToString("0.0", CultureInfo.InvariantCulture);

		/// <summary>
		/// Rarity comes from the per-rarity minimum equal to this value if there is one, otherwise
		/// from the local player, and otherwise stays Epic. Rarities at or below Epic all get step
		/// 0. With the defaults, a rarity one step above Epic gives max(30, 200 - 20) = 180
		/// seconds, and the 0.1 floor only matters when the configured minimum is below it.
		/// </summary>
		private static float IcyRetributionCooldown(float value)
		{
			ItemRarity rarity = ItemRarity.Epic;
			if (ShardEffectValues(MagicEffectType.IcyRetribution) is { } rarityValues && rarityValues.Any(pair => Mathf.Approximately(pair.Value, value)))
				rarity = rarityValues.First(pair => Mathf.Approximately(pair.Value, value)).Key;
			else if (Player.m_localPlayer != null)
				rarity = IcyRetributionRarity(Player.m_localPlayer);

			int rarityStep = Math.Max(0, (int)rarity - (int)ItemRarity.Epic);
			return Mathf.Max(
				0.1f,
				Mathf.Max(EffectConfig.Get(MagicEffectType.IcyRetribution, "MinCooldown", 30f),
					EffectConfig.Get(MagicEffectType.IcyRetribution, "BaseCooldown", 200f) -
					rarityStep * EffectConfig.Get(MagicEffectType.IcyRetribution, "CooldownPerRarity", 20f)));
		}

		/// <summary>
		/// Returns null when the effect is unknown or has no per-rarity values; otherwise maps each
		/// rarity that has a value definition to its MinValue.
		/// </summary>
		private static Dictionary<ItemRarity, float> ShardEffectValues(string effectType)
		{
			if (!MagicItemEffectDefinitions.TryGet(effectType, out MagicItemEffectDefinition definition) || definition.ValuesPerRarity == null) return null;
			var values = new Dictionary<ItemRarity, float>();
			foreach (ItemRarity rarity in Enum.GetValues(typeof(ItemRarity)))
			{
				MagicItemEffectDefinition.ValueDef rarityValue = definition.GetValuesForRarity(rarity);
				if (rarityValue != null) values[rarity] = rarityValue.MinValue;
			}
			return values;
		}

		/// <summary>
		/// Makes the socketing preview show the value actually socketed for sailing effects rather
		/// than the value passed in.
		/// </summary>
		[HarmonyPatch(typeof(MagicTooltip), "AddShardPreview")]
		private static class SocketSailingPreview
		{
			/// <summary>
			/// Single throws unless the tooltip has exactly one ItemData field, which is the item
			/// pushed as the extra argument.
			/// </summary>
			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				var original = AccessTools.Method(typeof(MagicItem), nameof(MagicItem.GetEffectText), new[] { typeof(MagicItemEffectDefinition), typeof(float) });
				var item = AccessTools.GetDeclaredFields(typeof(MagicTooltip)).Single(field => field.FieldType == typeof(ItemDrop.ItemData));
				int changes = 0;
				foreach (var instruction in instructions)
				{
					if (instruction.Calls(original))
					{
						// The call's labels move to the first inserted load, so branches that
						// targeted the call also run the new argument loads and the stack stays
						// balanced.
						var previewItem = new CodeInstruction(OpCodes.Ldarg_0);
						previewItem.labels.AddRange(instruction.labels);
						instruction.labels.Clear();
						yield return previewItem;
						yield return new CodeInstruction(OpCodes.Ldfld, item);
						instruction.operand = AccessTools.Method(typeof(SocketSailingPreview), nameof(EffectText));
						changes++;
					}
					yield return instruction;
				}
				// Fails the patch outright if the target method no longer has exactly two matching
				// calls, instead of rewriting some other call.
				if (changes != 2) throw new InvalidOperationException("EpicLoot's shard preview changed; expected two effect-text calls.");
			}

			/// <summary>
			/// Only replaces the value when the socket UI is open on a magic item, the previewed
			/// item is in the open inventory, and the socket at the preview's column holds the same
			/// effect type. Out-of-range indexes, including -1, keep the given value.
			/// </summary>
			private static string EffectText(MagicItemEffectDefinition definition, float value, ItemDrop.ItemData preview)
			{
				if ((
						definition.Type == MagicEffectType.DaySailingSpeed ||
						definition.Type == MagicEffectType.SailingSpeed
					) &&
					EpicLoot.ShardStones.SocketsUI.OpenInventory is { } inventory &&
					EpicLoot.ShardStones.SocketsUI.OpenEquipment?.GetMagicItem() is { } magicItem &&
					inventory.ContainsItem(preview))
				{
					int index = SocketPositions.Index(EpicLoot.ShardStones.SocketsUI.OpenEquipment, preview.m_gridPos.x);
					if (index >= 0 && index < magicItem.Sockets.Count && magicItem.Sockets[index].Effect?.EffectType == definition.Type)
						value = magicItem.Sockets[index].Effect.EffectValue;
				}
				return MagicItem.GetEffectText(definition, value);
			}
		}

		/// <summary>
		/// Adds each set bonus's detail block under its text in the set tooltip.
		/// </summary>
		[HarmonyPatch(typeof(ItemDataExtensions), nameof(ItemDataExtensions.GetSetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(string), typeof(int), typeof(bool) })]
		private static class SetBonusDetails
		{
			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
			{
				// Single requires exactly one SetBonusInfo local. Ldloc_S takes a one-byte
				// operand, so any index above 255 could not be encoded.
				int bonusIndex = __originalMethod.GetMethodBody().LocalVariables
					.Single(local => local.LocalType == typeof(SetBonusInfo)).LocalIndex;
				if (bonusIndex > byte.MaxValue) throw new InvalidOperationException("EpicLoot's set-bonus tooltip locals changed.");
				var original = AccessTools.Method(typeof(MagicItem), nameof(MagicItem.GetEffectText), new[] { typeof(MagicItemEffectDefinition), typeof(float) });
				int changes = 0;
				foreach (var instruction in instructions)
				{
					if (instruction.Calls(original))
					{
						// Pushes the bonus local and argument 0, the item, after the two existing
						// arguments to match EffectText's signature.
						var bonus = new CodeInstruction(OpCodes.Ldloc_S, (byte)bonusIndex);
						bonus.labels.AddRange(instruction.labels);
						instruction.labels.Clear();
						yield return bonus;
						yield return new CodeInstruction(OpCodes.Ldarg_0);
						instruction.operand = AccessTools.Method(typeof(SetBonusDetails), nameof(EffectText));
						changes++;
					}
					yield return instruction;
				}
				if (changes != 1) throw new InvalidOperationException("EpicLoot's set tooltip changed; expected one bonus-text call.");
			}

			// Returns plain text while effect details are hidden. Otherwise it appends a
			// four-space-indented block built from this bonus's own value range, with trailing
			// newlines trimmed so the tooltip gets no blank line.
			private static string EffectText(MagicItemEffectDefinition definition, float value, SetBonusInfo bonus, ItemDrop.ItemData item)
			{
				string text = MagicItem.GetEffectText(definition, value);
				if (!MagicItem.ShowEffectDetails) return text;

				string block = MagicItem.GetEffectDetailBlock(new MagicItemEffect(definition.Type, value), item.GetRarity(),
					item.GetMagicItem()?.LegendaryID, bonus.Effect.Values, "    ");
				return block.Length == 0 ? text : text + "\n" + block.TrimEnd('\n');
			}
		}

		[HarmonyPatch(typeof(MagicItem), nameof(MagicItem.GetEffectDetailBlock))]
		private static class Details
		{
			/// <summary>
			/// Three adjustments run in order: remove a leading empty indented line when a
			/// description exists, add a localized description when none is defined, and reword the
			/// resistance cap line. Extra DetailLines are appended afterwards.
			/// </summary>
			private static void Postfix(MagicItemEffect effect, string indent, ref string __result)
			{
				if (effect == null || !MagicItemEffectDefinitions.AllDefinitions.TryGetValue(effect.EffectType, out MagicItemEffectDefinition definition)) return;
				if (!string.IsNullOrEmpty(definition.Description) && __result.StartsWith(indent + "\n")) __result = __result.Substring(indent.Length + 1);
				if (string.IsNullOrEmpty(definition.Description))
				{
					// A missing localization comes back as the key in brackets, which is the sign
					// that no description text exists.
					string key = "mod_epicloot_me_" + definition.Type.ToLowerInvariant() + "_desc";
					string localized = Localization.instance.Localize("$" + key);
					if (localized != "[" + key + "]") __result = indent + MagicItem.GetEffectDescription(new MagicItemEffectDefinition { Type = definition.Type, Description = localized }, effect.EffectValue) + "\n" + __result;
				}
				if (definition.Config != null && definition.Config.TryGetValue(MaxResistance, out float cap))
				{
					// The replacement only happens if the existing block printed this line in
					// exactly this format, with up to three decimals.
					string line = $"{indent}{definition.GetConfigLabel(MaxResistance)}: {cap:0.###}\n";
					__result = __result.Replace(line, indent + "Combined cap: " + Number(cap) + "% per damage type.\n" + indent + "Physical or Elemental damage reduction adds to each matching type's own reduction.\n");
				}
				var lines = DetailLines(definition).ToList();
				if (lines.Count > 0)
					__result += string.Concat(lines.Select(line => indent + line + "\n"));
			}
		}

		/// <summary>
		/// Current culture, up to two decimals: 2.5 shows as "2.5" and 3 as "3".
		/// </summary>
		internal static string Number(float value) => ((double)value).ToString("0.##", CultureInfo.CurrentCulture);
		internal static IEnumerable<string> DetailLines(MagicItemEffectDefinition definition)
		{
			string type = definition.Type;
			Player player = Player.m_localPlayer;
			// ModifyStaminaRegenLowHealth ends in LowHealth, so it gets both this block and the
			// stamina block below.
			if (type.EndsWith("LowHealth", StringComparison.Ordinal) || HealthCriticalEffects.Contains(type))
			{
				// Without a player the default threshold is used. The shown percentage is clamped
				// to 100 even if bonuses push the threshold higher.
				float threshold = player != null ? EpicLoot.MagicItemEffects.ModifyWithLowHealth.GetLowHealthPercentage(player) : EpicLoot.MagicItemEffects.ModifyWithLowHealth.LowHealthDefaultThreshold;
				float cap = MagicItemEffectDefinitions.GetEffectConfig(MagicEffectType.ModifyLowHealth) is { } config && config.TryGetValue("Max", out float maximum)
					? maximum : 1f;
				yield return "Health Critical: at or below " + Number(Mathf.Min(threshold, 1f) * 100f) + "% health.";
				yield return "Base threshold " + Number(EpicLoot.MagicItemEffects.ModifyWithLowHealth.LowHealthDefaultThreshold * 100f) + "%; bonuses add percentage points, capped at " + Number(cap * 100f) + "%.";
			}
			if (StaminaRegenEffects.Contains(type))
			{
				// Example: with a delay reduction setting of 0.5 and progress 0.4, the maximum is
				// 50 and the first line reads 20% sooner. Progress is clamped to 0..1, so an
				// overshoot cannot show more than the maximum.
				float progress = player != null ? EpicLoot.MagicItemEffects.ModifyPlayerRegen.GetModifyRegenValue(player, MagicEffectType.ModifyStaminaRegen) : 0f;
				float maximum = Plugin.StaminaRegenDelayReduction.Value * 100f;
				yield return "Stamina regeneration starts " + Number(maximum * Mathf.Clamp01(progress)) + "% sooner.";
				yield return "From your Stamina regeneration enchantments, including (Health Critical) ones while active, up to " + Number(maximum) + "%. Other regeneration bonuses only speed up the refill.";
			}
			// Skipped entirely without a local player, since the totals are read from that
			// player's gear.
			if (SkillEffects.Contains(type) && player != null)
			{
				var changes = new List<string>();
				foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
					if (skill != Skills.SkillType.None && skill != Skills.SkillType.All)
					{
						int total = AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, skill);
						// "+0;-0" gives an explicit sign, e.g. +5 or -3; skills with a zero total
						// are left out.
						if (total != 0) changes.Add(Localization.instance.Localize("$skill_" + skill.ToString().ToLowerInvariant()) + " " + total.ToString("+0;-0", CultureInfo.CurrentCulture));
					}
				yield return "Skill bonuses from worn gear: " + (changes.Count == 0 ? "none" : string.Join(", ", changes)) + ".";
			}
			if (PerfectDodgeEffects.Contains(type))
			{
				yield return "Perfect dodge: dodge an attack while your dodge makes you invulnerable.";
				yield return "Perfect-dodge rewards trigger at most once per dodge; dodging alone isn't enough.";
			}
		}

		/// <summary>
		/// When an effect has no per-rarity range, any display argument that is the same for value
		/// 1 and value 2 does not depend on the value. It is shown as that fixed value instead of a
		/// range. The result array is changed in place.
		/// </summary>
		[HarmonyPatch(typeof(MagicItem), nameof(MagicItem.GetRangeArgs))]
		private static class RangeValues
		{
			private static readonly Func<string, float, object[]> DisplayArguments = AccessTools.MethodDelegate<Func<string, float, object[]>>(AccessTools.Method(typeof(MagicItem), "GetDisplayArgs"));
			private static void Postfix(string effectType, MagicItemEffectDefinition.ValueDef values, object[] __result)
			{
				if (values != null) return;
				object[] minimum = DisplayArguments(effectType, 1);
				object[] maximum = DisplayArguments(effectType, 2);
				for (int i = 0; i < __result.Length && i < minimum.Length && i < maximum.Length; i++)
					if (object.Equals(minimum[i], maximum[i])) __result[i] = minimum[i] is float value ? Number(value) : minimum[i]?.ToString();
			}
		}

		[HarmonyPatch(typeof(MagicTooltip), "AddDamages")]
		private static class EitrImbueDamage
		{
			private static float spirit;

			/// <summary>
			/// The one GetSpiritBonus call is redirected to Withhold, so the bonus is not added to
			/// the listed damage.
			/// </summary>
			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				var bonus = AccessTools.Method(typeof(EitrImbueAttack), nameof(EitrImbueAttack.GetSpiritBonus));
				int changes = 0;
				foreach (var instruction in instructions)
				{
					if (instruction.Calls(bonus))
					{
						instruction.operand = AccessTools.Method(typeof(EitrImbueDamage), nameof(Withhold));
						changes++;
					}
					yield return instruction;
				}
				if (changes != 1) throw new InvalidOperationException("EpicLoot's tooltip damage changed; expected one Eitr Imbue bonus.");
			}

			/// <summary>
			/// Stores the bonus for the postfix and returns 0, which the tooltip adds in place of
			/// the real bonus.
			/// </summary>
			private static float Withhold(MagicItem magicItem, HitData.DamageTypes damage)
			{
				spirit = EitrImbueAttack.GetSpiritBonus(magicItem, damage);
				return 0f;
			}

			private static readonly AccessTools.FieldRef<StringBuilder> Text = AccessTools.StaticFieldRefAccess<StringBuilder>(AccessTools.Field(typeof(MagicTooltip), "text"));
			/// <summary>
			/// Example: spirit 10 with the default cost of 1 per damage reports 10 eitr. The field
			/// is reset so the next tooltip does not repeat this line.
			/// </summary>
			private static void Postfix()
			{
				if (spirit <= 0f) return;
				float cost = spirit * EffectConfig.Get(MagicEffectType.EitrImbueAttack, "EitrCostPerDamage", 1f);
				Text().Append("\nConditional spirit damage +" + Number(spirit) + "; costs " + Number(cost) + " eitr.\nApplied only if the full additional eitr cost is available.");
				spirit = 0f;
			}
		}

		[HarmonyPatch(typeof(RuneUI), "ExtractModeSelected")]
		private static class ExtractionPower
		{
			private static void Postfix(RuneUI __instance)
			{
				// Nothing is added when the enchanting table UI or the warning text is missing.
				EnchantingTable table = EnchantingTableUI.instance == null ? null : EnchantingTableUI.instance.SourceTable;
				if (table == null || __instance.Warning == null) return;
				float power = table.GetFeatureCurrentValue(EnchantingFeature.RuneExtractionPower).Item2;
				// A NaN feature value is shown as 100%.
				__instance.Warning.text += "\n\nExtraction power " + Number(float.IsNaN(power) ? 100f : power) + "%. Each affix keeps its best extraction; extracting again only adds the difference.";
			}
		}

		[HarmonyPatch(typeof(AugmentUI), "OnAugmentIndexChanged")]
		private static class AugmentExplanation
		{
			private static void Postfix(AugmentUI __instance)
			{
				// Fills the effects text only when it is empty, so text already set for the
				// selected augment stays.
				if (__instance.AvailableEffectsText != null && string.IsNullOrEmpty(__instance.AvailableEffectsText.text)) __instance.AvailableEffectsText.text = Localization.instance.Localize("$mod_epicloot_augment_explain");
			}
		}

		[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
		private static class LastingMeads
		{
			// The note is added only for consumables that apply a status effect, give no food,
			// count as Lasting, and have a positive refresh window.
			private static void Postfix(ItemDrop.ItemData item, ref string __result)
			{
				StatusEffect status = item?.m_shared.m_consumeStatusEffect;
				float window = Plugin.BuffRefreshWindowPercent.Value;
				if (status == null || window <= 0f || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable ||
					item.m_shared.m_food > 0f || !PotionBuffRefresh.Lasting(status)) return;
				__result += "\n\nLasting meads can be drunk again in their last " + Number(window) + "%.\nDrinking one restarts the full duration; the time left is lost.";
			}
		}
	}
}
