/*
 * Extends the magic-effect tooltips with configured numbers, exact socket and shard values, shared
 * rule lines and a few UI hints. Initialize wraps the existing display-value providers so effect
 * descriptions receive extra format arguments built from config and plugin settings. Harmony
 * patches then rewrite the tooltip gatherer's socket, shard-preview and damage code, append shared
 * rule lines from DetailLines to detail blocks and set-bonus text, and later remove repeats of
 * those lines from the finished item tooltip. SocketDetails ties each returned socket effect to
 * its socket in a weak table, and its tooltip replacements read that table back.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class EffectTooltips
{
    /// <summary>
    /// Gives read and write access to the private static provider map that MagicItem keeps, keyed
    /// by effect type, which Extend reads before registering a wrapped provider.
    /// </summary>
    private static readonly AccessTools.FieldRef<Dictionary<string, Func<float, object[]>>> Providers =
        AccessTools.StaticFieldRefAccess<Dictionary<string, Func<float, object[]>>>(
            AccessTools.Field(typeof(MagicItem), "DisplayValueProviders"));

    /// <summary>
    /// Binds the private GetEffectRarity method once, so the cooldown estimate can ask which rarity
    /// of this effect the player currently has.
    /// </summary>
    private static readonly Func<Player, ItemRarity> IcyRetributionRarity = AccessTools.MethodDelegate<Func<Player, ItemRarity>>(
        AccessTools.Method(typeof(ModerIcyRetribution), "GetEffectRarity"));

    /// <summary>
    /// Effects that get the "Health Critical" line; any type ending in "LowHealth" also gets it,
    /// because DetailLines checks the suffix as well.
    /// </summary>
    private static readonly HashSet<string> HealthCriticalEffects = new HashSet<string>
    {
        MagicEffectType.InstantMead,
        MagicEffectType.AutoMead,
        MagicEffectType.ModifyLowHealth
    };

    /// <summary>
    /// Effects that get the stamina-delay line in DetailLines.
    /// </summary>
    private static readonly HashSet<string> StaminaRegenEffects = new HashSet<string>
    {
        MagicEffectType.ModifyStaminaRegen,
        MagicEffectType.ModifyStaminaRegenLowHealth
    };

    /// <summary>
    /// Effects whose detail block ends with RestorationRule; the tooltip-wide filter matches that
    /// exact text to keep only one copy.
    /// </summary>
    private static readonly HashSet<string> FixedRestorationEffects = new HashSet<string>
    {
        MagicEffectType.LifeGainOnHit,
        MagicEffectType.LifeAfterKill,
        MagicEffectType.HealthOnEitrUse,
        MagicEffectType.Conduit,
        MagicEffectType.LifeGainOnBlock,
        MagicEffectType.StaminaGainOnBlock,
        MagicEffectType.EitrGainOnBlock,
        MagicEffectType.EitrWeave,
        MagicEffectType.Kindling
    };

    /// <summary>
    /// SharedDetailsOnce looks for this exact string, so the wording must stay in step with it.
    /// </summary>
    private const string RestorationRule = "Restoration scales with regeneration.";
    /// <summary>
    /// Config key that Details always removes from detail blocks, whatever the effect type.
    /// </summary>
    private const string MaxResistance = "MaxResistance";

    /// <summary>
    /// Shared by both multi-shot effects, whose descriptions now show these values, so their raw
    /// config lines are not repeated.
    /// </summary>
    private static readonly string[] MultiShotSettings =
    {
        "Chance",
        "Damage",
        "Accuracy",
        "Projectiles",
        "CostScale"
    };

    private static readonly string[] StackSettings =
    {
        "BuffDuration",
        "MaxStacks"
    };

    /// <summary>
    /// Shared by the three effects that describe damage per trigger.
    /// </summary>
    private static readonly string[] DamageTrigger = { "DamagePerTrigger" };

    /// <summary>
    /// Maps an effect type to the config keys its description already shows; Details removes a raw
    /// "label: value" line only for keys listed here (or MaxResistance).
    /// </summary>
    private static readonly Dictionary<string, string[]> DescribedSettings = new Dictionary<string, string[]>
    {
        [MagicEffectType.TripleBowShot] = MultiShotSettings,
        [MagicEffectType.DoubleMagicShot] = MultiShotSettings,
        [MagicEffectType.ModifyLowHealth] = new[] { "Max" },
        [MagicEffectType.CoinHoarder] = new[] { "LinearGrowth", "LinearCutoff", "Scalar" },
        [MagicEffectType.EitrImbueAttack] = new[] { "EitrCostPerDamage" },
        [MagicEffectType.ChanceDoubleDamage] = new[] { "DamageMultiplier" },
        [MagicEffectType.BurdenedBlock] = new[] { "WeightPerBonus", "WeightThreshold" },
        [MagicEffectType.BloodDrinker] = new[] { "MaxHealthPercentPerValue", "MinHealthReduction" },
        [MagicEffectType.Bloodrage] = StackSettings,
        [MagicEffectType.Everflow] = StackSettings,
        [MagicEffectType.PerfectDodge] = StackSettings,
        [MagicEffectType.PerfectDodgeGivesSpeed] = new[] { "BuffDuration" },
        [MagicEffectType.KillsReduceNextBloodCost] = new[] { "BuffDuration", "MaxReduction" },
        [MagicEffectType.AdrenalineFrostWave] = new[] { "Radius" },
        [MagicEffectType.AdrenalineIncreasesHealthRegen] = new[] { "SecondsPerPercent" },
        [MagicEffectType.GainAdrenalineWhenApplyingPoison] = new[] { "Radius", "TickInterval" },
        [MagicEffectType.StormFury] = new[] { "TickInterval" },
        [MagicEffectType.Conduit] = DamageTrigger,
        [MagicEffectType.Kindling] = DamageTrigger,
        [MagicEffectType.HealthGainPerXDamageDone] = DamageTrigger,
        [MagicEffectType.HealthOnEitrUse] = new[] { "EitrPerTrigger" },
        [MagicEffectType.CorpseRot] = new[] { "Cooldown", "PoisonPerTier" },
        [MagicEffectType.ForestsAid] = new[]
        {
            "BaseRadius",
            "RadiusPerTier",
            "Cooldown",
            "CooldownPerValue",
            "MinCooldown"
        },
        [MagicEffectType.IcyRetribution] = new[]
        {
            "FrostPerTier",
            "Radius",
            "BaseCooldown",
            "CooldownPerRarity",
            "MinCooldown"
        },
        [MagicEffectType.Inspiration] = new[] { "ProcChance" },
        [MagicEffectType.LuckWhileFishing] = new[] { "TripleChance" },
        [MagicEffectType.LuckyLoot] = new[] { "MaxMultiplier" },
        [MagicEffectType.MeteorSummoner] = new[] { "MaxCharges" },
        [MagicEffectType.RunningOnEmpty] = new[] { "Cooldown" },
        [MagicEffectType.ShockingCharge] = new[]
        {
            "MaxCharges",
            "MinCharges",
            "ChargesPerValue",
            "DamageFraction"
        },
        [MagicEffectType.StrikeCausesLightning] = new[] { "DamagePerValue", "Radius" },
        [MagicEffectType.Trailblazer] = new[] { "PatchTickInterval" },
        [MagicEffectType.SummonBatWhenActivatingAdrenaline] = new[]
        {
            "BatLifetime",
            "Cooldown",
            "SummonCountOffset",
            "ConcurrentPerSummon"
        },
        [MagicEffectType.TravelLight] = new[] { "CarryWeightPerValue", "MinResultingCarryWeight" }
    };

    /// <summary>
    /// Each call wraps whatever provider is registered at that moment, so a second Initialize call
    /// would append every extra argument again. The order of values in each array fixes their
    /// placeholder index, right after the provider's existing arguments.
    /// </summary>
    internal static void Initialize()
    {
        // With the fallbacks: Damage 0.4 gives 40, Projectiles 3, Accuracy 1.25 gives 125 - 100 =
        // 25 (percent spread), CostScale 2 gives 2 - 1 = 1, never below 0.
        Extend(MagicEffectType.TripleBowShot, value => new object[]
        {
            Percent(MagicEffectType.TripleBowShot, "Damage", 0.4f),
            Mathf.RoundToInt(EffectConfig.Get(MagicEffectType.TripleBowShot, "Projectiles", 3f)),
            Percent(MagicEffectType.TripleBowShot, "Accuracy", 1.25f) - 100f,
            Mathf.Max(0f, EffectConfig.Get(MagicEffectType.TripleBowShot, "CostScale", 2f) - 1f)
        });
        // The same scheme as the bow shot, with Chance first: fallbacks give 100, 66, 20, 2
        // projectiles and a cost factor of 1.
        Extend(MagicEffectType.DoubleMagicShot, value => new object[]
        {
            Percent(MagicEffectType.DoubleMagicShot, "Chance", 1f),
            Percent(MagicEffectType.DoubleMagicShot, "Damage", 0.66f),
            Percent(MagicEffectType.DoubleMagicShot, "Accuracy", 1.2f) - 100f,
            Mathf.RoundToInt(EffectConfig.Get(MagicEffectType.DoubleMagicShot, "Projectiles", 2f)),
            Mathf.Max(0f, EffectConfig.Get(MagicEffectType.DoubleMagicShot, "CostScale", 2f) - 1f)
        });
        // Config cost per damage, clamped to zero or more, times the game's eitr rate, so the text
        // shows the cost the player actually pays.
        Extend(MagicEffectType.EitrImbueAttack, value => new object[]
        {
            Mathf.Max(0f, EffectConfig.Get(MagicEffectType.EitrImbueAttack, "EitrCostPerDamage", 1f)) * Game.m_eitrRate
        });
        // Range and search radius come from plugin settings, not from the effect's rolled value,
        // so they are the same for every roll.
        Extend(MagicEffectType.Andvaranaut, value => new object[]
        {
            Plugin.AndvaranautMaxRange.Value,
            Plugin.AndvaranautSearchRadius.Value
        });
        Extend(MagicEffectType.Riches, value => new object[] { Plugin.LootBonusRadius.Value });
        Extend(MagicEffectType.Luck, value => new object[] { Plugin.LootBonusRadius.Value });
        Extend(MagicEffectType.LuckyLoot, value => new object[] { Plugin.LootBonusRadius.Value });
        // Both sailing effects turn sail force into a speed percent through SailingSpeedText.
        Extend(MagicEffectType.DaySailingSpeed, value => new object[] { SailingSpeedText(value) });
        Extend(MagicEffectType.SailingSpeed, value => new object[] { SailingSpeedText(value) });
        // Lightning damage scales with the rolled value: a value of 2 with the fallback 6 per
        // value shows 12 damage in a radius of 1.
        Extend(MagicEffectType.StrikeCausesLightning, value => new object[]
        {
            value * EffectConfig.Get(MagicEffectType.StrikeCausesLightning, "DamagePerValue", 6f),
            EffectConfig.Get(MagicEffectType.StrikeCausesLightning, "Radius", 1f)
        });
        // The cooldown depends on a rarity that IcyRetributionCooldown works out, not on the value
        // alone.
        Extend(MagicEffectType.IcyRetribution, value => new object[]
        {
            EffectConfig.Get(MagicEffectType.IcyRetribution, "Radius", 8f),
            IcyRetributionCooldown(value)
        });
        // Adds the toggle key's text and a fixed 10 to the description arguments.
        Extend(MagicEffectType.SpiritAnimal, value => new object[] { SpiritAnimalToggle.KeyText(), 10f });
        // Builds the summon count and the concurrent cap from the rolled value, with the count
        // written out as singular or plural.
        Extend(MagicEffectType.SummonBatWhenActivatingAdrenaline, value =>
        {
            // With the offset fallback -1: value 3 gives 2 summons; value 1 gives 0, which is
            // raised to at least 1.
            int count = Math.Max(1, Mathf.RoundToInt(value + EffectConfig.Get(
                MagicEffectType.SummonBatWhenActivatingAdrenaline, "SummonCountOffset", -1f)));
            // The cap is never below the count: 2 summons times 2 gives 4; 1 summon gives 2.
            int maximum = Math.Max(count, Mathf.RoundToInt(count * EffectConfig.Get(
                MagicEffectType.SummonBatWhenActivatingAdrenaline, "ConcurrentPerSummon", 2f)));
            return new object[]
            {
                count == 1 ? "1 bat" : count.ToString(CultureInfo.CurrentCulture) + " bats",
                (float)maximum
            };
        });
    }

    /// <summary>
    /// Chains the new arguments after whatever the registered provider returns for the same value,
    /// so earlier providers keep their positions.
    /// </summary>
    private static void Extend(string effectType, Func<float, object[]> extra)
    {
        // When no provider exists, existing stays null, and the wrapper falls back to the raw
        // value as the only prior argument.
        Providers.Invoke().TryGetValue(effectType, out var existing);
        // The lambda captures the old provider, so later calls of RegisterDisplayValues for this
        // type replace it with the combined one.
        MagicItem.RegisterDisplayValues(effectType, value => (existing?.Invoke(value) ?? new object[] { value })
            .Concat(extra(value))
            .ToArray());
    }

    /// <summary>
    /// Turns a config fraction into a percent: 0.66 becomes 66.
    /// </summary>
    private static float Percent(string effectType, string key, float fallback) =>
        EffectConfig.Get(effectType, key, fallback) * 100f;

    /// <summary>
    /// Treats speed as the square root of sail force: 21% more force gives sqrt(1.21) = 1.1, shown
    /// as "10.0" with invariant formatting.
    /// </summary>
    internal static string SailingSpeedText(float sailForcePercent) =>
        (100.0 * (Math.Sqrt(1.0 + sailForcePercent / 100.0) - 1.0))
        .ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The custom format always puts a sign in front: 1.5 gives "+1.5", -2 gives "-2", and 0 gives
    /// "+0", with up to six decimals.
    /// </summary>
    private static string HarvestText(string type, float value) =>
        (type == MagicEffectType.IncreaseMiningDrop ? "Mining" : "Woodcutting") + " drops: " +
        value.ToString("+0.######;-0.######;+0", CultureInfo.InvariantCulture) + " extra rolls";

    // When the previewed item still carries this exact socket drop, use the
    // socket's real effect value.
    private static float PreviewValue(ItemDrop.ItemData preview, string type, float value)
    {
        // Only drop-count and sailing effects are replaced; every other type keeps the value it
        // was given.
        if (!AffixDisplayValues.IsDropCount(type) && type != MagicEffectType.DaySailingSpeed &&
            type != MagicEffectType.SailingSpeed)
        {
            return value;
        }

        // Falls back to the given value unless a socket row is open, its item is magic, and the
        // row holds the previewed item.
        var row = OpenSockets.Row;
        var source = OpenSockets.Item;
        var magic = source?.GetMagicItem();
        if (row == null || magic == null || !row.ContainsItem(preview))
        {
            return value;
        }

        // The preview's grid column is mapped to a socket index; the real value is used only if
        // that socket holds an effect of the same type.
        int index = SocketPositions.Index(OpenSockets.Item, preview.m_gridPos.x);
        return index >= 0 && index < magic.Sockets.Count && magic.Sockets[index].Effect?.EffectType == type
            ? magic.Sockets[index].Effect.EffectValue
            : value;
    }

    /// <summary>
    /// Stands in for GetEffectDetailBlock, with the same parameters, in the shard preview and
    /// socketed details.
    /// </summary>
    private static string ShardDetails(MagicItemEffect effect, ItemRarity rarity, string legendary,
        MagicItemEffectDefinition.ValueDef values, string indent)
    {
        string details = MagicItem.GetEffectDetailBlock(effect, rarity, legendary, values, indent);
        // For drop-count effects the block's description line is removed, because HarvestText
        // already shows the roll count as the effect's text.
        if (AffixDisplayValues.IsDropCount(effect.EffectType))
        {
            var definition = MagicItemEffectDefinitions.Get(effect.EffectType);
            // The removal matches only the exact text "indent + description + newline"; if the
            // line is written differently, the block is left as it is.
            details = details.Replace(indent + MagicItem.GetEffectDescription(definition, effect.EffectValue) + "\n", "");
        }

        return details;
    }

    /// <summary>
    /// Rarity comes from the first rarity whose per-rarity minimum equals the value, otherwise from
    /// the local player's current effect, otherwise it stays Rare.
    /// </summary>
    private static float IcyRetributionCooldown(float value)
    {
        ItemRarity rarity = ItemRarity.Rare;
        if (ShardEffectValues(MagicEffectType.IcyRetribution) is { } cooldowns &&
            cooldowns.Any(pair => Mathf.Approximately(pair.Value, value)))
        {
            rarity = cooldowns.First(pair => Mathf.Approximately(pair.Value, value)).Key;
        }
        else if (Player.m_localPlayer != null)
        {
            rarity = IcyRetributionRarity(Player.m_localPlayer);
        }

        // Rarities up to numeric value 2 use the base cooldown. With fallbacks, a rarity of
        // numeric value 3 gives offset 1 and 200 - 20 = 180, never below MinCooldown 30, nor below
        // 0.1.
        int offset = Math.Max(0, (int)rarity - 2);
        return Mathf.Max(0.1f, Mathf.Max(
            EffectConfig.Get(MagicEffectType.IcyRetribution, "MinCooldown", 30f),
            EffectConfig.Get(MagicEffectType.IcyRetribution, "BaseCooldown", 200f) - offset *
            EffectConfig.Get(MagicEffectType.IcyRetribution, "CooldownPerRarity", 20f)));
    }

    /// <summary>
    /// Returns null when the effect is not defined or has no per-rarity values; otherwise maps each
    /// rarity that has values to its minimum.
    /// </summary>
    private static Dictionary<ItemRarity, float> ShardEffectValues(string effectType)
    {
        if (!MagicItemEffectDefinitions.TryGet(effectType, out var definition) || definition.ValuesPerRarity == null)
        {
            return null;
        }

        var values = new Dictionary<ItemRarity, float>();
        // Rarities with no entry are left out, so the map may have fewer keys than the enum.
        foreach (ItemRarity rarity in Enum.GetValues(typeof(ItemRarity)))
        {
            var value = definition.GetValuesForRarity(rarity);
            if (value != null)
            {
                values[rarity] = value.MinValue;
            }
        }

        return values;
    }

    /// <summary>
    /// Uses the current culture with at most two decimals: 12.345 shows as "12.35" (with the local
    /// decimal separator), 20 as "20".
    /// </summary>
    internal static string Number(float value) =>
        ((double)value).ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Yields up to three shared rule lines for the effect type, in a fixed order; other types
    /// yield nothing.
    /// </summary>
    internal static IEnumerable<string> DetailLines(MagicItemEffectDefinition definition)
    {
        string type = definition.Type;
        var player = Player.m_localPlayer;
        if (type.EndsWith("LowHealth", StringComparison.Ordinal) || HealthCriticalEffects.Contains(type))
        {
            // Without a local player the default threshold is used; the value is capped at 1
            // before turning into a percent, so it never reads above 100%.
            float threshold = player == null ? ModifyWithLowHealth.LowHealthDefaultThreshold :
                ModifyWithLowHealth.GetLowHealthPercentage(player);
            yield return "Health Critical: at or below " +
                Number(Mathf.Min(threshold, 1f) * 100f) + "% health.";
        }

        if (StaminaRegenEffects.Contains(type))
        {
            // The tier is the player's current stamina-regen effect value, 0 without a player, and
            // is clamped to 0..1 before scaling.
            float tier = player == null ? 0f :
                ModifyPlayerRegen.GetModifyRegenValue(player, MagicEffectType.ModifyStaminaRegen);
            // Example: a setting of 0.5 gives at most 50%; a tier of 0.4 gives "20% sooner (at
            // most 50%)".
            float delayReduction = Plugin.StaminaRegenDelayReduction.Value * 100f;
            yield return "Stamina regeneration starts " +
                Number(delayReduction * Mathf.Clamp01(tier)) +
                "% sooner (at most " + Number(delayReduction) + "%).";
        }

        if (FixedRestorationEffects.Contains(type))
        {
            yield return RestorationRule;
        }
    }

    /// <summary>
    /// Runs after each socket effect lookup and hands the index and result to SocketDetails.
    /// </summary>
    [HarmonyPatch(typeof(MagicItem), nameof(MagicItem.GetSocketEffect))]
    private static class SocketSource
    {
        /// <summary>
        /// __0 is the socket index passed to GetSocketEffect.
        /// </summary>
        private static void Postfix(MagicItem __instance, int __0, MagicItemEffect __result)
        {
            SocketDetails.RememberSocket(__instance, __0, __result);
        }
    }

    /// <summary>
    /// Targets the gatherer's GatherSockets method and rewrites its two description calls so they
    /// know which item owns the effect.
    /// </summary>
    [HarmonyPatch]
    private static class SocketDetails
    {
        /// <summary>
        /// A reference box, because ConditionalWeakTable values must be reference types.
        /// </summary>
        private sealed class Source
        {
            internal SocketedEffect Socket;
        }

        /// <summary>
        /// Keys are effect objects; entries do not keep an effect alive, and each remembered socket
        /// is dropped with its effect.
        /// </summary>
        private static readonly ConditionalWeakTable<MagicItemEffect, Source> sources =
            new ConditionalWeakTable<MagicItemEffect, Source>();

        /// <summary>
        /// Ignores null results and indexes outside the item's socket list; a later call for the
        /// same effect overwrites the stored socket.
        /// </summary>
        internal static void RememberSocket(MagicItem __instance, int __0, MagicItemEffect __result)
        {
            if (__result is null || __0 < 0 || __0 >= __instance.Sockets.Count)
            {
                return;
            }

            sources.GetValue(__result, _ => new Source()).Socket = __instance.Sockets[__0];
        }

        // Rewrite EpicLoot's two item-description calls for socketed roll/shard
        // effects.
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(MagicTooltipContext.Gatherer, "GatherSockets");

        /// <summary>
        /// Before each matched call it pushes argument 0 as an extra final argument, then points
        /// the call at the local replacement with one more parameter.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var detail = AccessTools.Method(typeof(MagicItem), "GetEffectDetailBlock");
            var text = AccessTools.Method(typeof(MagicItem), "GetEffectText",
                new[] { typeof(MagicItemEffect), typeof(ItemRarity), typeof(bool), typeof(string) });
            // The counts check that exactly one call of each kind was found.
            int details = 0;
            int texts = 0;
            foreach (var instruction in instructions)
            {
                string replacement = null;
                if (instruction.Calls(detail))
                {
                    replacement = nameof(Detail);
                    details++;
                }
                else if (instruction.Calls(text))
                {
                    replacement = nameof(Text);
                    texts++;
                }

                if (replacement is not null)
                {
                    // Labels move onto the new load, so jumps that pointed at the call still reach
                    // a balanced stack.
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction);
                    instruction.operand = AccessTools.Method(typeof(SocketDetails), replacement);
                }

                yield return instruction;
            }

            // Any other count throws, so patching fails outright instead of leaving a
            // half-rewritten method.
            if (details != 1 || texts != 1)
            {
                throw new InvalidOperationException(
                    "EpicLoot's socket tooltip calls changed.");
            }
        }

        /// <summary>
        /// Prefers the remembered socket while the owner still holds it; otherwise takes the first
        /// socket holding this same effect object, or null.
        /// </summary>
        private static SocketedEffect Socket(MagicItem owner, MagicItemEffect effect)
        {
            // FirstOrDefault compares references, so two sockets with equal but separate effects
            // are not confused.
            return sources.TryGetValue(effect, out var source) && owner.Sockets.Contains(source.Socket)
                ? source.Socket
                : owner.Sockets?.FirstOrDefault(socket => socket?.Effect == effect);
        }

        /// <summary>
        /// Only socketed drop-count effects that are not Excalibur shards get the roll-count text;
        /// everything else gets the library's normal text.
        /// </summary>
        private static string Text(MagicItemEffect effect, ItemRarity rarity, bool showRange, string legendary,
            MagicItem owner)
        {
            var socket = Socket(owner, effect);
            return socket is not null && socket.ShardType != ShardStones.ShardType.Excalibur &&
                   AffixDisplayValues.IsDropCount(effect.EffectType)
                ? HarvestText(effect.EffectType, effect.EffectValue)
                : MagicItem.GetEffectText(effect, rarity, showRange, legendary);
        }

        /// <summary>
        /// For non-Excalibur socket effects, the range is pinned to the effect's own value, so the
        /// details show that exact value instead of the rarity range.
        /// </summary>
        private static string Detail(MagicItemEffect effect, ItemRarity rarity, string legendary,
            MagicItemEffectDefinition.ValueDef values, string indent, MagicItem owner)
        {
            var socket = Socket(owner, effect);
            return socket is not null && socket.ShardType != ShardStones.ShardType.Excalibur
                ? ShardDetails(effect, rarity, legendary, new MagicItemEffectDefinition.ValueDef
                {
                    MinValue = effect.EffectValue,
                    MaxValue = effect.EffectValue,
                    Increment = 0
                }, indent)
                : MagicItem.GetEffectDetailBlock(effect, rarity, legendary, values, indent);
        }
    }

    /// <summary>
    /// Patches the gatherer's shard-slot builder so the value and wording shown match the socket
    /// being previewed.
    /// </summary>
    [HarmonyPatch]
    private static class ShardPreview
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(MagicTooltipContext.Gatherer, "GetShardSlot");

        /// <summary>
        /// Replaces the incoming value before the original runs, using the previewed item read from
        /// the gatherer instance.
        /// </summary>
        private static void Prefix(object __instance, MagicItemEffectDefinition effectDef, ref float value)
        {
            value = PreviewValue((ItemDrop.ItemData)MagicTooltipContext.Item.GetValue(__instance),
                effectDef.Type, value);
        }

        // A harvest roll is not a percent, so route its text and details here.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Here the replacements keep the original parameter lists, so only the call operands
            // change and no arguments are added.
            var text = AccessTools.Method(typeof(MagicItem), "GetEffectText",
                new[] { typeof(MagicItemEffectDefinition), typeof(float) });
            var detail = AccessTools.Method(typeof(MagicItem), "GetEffectDetailBlock");
            int texts = 0;
            int details = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(text))
                {
                    instruction.operand = AccessTools.Method(typeof(ShardPreview), "EffectText");
                    texts++;
                }
                else if (instruction.Calls(detail))
                {
                    instruction.operand = AccessTools.Method(typeof(EffectTooltips), "ShardDetails");
                    details++;
                }

                yield return instruction;
            }

            // Like SocketDetails, anything other than exactly one call of each kind stops the
            // patch with an exception.
            if (texts != 1 || details != 1)
            {
                throw new InvalidOperationException(
                    "EpicLoot's shard preview changed; expected one effect text and one detail call.");
            }
        }

        /// <summary>
        /// Sends drop-count effects to HarvestText; other types keep the library's text for the
        /// given value.
        /// </summary>
        private static string EffectText(MagicItemEffectDefinition definition, float value) =>
            AffixDisplayValues.IsDropCount(definition.Type)
                ? HarvestText(definition.Type, value)
                : MagicItem.GetEffectText(definition, value);
    }

    /// <summary>
    /// Applies to every DescribeSetBonusDetail overload declared on SetDescriptions.
    /// </summary>
    [HarmonyPatch]
    private static class SetBonusDetails
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            AccessTools.GetDeclaredMethods(typeof(SetDescriptions))
                .Where(method => method.Name == "DescribeSetBonusDetail");

        /// <summary>
        /// Swaps the definition for a copy that holds only Type and the set-specific key, when that
        /// key has a translation and is not already in use.
        /// </summary>
        private static void Prefix(ref MagicItemEffectDefinition definition)
        {
            string key = "mod_epicloot_set_me_" + definition.Type.ToLowerInvariant() + "_desc";
            // A missing translation comes back as "[key]", so that result means there is no
            // set-specific text.
            if (definition.Description != "$" + key &&
                Localization.instance.Localize("$" + key) != "[" + key + "]")
            {
                // The copy carries no config or rarity values, only the type and the new
                // description key.
                definition = new MagicItemEffectDefinition
                {
                    Type = definition.Type,
                    Description = "$" + key
                };
            }
        }

        /// <summary>
        /// Adds the shared rule lines only while effect details are shown, indented four spaces
        /// under the set-bonus text.
        /// </summary>
        private static void Postfix(MagicItemEffectDefinition definition, ref string __result)
        {
            if (!MagicItem.ShowEffectDetails)
            {
                return;
            }

            var lines = DetailLines(definition).ToList();
            if (lines.Count > 0)
            {
                __result += "\n    " + string.Join("\n    ", lines);
            }
        }
    }

    /// <summary>
    /// Lists the Epic, Legendary and Mythic values side by side in generic descriptions when each
    /// of those rarities has one fixed value.
    /// </summary>
    [HarmonyPatch(typeof(MagicItem), nameof(MagicItem.GetEffectDescriptionGeneric))]
    private static class GenericDescription
    {
        /// <summary>
        /// Order used both for the value rows and for the coloured output of RarityValues; the two
        /// must stay in step.
        /// </summary>
        private static readonly ItemRarity[] Rarities =
        {
            ItemRarity.Epic,
            ItemRarity.Legendary,
            ItemRarity.Mythic
        };

        /// <summary>
        /// Bound private helpers: DisplayArgs gives the format arguments for a concrete value,
        /// GenericArgs the arguments that use the value token.
        /// </summary>
        private static readonly Func<string, float, object[]> DisplayArgs =
            AccessTools.MethodDelegate<Func<string, float, object[]>>(
                AccessTools.Method(typeof(MagicItem), "GetDisplayArgs"));

        private static readonly Func<string, string, object[]> GenericArgs =
            AccessTools.MethodDelegate<Func<string, string, object[]>>(
                AccessTools.Method(typeof(MagicItem), "GetGenericArgs"));

        /// <summary>
        /// The description is rebuilt only if at least one argument is swapped; otherwise the
        /// original result stands.
        /// </summary>
        private static void Postfix(MagicItemEffectDefinition effectDef, string valueToken, ref string __result)
        {
            var values = Rarities.Select(effectDef.GetValuesForRarity).ToArray();
            // Stops if any of the three rarities is missing or has a range, or if all three
            // minimums are equal, since one number already says it all.
            if (values.Any(value => value == null || value.MinValue != value.MaxValue) ||
                values.All(value => value.MinValue == values[0].MinValue))
            {
                return;
            }

            var args = GenericArgs(effectDef.Type, valueToken);
            var rows = values.Select(value => DisplayArgs(effectDef.Type, value.MinValue)).ToArray();
            bool changed = false;
            // Starts at index 1, so argument 0 is never replaced.
            for (int i = 1; i < args.Length; i++)
            {
                int position = i;
                // An argument is swapped only where it holds the value token and every rarity's
                // row has a formattable value at the same index.
                if (!Equals(args[i], valueToken) || rows.Any(row => !(row.ElementAtOrDefault(position) is IFormattable)))
                {
                    continue;
                }

                // Example: per-rarity values 2, 3 and 4 at this index render as "2 / 3 / 4", each
                // wrapped in its rarity colour.
                args[i] = new RarityValues
                {
                    Values = rows.Select(row => (IFormattable)row[position]).ToArray()
                };
                changed = true;
            }

            if (changed)
            {
                // Formats the localized description again with the combined arguments, replacing
                // the whole earlier result.
                __result = string.Format(Localization.instance.Localize(effectDef.Description), args);
            }
        }

        /// <summary>
        /// The placeholder's format string is applied to each value in turn, so "{0:0.#}" formats
        /// all three the same way.
        /// </summary>
        private sealed class RarityValues : IFormattable
        {
            internal IFormattable[] Values;

            public string ToString(string format, IFormatProvider provider) =>
                string.Join(" / ", Rarities.Select((rarity, index) =>
                    "<color=" + EpicLoot.EpicLoot.GetRarityColor(rarity) + ">" +
                    Values[index].ToString(format, provider) + "</color>"));
        }
    }

    /// <summary>
    /// Runs on every item tooltip and keeps only the first line of each shared-rule kind.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class SharedDetailsOnce
    {
        private static void Postfix(ref string __result)
        {
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }

            // The set is new for each tooltip, so repeats are removed within one tooltip, never
            // across tooltips.
            var seen = new HashSet<string>();
            __result = string.Join("\n", __result.Split('\n').Where(line =>
            {
                // Lines are matched by their fixed text from DetailLines; any other line belongs
                // to no group and is always kept.
                string group = line.Contains("Health Critical:") ? "health" :
                    line.Contains("Stamina regeneration starts") ? "stamina" :
                    line.Contains(RestorationRule) ? "restoration" :
                    null;
                // seen.Add is false for the second line of a group, which drops it; two effects
                // that each add "Health Critical" leave a single line.
                return group == null || seen.Add(group);
            }));
        }
    }

    /// <summary>
    /// Tidies every effect detail block: spacing, a translated description if needed, removal of
    /// settings already described, then the shared rule lines.
    /// </summary>
    [HarmonyPatch(typeof(MagicItem), nameof(MagicItem.GetEffectDetailBlock))]
    private static class Details
    {
        private static void Postfix(MagicItemEffect effect, string indent, ref string __result)
        {
            // Returns unchanged for null effects and types without a definition.
            if (effect is null || !MagicItemEffectDefinitions.AllDefinitions.TryGetValue(effect.EffectType,
                    out var definition))
            {
                return;
            }

            // A definition with its own description drops the leading empty line;
            // one without uses the translated "what it does" text instead.
            if (!string.IsNullOrEmpty(definition.Description) && __result.StartsWith(indent + "\n"))
            {
                // Removes the indent and its newline, so the block starts with its first real
                // line.
                __result = __result.Substring(indent.Length + 1);
            }

            if (string.IsNullOrEmpty(definition.Description))
            {
                // The key is built from the type in lower case; a missing translation is
                // recognised by the "[key]" result and skipped.
                string key = "mod_epicloot_me_" + definition.Type.ToLowerInvariant() + "_desc";
                string translated = Localization.instance.Localize("$" + key);
                if (!string.IsNullOrWhiteSpace(translated) && translated != "[" + key + "]")
                {
                    // The translated text is formatted with the effect's value and placed before
                    // the block on its own indented line.
                    __result = indent + MagicItem.GetEffectDescription(
                        new MagicItemEffectDefinition
                        {
                            Type = definition.Type,
                            Description = translated
                        }, effect.EffectValue) + "\n" + __result;
                }
            }

            if (definition.Config is not null)
            {
                // Matches MaxResistance for every type, and the listed keys only for types in
                // DescribedSettings.
                foreach (var setting in definition.Config.Where(pair => pair.Key == MaxResistance ||
                             DescribedSettings.TryGetValue(definition.Type, out var settings) &&
                             settings.Contains(pair.Key)))
                {
                    // Removes a setting line only if it matches this "label: value" form with up
                    // to three decimals exactly; a line formatted any other way stays.
                    __result = __result.Replace(string.Format("{0}{1}: {2:0.###}\n", indent,
                        definition.GetConfigLabel(setting.Key), setting.Value), "");
                }
            }

            // Adds each rule line with the block's indent and a newline.
            var lines = DetailLines(definition).ToList();
            if (lines.Count > 0)
            {
                __result += string.Concat(lines.Select(line => indent + line + "\n"));
            }
        }
    }

    /// <summary>
    /// Patches the gatherer's damage summary so the Eitr Imbue bonus is left out of the shown
    /// damage.
    /// </summary>
    [HarmonyPatch]
    private static class EitrImbueDamage
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(MagicTooltipContext.Gatherer, "GatherDamages");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var bonus = AccessTools.Method(typeof(EitrImbueAttack), "GetSpiritBonus");
            int changes = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(bonus))
                {
                    // The call's arguments stay on the stack and go to Withhold, whose parameter
                    // list mirrors them.
                    instruction.operand = AccessTools.Method(typeof(EitrImbueDamage), "Withhold");
                    changes++;
                }

                yield return instruction;
            }

            // Throws unless exactly one bonus call was found, so a changed method is not patched
            // blindly.
            if (changes != 1)
            {
                throw new InvalidOperationException("EpicLoot's tooltip damage changed; expected one Eitr Imbue bonus.");
            }
        }

        /// <summary>
        /// Always returns 0, so no spirit bonus is added to the tooltip damage.
        /// </summary>
        private static float Withhold(MagicItem magicItem, HitData.DamageTypes damage) => 0f;
    }

    /// <summary>
    /// Adds the current extraction power under the warning text when the rune screen switches to
    /// extraction.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot_UnityLib.RuneUI), nameof(EpicLoot_UnityLib.RuneUI.SelectMode))]
    private static class ExtractionPower
    {
        private static void Postfix(EpicLoot_UnityLib.RuneUI __instance, object __0)
        {
            // The mode argument is compared by its name, so only the "Extract" mode is handled.
            if (__0.ToString() != "Extract")
            {
                return;
            }

            var table = EpicLoot_UnityLib.EnchantingTableUI.instance == null
                ? null
                : EpicLoot_UnityLib.EnchantingTableUI.instance.SourceTable;
            if (table == null || __instance.Warning == null)
            {
                return;
            }

            // Item2 of the feature value is taken as a percent; only values above 100 are shown.
            float power = table.GetFeatureCurrentValue(EpicLoot_UnityLib.EnchantingFeature.ExtractionTier).Item2;
            if (power > 100f)
            {
                __instance.Warning.text += "\n\nExtraction power: " + Number(power) + "%";
            }
        }
    }

    /// <summary>
    /// Fills an empty list of available effects with a translated explanation.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot_UnityLib.AugmentUI), nameof(EpicLoot_UnityLib.AugmentUI.OnAugmentIndexChanged))]
    private static class AugmentExplanation
    {
        private static void Postfix(EpicLoot_UnityLib.AugmentUI __instance)
        {
            // Text that is already present is left alone; only a missing or empty text is
            // replaced.
            if (__instance.AvailableEffectsText != null && string.IsNullOrEmpty(__instance.AvailableEffectsText.text))
            {
                __instance.AvailableEffectsText.text = Localization.instance.Localize("$mod_epicloot_augment_explain");
            }
        }
    }

    /// <summary>
    /// Adds refresh-timing help to drinkable buffs on the same tooltip call as SharedDetailsOnce.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class LastingMeads
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Reads the consume status effect; a null item leaves it null, and the next check then
            // returns early.
            var status = item?.m_shared.m_consumeStatusEffect;
            float percent = Plugin.BuffRefreshWindowPercent.Value;
            // Only non-food consumables with a status effect that PotionBuffRefresh counts as
            // lasting get the line, and only while the window setting is above 0.
            if (status == null || percent <= 0f || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable ||
                item.m_shared.m_food > 0f || !PotionBuffRefresh.Lasting(status))
            {
                return;
            }

            // Example: a window of 25 reads "Drink again in its last 25% to add its full duration
            // to the time left."
            __result += "\n\nDrink again in its last " + Number(percent) +
                       "% to add its full duration to the time left.";
        }
    }
}
