/*
 * Changes how blocks against the player are scored and converted, and hides the damage flash when
 * an attack spends health. A prefix on the block step converts physical damage and applies
 * resistance and body armor to the hit first. The damage RPC is rewritten so its resistance step
 * and next armor step recognise that hit and do not reduce it again. A static flag set around the
 * attack's single health payment lets the rewritten UseHealth skip Hud.DamageFlash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(ModifyBlock), "GetBlockPowerValue")]
    internal static class BlockAdditions
    {
        /// <summary>
        /// Returning false replaces the original entirely. The duelist bonus is added before
        /// scaling, and a parry adds its multiplier to the block multiplier instead of compounding
        /// it. Base 40, duelist 10, block 0.2 and parry 0.3 give (40 + 10) × 1.5 = 75.
        /// </summary>
        private static bool Prefix(Player player, ItemDrop.ItemData item, float originalValue, bool didParry, ref float __result)
        {
            float multiplier = ModifyBlock.GetMultiplier(player, MagicEffectType.ModifyBlockPower, item);
            if (didParry) multiplier += ModifyBlock.GetMultiplier(player, MagicEffectType.ModifyParry, item);
            __result = (originalValue + ModifyBlock.GetDuelistBlockBonus(player, item)) * (1f + multiplier);
            return false;
        }
    }

    internal static class BlockAfterArmor
    {
        /// <summary>
        /// This is the hit reduced by ReduceBeforeBlock and the modifier its resistance step
        /// reported. The wrappers match them by reference, and the first armor wrapper call that
        /// sees the same hit clears the marker.
        /// </summary>
        private static HitData reducedHit;
        private static HitData.DamageModifier reducedHitModifier;

        internal static void Initialize(IntegrationPatches harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack"),
                prefix: new HarmonyMethod(typeof(BlockAfterArmor), nameof(ReduceBeforeBlock)) { priority = Priority.First });
            harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                transpiler: new HarmonyMethod(typeof(BlockAfterArmor), nameof(ReduceOnce)));
        }

        private static void ReduceBeforeBlock(Humanoid __instance, HitData hit)
        {
            if (!(__instance is Player player)) return;
            BlockedHits.ConvertBeforeBlock(player, hit);
            // Only players are reduced here. Resistance, chosen by the hit's weak spot, and body
            // armor are applied before the block step sees the damage. The out modifier is kept so
            // the damage RPC can report it later.
            hit.ApplyResistance(player.GetDamageModifiers(WeakSpotOf(player, hit.m_weakSpot)), out reducedHitModifier);
            hit.ApplyArmor(player.GetBodyArmor());
            reducedHit = hit;
        }

        private static void ApplyResistance(HitData hit, HitData.DamageModifiers modifiers, out HitData.DamageModifier significantModifier)
        {
            // This replaces HitData.ApplyResistance in the damage RPC. For the already reduced hit
            // it only hands back the stored modifier; every other hit is resisted as usual.
            if (hit == reducedHit)
            {
                significantModifier = reducedHitModifier;
                return;
            }
            hit.ApplyResistance(modifiers, out significantModifier);
        }

        private static void ApplyArmor(HitData hit, float armor)
        {
            // Armor is skipped once for the reduced hit and the marker is cleared, so a later
            // armor call or another hit gets armor normally.
            if (hit == reducedHit)
            {
                reducedHit = null;
                return;
            }
            hit.ApplyArmor(armor);
        }

        private static IEnumerable<CodeInstruction> ReduceOnce(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var block = AccessTools.Method(typeof(Character), "BlockAttack");
            var resistance = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance),
                new[] { typeof(HitData.DamageModifiers), typeof(HitData.DamageModifier).MakeByRefType() });
            var armor = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor), new[] { typeof(float) });
            int blockAt = code.FindIndex(instruction => instruction.Calls(block));
            var resistances = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(resistance)).ToList();
            var armors = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(armor)).ToList();
            // The rewrite depends on this order: the block, then one resistance call, then armor.
            // If the count or order differs, patching throws instead of rerouting the wrong calls.
            if (blockAt < 0 || resistances.Count != 1 || armors.Count != 2 || resistances[0] < blockAt || armors[0] < resistances[0])
                throw new InvalidOperationException("Valheim's hit order changed; expected the block before one resistance and two armor steps.");
            // An instance call can become a static call here because the HitData receiver is
            // already on the stack as the first argument. The original arguments follow it,
            // matching the wrappers' parameters.
            code[resistances[0]].opcode = OpCodes.Call;
            code[resistances[0]].operand = AccessTools.Method(typeof(BlockAfterArmor), nameof(ApplyResistance));
            foreach (int index in armors)
            {
                code[index].opcode = OpCodes.Call;
                code[index].operand = AccessTools.Method(typeof(BlockAfterArmor), nameof(ApplyArmor));
            }
            return code;
        }

        private static readonly Func<Character, short, WeakSpot> WeakSpotOf = AccessTools.MethodDelegate<Func<Character, short, WeakSpot>>(
            AccessTools.Method(typeof(Character), "GetWeakSpot"), null, true);
    }

    [HarmonyPatch]
    internal static class BlockedHits
    {
        internal static bool WillBlock(Character character, HitData hit)
        {
            // The block outcome is predicted from the hit and the humanoid. A dot product of zero
            // or less means the hit travels against the facing, head-on or side-on, and
            // GetCurrentBlocker must return an item.
            return character is Humanoid humanoid && hit.m_blockable && humanoid.IsBlocking() &&
                Vector3.Dot(hit.m_dir, humanoid.transform.forward) <= 0f && CurrentBlocker(humanoid) != null;
        }

        [HarmonyPatch(typeof(IncomingPhysicalConversion), "ModifyIncoming")]
        [HarmonyPrefix]
        private static bool GeneralConversionOnly(bool IsBlocked)
        {
            // Harmony fills IsBlocked from the original parameter of that name. Blocked hits skip
            // the general conversion there because ConvertBeforeBlock converts them.
            return !IsBlocked;
        }

        internal static void ConvertBeforeBlock(Player player, HitData hit)
        {
            if (player != Player.m_localPlayer || !WillBlock(player, hit)) return;
            float fire = player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToFireOnBlock, 0.01f, null);
            float frost = player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToFrostOnBlock, 0.01f, null);
            float poison = player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToPoisonOnBlock, 0.01f, null);
            float lightning = player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToLightningOnBlock, 0.01f, null);
            float total = fire + frost + poison + lightning;
            float physical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (total <= 0f || physical <= 0f) return;

            // What the general conversions leave of the physical damage.
            float remaining = 1f - player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToFire, 0.01f, null)
                - player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToFrost, 0.01f, null)
                - player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToPoison, 0.01f, null)
                - player.GetTotalActiveMagicEffectValue(MagicEffectType.PhysToLightning, 0.01f, null);
            if (remaining <= 0f) return;

            // The on-block fractions are rescaled against the physical part that general
            // conversions leave. With general conversions of 20% (remaining 0.8) and on-block ones
            // totalling 40%, share is 0.5, capped at 1.
            float share = Mathf.Min(1f, total / remaining);
            float physicalBonus = player.GetTotalActiveMagicEffectValue(MagicEffectType.AddPhysicalResistancePercentage, 0.01f, null);
            float Unreduced(float damage, string effect)
            {
                float unresisted = Unresisted(player, effect, physicalBonus);
                return unresisted > 0f ? damage / unresisted : 0f;
            }
            // Each physical type is divided by its Unresisted factor, counting 0 when that factor
            // is zero or less. The moved share is split across elements by weight. Example: slash
            // 50 with factor 0.5 is 100; share 0.5 with fire 0.3 and frost 0.1 gives scale 125, so
            // fire gets 37.5 and frost 12.5 before their own factors, and slash drops to 25.
            float scale = (Unreduced(hit.m_damage.m_blunt, MagicEffectType.AddBluntResistancePercentage)
                + Unreduced(hit.m_damage.m_slash, MagicEffectType.AddSlashingResistancePercentage)
                + Unreduced(hit.m_damage.m_pierce, MagicEffectType.AddPiercingResistancePercentage)) * share / total;
            float elementalBonus = player.GetTotalActiveMagicEffectValue(MagicEffectType.AddElementalResistancePercentage, 0.01f, null);
            hit.m_damage.m_fire += scale * fire * Unresisted(player, MagicEffectType.AddFireResistancePercentage, elementalBonus);
            hit.m_damage.m_frost += scale * frost * Unresisted(player, MagicEffectType.AddFrostResistancePercentage, elementalBonus);
            hit.m_damage.m_poison += scale * poison * Unresisted(player, MagicEffectType.AddPoisonResistancePercentage, elementalBonus);
            hit.m_damage.m_lightning += scale * lightning * Unresisted(player, MagicEffectType.AddLightningResistancePercentage, elementalBonus);
            hit.m_damage.m_blunt *= 1f - share;
            hit.m_damage.m_slash *= 1f - share;
            hit.m_damage.m_pierce *= 1f - share;
        }

        internal static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"), null, true);
        private static readonly Func<Player, string, float, float> Unresisted = AccessTools.MethodDelegate<Func<Player, string, float, float>>(
            AccessTools.Method(typeof(ModifyResistance), "GetCappedResistanceValue"), null, true);

        [HarmonyPatch(typeof(AvoidDamageTaken_Character_RPC_Damage_Patch), "ShouldTakeDamage")]
        private static class NoFeintWhileBlocking
        {
            private static bool Prefix(Character __0, HitData hit, ref bool __result)
            {
                // For a hit predicted to be blocked while HaveStamina(0f) holds, ShouldTakeDamage
                // is forced to true and its original is skipped. Damage avoidance therefore never
                // applies to such hits; all other hits go to the original.
                if (hit == null || !WillBlock(__0, hit) || !__0.HaveStamina(0f)) return true;
                __result = true;
                return false;
            }
        }
    }

    internal static class BloodlettingDamageFlash
    {
        /// <summary>
        /// The flag is set only while Pay runs a bloodletting payment for the local player.
        /// DamageFlash reads it inside that UseHealth call, and the finally clears it even if
        /// UseHealth throws.
        /// </summary>
        private static bool paying;

        private static void Pay(Character character, float health, Attack attack)
        {
            paying = character is Player player && player == Player.m_localPlayer && HasBloodlust(player, attack.GetWeapon(), attack);
            try
            {
                character.UseHealth(health);
            }
            finally
            {
                paying = false;
            }
        }

        private static void DamageFlash(Hud hud)
        {
            if (!paying) hud.DamageFlash();
        }

        private static readonly Func<Player, ItemDrop.ItemData, Attack, bool> HasBloodlust = AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, Attack, bool>>(
            AccessTools.Method(typeof(Bloodlust), "HasBloodlust"), null, true);

        [HarmonyPatch(typeof(Character), "UseHealth")]
        private static class Flash
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(typeof(Hud), "DamageFlash")),
                    AccessTools.Method(typeof(BloodlettingDamageFlash), nameof(DamageFlash)), 1, "Valheim's health spending changed; expected one damage flash.");
            }
        }

        [HarmonyPatch(typeof(Attack), "Update")]
        private static class AttackPayment
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = instructions.ToList();
                var payments = Enumerable.Range(0, code.Count)
                    .Where(index => code[index].Calls(AccessTools.Method(typeof(Character), "UseHealth"))).ToList();
                if (payments.Count != 1)
                    throw new InvalidOperationException("Valheim's Attack.Update changed; expected one health payment.");
                code[payments[0]].opcode = OpCodes.Call;
                code[payments[0]].operand = AccessTools.Method(typeof(BloodlettingDamageFlash), nameof(Pay));
                // Update is an instance method, so argument 0 is the Attack, which becomes Pay's
                // third argument after the character and health already on the stack. Labels move
                // from the call to the new load, so branches that targeted the call still push the
                // Attack first.
                code.Insert(payments[0], new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[payments[0]]));
                return code;
            }
        }
    }
}
