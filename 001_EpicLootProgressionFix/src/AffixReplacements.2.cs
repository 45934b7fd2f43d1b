/*
 * Holds two sets of EpicLoot patches. AffixReplacements redirects the available-effects lookup in
 * four methods to ReplacementEffects or RuneEffects, which know which effect is being replaced and
 * drop candidates that clash with sockets or repeat a valueless effect; PreservesRequirements
 * checks a candidate against the requirements of the item's effects. In AmmoConservationPerArrow,
 * SpendAmmunition rolls conservation per arrow and records the outcome in two static fields.
 * FinishConservation reads those fields in EpicLoot's UseAmmo postfix, skips that postfix for
 * shots it handled, and then clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal
static class AffixReplacements
{
    private static readonly MethodInfo Available = AccessTools.Method(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.GetAvailableEffects));

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(EpicLoot.Crafting.AugmentHelper), nameof(EpicLoot.Crafting.AugmentHelper.GetAvailableAugments));
        yield return AccessTools.Method(typeof(LootRoller), nameof(LootRoller.RollAugmentEffects));
        yield return AccessTools.Method(typeof(EnchantingUIController), "GetAvailableAugmentEffects");
        yield return AccessTools.Method(typeof(EnchantingUIController), "GetApplyableRunesforItem");
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(Available))
            {
                var augmentHelper = __originalMethod.DeclaringType == typeof(EpicLoot.Crafting.AugmentHelper);
                var runeEtch = __originalMethod.Name == "GetApplyableRunesforItem";
                // The extra value is pushed after the original arguments, so it becomes the
                // replacement's last parameter: argument slot 0 with its EffectIndex for
                // AugmentHelper, slot 2 for LootRoller and slot 1 otherwise.
                var itemArgument = new CodeInstruction(augmentHelper ? OpCodes.Ldarg_0 : __originalMethod.DeclaringType == typeof(LootRoller) ? OpCodes.Ldarg_2 : OpCodes.Ldarg_1);
                // Moving the labels makes branches that targeted the call run the inserted load
                // first; left on the call, they would skip it.
                itemArgument.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return itemArgument;
                if (augmentHelper)
                {
                    yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(EpicLoot.Crafting.AugmentHelper.AugmentRecipe), "EffectIndex"));
                }

                // The original arguments stay on the stack, so only the called method changes.
                instruction.operand = AccessTools.Method(typeof(AffixReplacements), runeEtch ? nameof(RuneEffects) : nameof(ReplacementEffects));
                ++replacements;
            }

            yield return instruction;
        }

        // A target with no matching call or with several throws while being patched.
        if (replacements != 1)
        {
            throw new InvalidOperationException($"Expected one replacement effect check in {__originalMethod.Name}");
        }
    }

    private static List<MagicItemEffectDefinition> ReplacementEffects(ItemDrop.ItemData item, MagicItem magicItem, int ignoredIndex, bool lootRoll, bool augmentRoll, bool runeRoll, int selectedIndex)
    {
        // Out-of-range indexes, including -1, mean nothing is selected. The original call's index
        // argument is dropped, and selectedIndex goes to GetAvailableEffects in its place.
        var selectedType = selectedIndex >= 0 && selectedIndex < magicItem.Effects.Count ? magicItem.Effects[selectedIndex].EffectType : null;
        var effects = MagicItemEffectDefinitions.GetAvailableEffects(item, magicItem, selectedIndex, lootRoll, augmentRoll, runeRoll);
        effects.RemoveAll(definition => SocketConflicts.ReplacementConflict(definition.Type, magicItem, selectedIndex) is not null);

        if (selectedType is not null && MagicItemEffectDefinitions.IsValuelessEffect(selectedType))
        {
            // A valueless effect is never offered as its own replacement.
            effects.RemoveAll(definition => definition.Type == selectedType);
        }

        return effects;
    }

    private static List<MagicItemEffectDefinition> RuneEffects(ItemDrop.ItemData item, MagicItem magicItem, int ignoredIndex, bool lootRoll, bool augmentRoll, bool runeRoll, string selectedEffect)
    {
        // FindIndex takes the first effect of that type, or returns -1 when none matches.
        return ReplacementEffects(item, magicItem, ignoredIndex, lootRoll, augmentRoll, runeRoll, magicItem.Effects.FindIndex(effect => effect.EffectType == selectedEffect));
    }

    internal static bool PreservesRequirements(ItemDrop.ItemData item, MagicItem magicItem, MagicItemEffectDefinition candidate)
    {
        var effectTypes = new HashSet<string>(magicItem.Effects.Select(effect => effect.EffectType)) { candidate.Type };
        var attack = item.m_shared.m_attack;
        var secondaryAttack = item.m_shared.m_secondaryAttack;
        // A health cost on either attack, or Bloodlust among the effects including the candidate,
        // counts as using health.
        var itemUsesHealth = attack.m_attackHealth > 0f || secondaryAttack.m_attackHealth > 0f || attack.m_attackHealthPercentage > 0f
            || secondaryAttack.m_attackHealthPercentage > 0f || effectTypes.Contains(MagicEffectType.Bloodlust);
        // Requirements come from the item's effects, the candidate and Enchant-shard socket
        // effects. ToList fixes this list before the next line runs, so effects added from
        // GetSocketedEffects can meet a requirement without being checked as sources.
        var sourceTypes = effectTypes.Concat(magicItem.Sockets.Where(socket => socket?.Effect is not null && socket.ShardType == ShardType.Enchant).Select(socket => socket.Effect.EffectType)).Distinct().ToList();
        effectTypes.UnionWith(magicItem.GetSocketedEffects().Select(effect => effect.EffectType));

        foreach (var type in sourceTypes)
        {
            if (!MagicItemEffectDefinitions.TryGet(type, out var sourceDefinition))
            {
                // Types with no definition impose no requirements.
                continue;
            }
            var requirements = sourceDefinition.Requirements;
            if (requirements.ItemUsesHealthOnAttack.HasValue && requirements.ItemUsesHealthOnAttack.Value != itemUsesHealth)
            {
                return false;
            }

            foreach (var required in requirements.MustHaveEffectTypes)
            {
                // Items using the spear skill pass a Throwable requirement.
                if (required == MagicEffectType.Throwable && item.m_shared.m_skillType == Skills.SkillType.Spears)
                {
                    continue;
                }

                if (!effectTypes.Contains(required))
                {
                    return false;
                }
            }
        }

        return true;
    }
}

internal
static class AmmoConservationPerArrow
{
    private static readonly AccessTools.FieldRef<bool> SkipReload = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(EpicLoot.Magic.MagicItemEffects.AmmoConservation), "skipReload"));
    private static ItemDrop.ItemData? conservedAmmo;
    private static bool conservedLoadedArrow;

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.UseAmmoTranspilerPatch), "CustomRemoveItem")]
    private static class SpendAmmunition
    {
        /// <summary>
        /// Takes over removal only for the local player's inventory when conservation is above
        /// zero; otherwise the original runs. The record is cleared first, so a call that falls
        /// through leaves nothing stale for FinishConservation.
        /// </summary>
        private static bool Prefix(Inventory inventory, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            conservedAmmo = null;
            conservedLoadedArrow = false;
            var player = Player.m_localPlayer;
            if (player == null || !ReferenceEquals(inventory, player.GetInventory()) || item is null)
            {
                return true;
            }

            var conservation = UnityEngine.Mathf.Clamp01(player.GetTotalActiveMagicEffectValue(MagicEffectType.AmmoConservation, 0.01f));
            if (conservation <= 0f)
            {
                return true;
            }

            if (EpicLoot.MagicItemEffects.MultiShot.IsTripleShotActive)
            {
                // A pending multishot multiplies the amount and is consumed by clearing both
                // fields.
                amount *= EpicLoot.MagicItemEffects.MultiShot.ShotProjectiles;
                EpicLoot.MagicItemEffects.MultiShot.IsTripleShotActive = false;
                EpicLoot.MagicItemEffects.MultiShot.ShotProjectiles = 0;
            }

            var count = Math.Min(amount, item.m_stack);
            var keep = 0;
            conservedAmmo = item;
            // Each arrow, up to the stack size, stays with probability conservation; keep counts
            // those that do not stay, and those are removed. At 0.25 and 3 arrows, each arrow has
            // a one-in-four chance to stay. Only the first roll is remembered.
            for (var i = 0; i < count; ++i)
            {
                var retained = UnityEngine.Random.value < conservation;
                if (i == 0)
                {
                    conservedLoadedArrow = retained;
                }

                if (!retained)
                {
                    ++keep;
                }
            }

            // When nothing needs removing, the result is true and the inventory is not touched;
            // returning false skips the original.
            __result = keep == 0 || inventory.RemoveItem(item, keep);
            return false;
        }
    }

    [HarmonyPatch(typeof(EpicLoot.Magic.MagicItemEffects.AmmoConservation.AmmoConservation_Attack_UseAmmo_Patch), "Postfix")]
    private static class FinishConservation
    {
        /// <summary>
        /// Skips EpicLoot's postfix only when the local player's attack uses the ammo item
        /// SpendAmmunition recorded, and clears the record either way.
        /// </summary>
        private static bool Prefix(Attack __0, bool __1, ItemDrop.ItemData __2)
        {
            var player = Player.m_localPlayer;
            var conserved = player != null && ReferenceEquals(GameFields.AttackCharacter(__0), player) && __2 is not null && ReferenceEquals(__2, conservedAmmo);
            // When the bool argument is true and the first arrow was retained, a weapon that needs
            // reloading gets EpicLoot's skipReload flag.
            if (__1 && conserved && conservedLoadedArrow)
            {
                var weapon = __0.GetWeapon();
                if (weapon is not null && weapon.m_shared.m_attack.m_requiresReload)
                {
                    SkipReload() = true;
                }
            }

            conservedAmmo = null;
            conservedLoadedArrow = false;

            return !conserved;
        }
    }
}
