/*
 * Makes EpicLoot's summon health bonus apply when StarLevelSystem recalculates creature health.
 * Initialize first confirms that StarLevelSystem's health method and static force flag have the
 * expected shapes, then wraps that method. Before forces an update for magic summons that carry a
 * bonus, the transpiler keeps the saved maximum in step with the adjusted health, and After
 * restores the flag. ApplyBonus takes over EpicLoot's own summon-health prefix for magic summons.
 * The bonus is kept in the summon's ZDO so that clients without the caster's effects read the same
 * value.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using EpicLoot;
using EpicLoot.MagicItemEffects;

namespace EpicLootProgressionFix
{
    // EpicLoot's summon health bonus under StarLevelSystem's health updates.
    static class SummonHealth
    {
        private static AccessTools.FieldRef<bool> forceUpdate;

        internal static void Initialize(IntegrationPatches patches)
        {
            // Without StarLevelSystem nothing is patched, and EpicLoot's prefix runs unchanged.
            if (!StarLevelSystem.Installed) return;
            var type = StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.Health.HealthModifications", true);
            var method = AccessTools.Method(type, "ApplyHealthModifications", new[] { typeof(Character), StarLevelSystem.CharacterCacheEntry });
            var force = AccessTools.Field(type, "ForceUpdateHealth");
            // Throws instead of patching when the method's return type or the flag's type or
            // staticness no longer match.
            if (method?.ReturnType != typeof(void) || force?.FieldType != typeof(bool) || !force.IsStatic)
                throw new System.InvalidOperationException("StarLevelSystem's creature health update changed.");
            forceUpdate = AccessTools.StaticFieldRefAccess<bool>(force);
            // Before and After bracket the call so the forced flag doesn't outlive it.
            patches.Patch(method,
                new HarmonyMethod(typeof(SummonHealth), nameof(Before)), null,
                new HarmonyMethod(typeof(SummonHealth), nameof(PreserveMissingHealth)),
                new HarmonyMethod(typeof(SummonHealth), nameof(After)));
            patches.Patch(AccessTools.Method(typeof(ModifySummonHealth), nameof(ModifySummonHealth.Prefix)),
                new HarmonyMethod(typeof(SummonHealth), nameof(ApplyBonus)));
        }

        private static void Before(Character __0, out bool __state)
        {
            // The prior value travels to After through __state.
            __state = forceUpdate();
            // Only magic summons with a positive bonus are forced; other creatures keep
            // StarLevelSystem's own decision.
            if (MagicSummon(__0) && Bonus(__0) > 0f) forceUpdate() = true;
        }

        private static void After(bool __state) => forceUpdate() = __state;

        /// <summary>
        /// A stable hash, so every client derives the same ZDO key.
        /// </summary>
        private static readonly int BonusKey = "valheim.epiclootprogressionfix.summon-health-bonus".GetStableHashCode();

        // Local caster first; trolls and other clients use the summon's ZDO.
        private static float Bonus(Character character)
        {
            ZDO summon = GameFields.CharacterView(character).GetZDO();
            // For non-troll summons the local player is treated as the caster: it writes its
            // current bonus to the ZDO, or 0 when the effect is inactive, and returns it. Troll
            // summons, and calls made with no local player, read the stored value, which defaults
            // to 0.
            if (Player.m_localPlayer && !TrollstavSummons.IsTroll(summon))
            {
                float bonus = Player.m_localPlayer.HasActiveMagicEffect(EpicLoot.MagicEffectType.ModifySummonHealth, out float caster, 0.01f) ? caster : 0f;
                summon.Set(BonusKey, bonus);
                return bonus;
            }
            return summon.GetFloat(BonusKey, 0f);
        }

        internal static void Record(Character troll, Player caster)
        {
            // Written when a troll is summoned, because the troll branch of Bonus reads only this
            // stored value.
            GameFields.CharacterView(troll).GetZDO().Set(BonusKey, caster.HasActiveMagicEffect(EpicLoot.MagicEffectType.ModifySummonHealth, out float bonus, 0.01f) ? bonus : 0f);
        }

        private static bool ApplyBonus(Character __0, ref float __1)
        {
            if (!MagicSummon(__0)) return true;
            // Example: health 100 with bonus 0.25 becomes 125. Returning false skips EpicLoot's
            // prefix, so the bonus isn't applied twice.
            __1 *= 1f + Bonus(__0);
            return false;
        }

        private static bool MagicSummon(Character character)
        {
            if (!character) return false;
            var view = GameFields.CharacterView(character);
            // Untamed creatures qualify only as owned, valid troll summons. Tamed ones need a
            // Tameable whose owner skill is Blood Magic or Elemental Magic. The owner check limits
            // the work to one client.
            if (!character.IsTamed()) return view && view.IsValid() && view.IsOwner() && TrollstavSummons.IsTroll(view.GetZDO());
            var tameable = character.GetComponent<Tameable>();
            return view && view.IsValid() && view.IsOwner() && tameable &&
                (tameable.m_levelUpOwnerSkill == Skills.SkillType.BloodMagic ||
                 tameable.m_levelUpOwnerSkill == Skills.SkillType.ElementalMagic);
        }

        // After SetMaxHealth, the saved maximum follows the bonus-adjusted health.
        private static System.Collections.Generic.IEnumerable<CodeInstruction> PreserveMissingHealth(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var setMaximum = AccessTools.Method(typeof(Character), nameof(Character.SetMaxHealth));
            int invalidated = code.FindIndex(instruction => instruction.Calls(setMaximum));
            // Requires exactly one SetMaxHealth call, preceded by a plain local load (an ldloc
            // form, not ldloca), so the store built below targets the same local.
            if (invalidated < 1 || code.Count(instruction => instruction.Calls(setMaximum)) != 1 || !code[invalidated - 1].opcode.Name.StartsWith("ldloc") || code[invalidated - 1].opcode.Name.StartsWith("ldloca"))
                throw new System.InvalidOperationException("StarLevelSystem's saved missing-health calculation changed.");
            var original = code[invalidated - 1];
            var store = new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, original.operand);
            // Matches the store form to the load form; the short forms carry no operand, so only
            // the opcode is switched.
            if (original.opcode == System.Reflection.Emit.OpCodes.Ldloc_0) store.opcode = System.Reflection.Emit.OpCodes.Stloc_0;
            else if (original.opcode == System.Reflection.Emit.OpCodes.Ldloc_1) store.opcode = System.Reflection.Emit.OpCodes.Stloc_1;
            else if (original.opcode == System.Reflection.Emit.OpCodes.Ldloc_2) store.opcode = System.Reflection.Emit.OpCodes.Stloc_2;
            else if (original.opcode == System.Reflection.Emit.OpCodes.Ldloc_3) store.opcode = System.Reflection.Emit.OpCodes.Stloc_3;
            else if (original.opcode == System.Reflection.Emit.OpCodes.Ldloc_S) store.opcode = System.Reflection.Emit.OpCodes.Stloc_S;
            // Right after SetMaxHealth, this reloads the local, passes it with the character to
            // AppliedMaximum and stores the result back, so later code sees the adjusted maximum.
            code.InsertRange(invalidated + 1, new[] {
                new CodeInstruction(original.opcode, original.operand),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(SummonHealth), nameof(AppliedMaximum))),
                store });
            return code;
        }

        private static float AppliedMaximum(float nativeMaximum, Character character)
        {
            // For magic summons, the maximum just set on the character replaces StarLevelSystem's
            // computed value.
            return MagicSummon(character) ? character.GetMaxHealth() : nativeMaximum;
        }
    }
}
