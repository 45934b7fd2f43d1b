/*
 * Recomputes health, stamina, eitr and carry weight from enchantments in one place, after the game
 * and other mods have set their values. Initialize must run first. It disables EpicLoot's separate
 * resource postfixes and binds delegates to EpicLoot's own effect methods, which the postfixes
 * below then call. Health is shared by the food-total and base-health patches. Carry weight is
 * built from an unscaled subtotal, and the world carry rate is applied only at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;
using static HarmonyLib.CodeInstructionExtensions;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Replaces EpicLoot's resource-pool patches, deriving the values from EpicLoot's own methods.
    /// </summary>
    internal static class ResourcePools
    {
        /// <summary>
        /// These match the shapes of the EpicLoot methods bound in Initialize. The ref parameter
        /// lets each method adjust the running value in place.
        /// </summary>
        private delegate void CarryModifier(Player player, float subtotal, ref float value);
        private delegate void ComfortModifier(Player player, SEMan manager, ref float value);
        private delegate void PoolModifier(Player player, ref float value);

        private static Func<float, float> bulkHealth;
        private static Func<Player, float> movementPenalty;
        private static PoolModifier bloodDrinker, travelLight;
        private static CarryModifier nightCarry, heavyCarry;
        private static ComfortModifier comfortCarry;
        private static AccessTools.FieldRef<int> penaltyFrame;

        /// <summary>
        /// Single throws when no type, or more than one, has this name, so setup stops instead of
        /// binding the wrong type.
        /// </summary>
        internal static Type Effect(string name) =>
            typeof(MagicItem).Assembly.GetTypes().Single(type => type.Name == name);

        /// <summary>
        /// A missing nested method raises an exception naming the full path, instead of passing
        /// null to Harmony.
        /// </summary>
        private static MethodInfo Patch(string effect, string nested, string method = "Postfix") =>
            Method(Inner(Effect(effect), nested), method) ??
            throw new InvalidOperationException(
                $"EpicLoot's resource patch changed: {effect}.{nested}.{method}");

        internal static void Initialize(IntegrationPatches harmony)
        {
            // Every listed EpicLoot postfix gets this prefix. Because it returns false, Harmony
            // skips those bodies, and the recalculation below is the only one applied.
            var harness = new HarmonyMethod(typeof(ResourcePools), nameof(Replaced));

            foreach (var method in new[]
            {
                Patch("IncreasePlayerBaseStats", "Player_GetTotalFoodValue_Patch"),
                Patch("IncreasePlayerBaseStats", "Player_GetTotalFoodValue_Patch", "PostfixPercentOfPool"),
                Patch("IncreasePlayerBaseStats", "IncreaseHealth_Player_GetBaseFoodHP_Patch"),
                Patch("BulkupEffect", "Player_GetTotalFoodValue_Patch"),
                Patch("BulkupEffect", "Player_GetBaseFoodHP_Patch"),
                Patch("BloodDrinker", "Player_GetTotalFoodValue_Patch"),
                Patch("BloodDrinker", "Player_GetBaseFoodHP_Patch"),
                Patch("EveryXPointsOfEitrIncreasesStamina", "GetTotalFoodValue_Patch"),
                Patch("DartingThoughts", "ModifyMaxEitr")
            })
            {
                harmony.Patch(method, prefix: harness);
            }

            bulkHealth = MethodDelegate<Func<float, float>>(
                Method(typeof(BulkupEffect), "GetAdditionalHealthWithBulkUp"));
            movementPenalty = MethodDelegate<Func<Player, float>>(
                Method(Effect("PenaltyScaling"), "MovementPenaltyFactor"));
            penaltyFrame = StaticFieldRefAccess<int>(Field(Effect("PenaltyScaling"), "_penaltyFrame"));

            harmony.Patch(
                Method(typeof(EquipmentEffectCache), nameof(EquipmentEffectCache.Reset)),
                postfix: new HarmonyMethod(typeof(ResourcePools), nameof(EquipmentChanged)));

            bloodDrinker = MethodDelegate<PoolModifier>(
                Method(Effect("BloodDrinker"), "ApplyMaxHealthReduction"));
            travelLight = MethodDelegate<PoolModifier>(
                Method(Effect("TravelLight"), "ModifyMaxCarryWeight"));
            nightCarry = MethodDelegate<CarryModifier>(
                Method(Effect("NightCarryWeight"), "ModifyMaxCarryWeight"));
            heavyCarry = MethodDelegate<CarryModifier>(
                Method(Effect("CarryWeightForMovementPenalty"), "ModifyMaxCarryWeight"));
            comfortCarry = MethodDelegate<ComfortModifier>(
                Method(Effect("GainMaxCarryWeightFromRested"), "ModifyMaxCarryWeight"));

            // EpicLoot's shared carry-weight postfix is disabled the same way, and CarryAdditions
            // does its work.
            harmony.Patch(
                Method(Effect("SharedSEManModifyMaxCarryWeightPatch"), "Postfix"),
                prefix: new HarmonyMethod(typeof(ResourcePools), nameof(CarryAdditions)));
        }

        private static bool Replaced() => false;

        private static void EquipmentChanged(Player player)
        {
            // Only a local player's equipment change resets the shared frame marker.
            if (player == Player.m_localPlayer)
            {
                penaltyFrame() = -1;
            }
        }

        private static float Value(Player player, string effect, float scale = 1f) =>
            player.GetTotalActiveMagicEffectValue(effect, scale);

        /// <summary>
        /// The order matters: flat bonus first, then bulk-up based on that sum (local player only),
        /// then BloodDrinker's adjustment, then the percent bonus. For example, native 100,
        /// IncreaseHealth 20, bulk-up 0 and PercentHealth 10 give 120 × 1.1 = 132.
        /// </summary>
        private static float Health(Player player, float native)
        {
            var value = native + Value(player, MagicEffectType.IncreaseHealth);
            if (player == Player.m_localPlayer)
            {
                value += bulkHealth(value);
            }

            bloodDrinker(player, ref value);
            return value * (1f + Value(player, MagicEffectType.PercentHealth, 0.01f));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class FoodPools
        {
            /// <summary>
            /// Last priority and running after EpicLoot mean every other postfix has already
            /// changed hp, stamina and eitr.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("randyknapp.mods.epicloot")]
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                var player = __instance;
                hp = Health(player, hp);

                var stam = stamina + Value(player, MagicEffectType.IncreaseStamina);
                var etr = eitr + Value(player, MagicEffectType.IncreaseEitr);
                var staminaEffects = 1f + Value(player, MagicEffectType.PercentStamina, 0.01f);
                var penalty = Value(player, MagicEffectType.StaminaIncreaseForMovementPenalty, 0.01f);

                // For example, a 20% penalty effect with a movement factor of 0.5 multiplies the
                // stamina effects by 1.1.
                if (player == Player.m_localPlayer && penalty != 0f)
                {
                    staminaEffects *= 1f + penalty * movementPenalty(player);
                }

                // DartingThoughts counts at half and is floored at 0, so a value of 40 gives 0.8
                // and 250 gives 0. Negative DeepWell totals are ignored.
                var eitrEffects = (1f + Value(player, MagicEffectType.PercentEitr, 0.01f)) *
                    Mathf.Max(0f, 1f - Value(player, MagicEffectType.DartingThoughts, 0.01f) * 0.5f);
                eitrEffects *= 1f + Mathf.Max(0f, Value(player, MagicEffectType.DeepWell, 0.01f));

                // Health is captured before ConvertHealthToEitr can change hp, so HeartyEitr and
                // the stamina-from-health bonus use the unconverted value.
                var nativeHealthEitr = hp;
                var stamConv = 0f;
                ConvertHealthToEitr.Apply(player, ref hp, ref stamConv);
                // baseStam leaves out the eitr and health bonuses, and it is the value
                // EnergeticEitr reads.
                var baseStam = stam * staminaEffects;
                var stamBonus = etr * eitrEffects * Mathf.Max(0f, Value(player, MagicEffectType.EveryXPointsOfEitrIncreasesStamina, 0.01f));
                if (player == Player.m_localPlayer)
                {
                    stamBonus += nativeHealthEitr * Value(player, MagicEffectType.GainMaxStaminaBasedOnPlayerMaxHealth, 0.01f);
                }

                // For example, stam 100, etr 50, eitrEffects 1 and 10% per eitr give a bonus of 5.
                // With staminaEffects 1.2, stamina becomes 105 × 1.2 = 126.
                stamina = (stam + stamBonus) * staminaEffects;
                var eitrHealth = nativeHealthEitr * Value(player, MagicEffectType.HeartyEitr, 0.01f);
                if (etr > 0f || stamConv > 0f)
                {
                    eitrHealth += baseStam * Value(player, MagicEffectType.EnergeticEitr, 0.01f);
                }

                eitr = (etr + eitrHealth + stamConv) * eitrEffects;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetBaseFoodHP))]
        private static class BaseHealth
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("randyknapp.mods.epicloot")]
            private static void Postfix(Player __instance, ref float __result)
            {
                __result = Health(__instance, __result);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class CarryCapacity
        {
            /// <summary>
            /// Returns 1 where GetMaxCarryWeight read the world carry rate, so the result reaches
            /// the postfix unscaled.
            /// </summary>
            private static float BeforeWorldMultiplier() => 1f;

            /// <summary>
            /// The static field load needs no stack input, and this method takes no arguments, so
            /// the stack stays balanced. Exactly one match is expected.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Transpilers.CallInstead(
                    instructions,
                    instruction => instruction.LoadsField(Field(typeof(Game), nameof(Game.m_carryWeightRate))),
                    Method(typeof(CarryCapacity), nameof(BeforeWorldMultiplier)),
                    1,
                    "Valheim's world carry multiplier changed.");

            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("randyknapp.mods.epicloot", "Searica.Valheim.SkilledCarryWeight")]
            private static void Postfix(Player __instance, ref float __result)
            {
                // Each modifier gets the same unscaled subtotal, so one bonus never enlarges
                // another's base. Remote players skip these effects.
                if (__instance == Player.m_localPlayer)
                {
                    var subtotal = __result;
                    nightCarry(__instance, subtotal, ref __result);
                    heavyCarry(__instance, subtotal, ref __result);
                    GiantsBlood.ModifyMaxCarryWeight(__instance, subtotal, ref __result);
                    travelLight(__instance, ref __result);
                }

                // Scaling last applies the world rate to the enchantment bonuses too. For example,
                // a subtotal of 300 plus 50 from effects at rate 1.5 gives 525.
                __result *= Game.m_carryWeightRate;
            }
        }

        /// <summary>
        /// Parameters bind by position to EpicLoot's postfix: __0 is the status manager and __2 is
        /// its ref carry value. Returning false always skips that postfix, and a manager that does
        /// not belong to a player adds nothing.
        /// </summary>
        private static bool CarryAdditions(SEMan __0, ref float __2)
        {
            if (GameFields.StatusCharacter(__0) is not Player player)
            {
                return false;
            }

            AddCarryWeight.ModifyMaxCarryWeight(player, ref __2);
            if (player == Player.m_localPlayer)
            {
                comfortCarry(player, __0, ref __2);
            }

            return false;
        }
    }
}
