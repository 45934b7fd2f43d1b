/*
 * Refuses enchantments that could have no effect on the chosen item, using one applicability check
 * shared by three Harmony patches. DeadReason inspects the item's type, damage, attacks and build
 * pieces, plus the magic item being built, and returns a reason string or null. Etch nulls a rune
 * etch result when an effect it changed has nothing to act on. EtchableRunes replays the etch for
 * every offered rune and removes those whose result comes back null. NamedTemplates filters the
 * unique and set-piece templates a named legendary may roll, through DeadGuarantee, which runs
 * DeadReason over a probe item holding every guaranteed effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.LegendarySystem;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Refuses enchantments that have nothing on the item to act on.
    ///
    /// A rune etch whose changed effect could not act on the item is refused, and runes that would
    /// give such a result are left out of the etching menu. The same applicability check decides
    /// which templates a named legendary may roll: a unique or set-piece template whose guaranteed
    /// effect could not act on the base item is dropped.
    /// </summary>
    [HarmonyPatch]
    internal static class EnchantmentApplicability
    {
        /// <summary>
        /// Set only while KeepingOccupants runs its check, so CheckingOccupants tells whether such
        /// a check is in progress.
        /// </summary>
        private static bool checkingOccupants;
        /// <summary>
        /// Bound to the private BuildRuneEtchResult so EtchableRunes can work out the etch result
        /// of each offered rune without going through the UI.
        /// </summary>
        private static readonly Func<ItemDrop.ItemData, ItemDrop.ItemData, int, MagicItem> EtchResult =
            AccessTools.MethodDelegate<Func<ItemDrop.ItemData, ItemDrop.ItemData, int, MagicItem>>(
                AccessTools.Method(typeof(EnchantingUIController), "BuildRuneEtchResult"));

        /// <summary>Effects that act on the item's own weapon damage.</summary>
        private static readonly HashSet<string> WeaponDamage = new HashSet<string>
        {
            MagicEffectType.ModifyDamage,
            MagicEffectType.ModifyDamageLowHealth,
            MagicEffectType.ModifyPhysicalDamage,
            MagicEffectType.ModifyElementalDamage,
            MagicEffectType.AddBluntDamage,
            MagicEffectType.AddSlashingDamage,
            MagicEffectType.AddPiercingDamage,
            MagicEffectType.AddFireDamage,
            MagicEffectType.AddFrostDamage,
            MagicEffectType.AddLightningDamage,
            MagicEffectType.AddPoisonDamage,
            MagicEffectType.AddSpiritDamage,
            MagicEffectType.IncreaseDamageDuringDaytime,
            MagicEffectType.IncreaseDamageDuringNighttime,
            MagicEffectType.DamageBonusFromPlayerWeight,
            MagicEffectType.DamageIncreaseFromMovementPenalty,
        };

        /// <summary>
        /// Effects that act through blocking and parrying. DeadReason refuses these only on build
        /// tools.
        /// </summary>
        private static readonly HashSet<string> Blocking = new HashSet<string>
        {
            MagicEffectType.ModifyBlockStaminaUse,
            MagicEffectType.ModifyBlockPower,
            MagicEffectType.ModifyBlockPowerLowHealth,
            MagicEffectType.ModifyBlockForce,
            MagicEffectType.ModifyParry,
            MagicEffectType.ModifyParryLowHealth,
            MagicEffectType.ModifyParryWindow,
            MagicEffectType.PhysToFireOnBlock,
            MagicEffectType.PhysToFrostOnBlock,
            MagicEffectType.PhysToPoisonOnBlock,
            MagicEffectType.PhysToLightningOnBlock,
            MagicEffectType.LifeGainOnBlock,
            MagicEffectType.StaminaGainOnBlock,
            MagicEffectType.EitrGainOnBlock,
            MagicEffectType.Warding,
            MagicEffectType.ElementalWarding,
            MagicEffectType.LuckyBlock,
            MagicEffectType.StaggerOnBlock,
            MagicEffectType.KineticQuake,
            MagicEffectType.BurdenedBlock,
            MagicEffectType.AnchoredBlock,
            MagicEffectType.BloodBaseBlock,
            MagicEffectType.BloodStaggerBlock,
            MagicEffectType.DayBlocker,
            MagicEffectType.NightBlocker,
            MagicEffectType.BlockAsWoodCuttingAndPickaxes,
        };

        /// <summary>
        /// Hit triggers other than weapon damage.
        /// </summary>
        private static readonly HashSet<string> Hits = new HashSet<string>
        {
            MagicEffectType.EitrLeech,
            MagicEffectType.ChanceDoubleDamage,
            MagicEffectType.LifeGainOnHit,
            MagicEffectType.HealthGainPerXDamageDone,
        };

        /// <summary>
        /// If the magic item already carries one of these, EitrImbueAttack counts it as having
        /// physical damage even when the base item has none.
        /// </summary>
        private static readonly string[] AddsPhysical =
        {
            MagicEffectType.AddBluntDamage,
            MagicEffectType.AddSlashingDamage,
            MagicEffectType.AddPiercingDamage,
        };

        /// <summary>Skills whose hits chain lightning flows through.</summary>
        private static readonly HashSet<Skills.SkillType> ChainSkills = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords,
            Skills.SkillType.Clubs,
            Skills.SkillType.Knives,
            Skills.SkillType.Unarmed,
            Skills.SkillType.Axes,
            Skills.SkillType.Polearms,
            Skills.SkillType.Spears,
            Skills.SkillType.Bows,
            Skills.SkillType.Crossbows,
            Skills.SkillType.ElementalMagic,
            Skills.SkillType.BloodMagic,
        };

        /// <summary>Melee skills.</summary>
        private static readonly HashSet<Skills.SkillType> MeleeSkills = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords,
            Skills.SkillType.Knives,
            Skills.SkillType.Clubs,
            Skills.SkillType.Polearms,
            Skills.SkillType.Spears,
            Skills.SkillType.Axes,
            Skills.SkillType.Unarmed,
        };

        /// <summary>
        /// Every effect DeadReason judges. Any other effect type passes at once. WeaponDamage,
        /// Blocking and Hits are checked by set membership, and each effect listed here by name has
        /// its own branch.
        /// </summary>
        private static readonly HashSet<string> Covered = new HashSet<string>(
            WeaponDamage.Concat(Blocking).Concat(Hits).Concat(new[]
            {
                MagicEffectType.ModifyProjectileSpeed,
                MagicEffectType.OffSetAttack,
                MagicEffectType.ChainLightning,
                MagicEffectType.ModifyAttackEitrUse,
                MagicEffectType.Indestructible,
                MagicEffectType.RecallWeapon,
                MagicEffectType.Apportation,
                MagicEffectType.CloseQuarter,
                MagicEffectType.ModifyDrawStaminaUse,
                MagicEffectType.ModifyAttackStaminaUse,
                MagicEffectType.IncreaseHarvestDamage,
                MagicEffectType.IncreaseMeleeSkills,
                MagicEffectType.ModifyAttackHealthUse,
                MagicEffectType.FrostDamageAOE,
                MagicEffectType.ModifySummonDamage,
                MagicEffectType.ModifySummonHealth,
                MagicEffectType.ModifyAttackSpeed,
                MagicEffectType.ModifyAttackSpeedLowHealth,
                MagicEffectType.Executioner,
                MagicEffectType.EitrImbueAttack,
            }));

        /// <returns>why the effect has nothing to act on, or <c>null</c> if a number could answer for it</returns>
        internal static string DeadReason(ItemDrop.ItemData item, MagicItem magic, string effectType)
        {
            // An effect outside Covered is never refused, so a new effect type is allowed unless
            // it is added here and given a branch.
            if (!Covered.Contains(effectType))
            {
                return null;
            }

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            // Only these four item types count as weapons. Shields, armour and tools fall outside
            // and pass most weapon-only checks.
            bool weapon = type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                       || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                       || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                       || type == ItemDrop.ItemData.ItemType.Bow;
            bool torch = type == ItemDrop.ItemData.ItemType.Torch;
            // An item counts as a build tool if it has a build-piece table at all, whatever its
            // item type.
            bool tool = shared.m_buildPieces != null;
            bool wielded = weapon || torch || tool;

            bool hasAmmo = !string.IsNullOrEmpty(shared.m_ammoType);
            // An attack with no animation is treated as no attack, so an empty secondary attack
            // adds nothing to the Any checks below.
            List<Attack> attacks = new[] { shared.m_attack, shared.m_secondaryAttack }
                .Where(attack => attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation)).ToList();
            // Ammo counts as hitting because the damage then comes from the ammo, even when the
            // item's own totals are zero.
            bool hits = Total(shared.m_damages) > 0f || Total(shared.m_damagesPerLevel) > 0f || hasAmmo;
            // Unity object truthiness: there must be a projectile prefab, and that prefab must
            // carry a Projectile component.
            bool launches = attacks.Any(attack => attack.m_attackProjectile && attack.m_attackProjectile.GetComponent<Projectile>());
            // False only for a weapon with no damage, no ammo and no projectile. Example: a
            // one-handed weapon whose base and per-level damage total 0 has defensive false, so
            // Executioner is refused on it.
            bool defensive = !weapon || hits || launches;

            if (effectType == MagicEffectType.ModifyProjectileSpeed)
            {
                // Only a weapon can fail here. Ammo, a launched projectile, or a Throwable effect
                // that is present or allowed by the requirements all save it.
                return weapon && !hasAmmo && !launches && !Throwable(item, magic) ? "it launches no projectile" : null;
            }
            if (WeaponDamage.Contains(effectType))
            {
                // Build tools are always refused. Otherwise only a weapon or torch with no damage
                // and no ammo is refused, so a shield passes.
                return !tool ? (weapon || torch) && !hits ? "it deals no weapon damage" : null : "a build tool never attacks";
            }
            if (effectType == MagicEffectType.OffSetAttack)
            {
                // m_attackChainLevels must be at least 3 on some attack. A two-strike combo on a
                // weapon is refused, and non-weapons pass.
                return !tool ? weapon && !attacks.Any(attack => attack.m_attackChainLevels >= 3) ? "no attack reaches a third combo strike" : null : "a build tool never attacks";
            }
            if (effectType == MagicEffectType.ChainLightning)
            {
                // The skill test runs first and applies to every item type, so a shield whose
                // skill is not in ChainSkills is refused even though it is defensive.
                return !ChainSkills.Contains(shared.m_skillType) ? "its hits use a skill chain lightning ignores" : defensive ? null : "it never hits anything itself";
            }
            if (effectType == MagicEffectType.Executioner)
            {
                return defensive ? null : "it deals no damage of its own";
            }
            if (effectType == MagicEffectType.EitrImbueAttack)
            {
                // Physical damage counts from base plus per-level blunt, slash and pierce, from
                // ammo, or from an AddsPhysical effect on the same result. An etch that adds
                // slashing damage therefore keeps EitrImbueAttack applicable.
                return !tool ? (weapon || torch) && !hasAmmo && !(Physical(shared.m_damages) + Physical(shared.m_damagesPerLevel) > 0f)
                                && !AddsPhysical.Any(added => magic.HasEffect(added)) ? "it deals no physical damage" : null : "a build tool never hits";
            }
            if (effectType == MagicEffectType.ModifyAttackSpeed || effectType == MagicEffectType.ModifyAttackSpeedLowHealth)
            {
                // Attack speed is refused only on build tools. Every other item passes.
                return tool ? "a build tool never attacks" : null;
            }
            if (effectType == MagicEffectType.ModifyAttackEitrUse)
            {
                // Non-wielded items pass. A wielded item needs an attack that drains eitr on swing
                // or reload, a bow draw, or the spellsword check to succeed.
                return !wielded ? null
                    : attacks.Any(attack => attack.m_attackEitr > 0f || attack.m_bowDraw || (attack.m_requiresReload && attack.m_reloadEitrDrain > 0f))
                    || SpellbladeMagicSwords.IsSpellswordOnceMagic(item) ? null : "its attacks cost no eitr";
            }
            if (effectType == MagicEffectType.Indestructible)
            {
                // Applicability rests entirely on whether the item originally used durability.
                return MagicItemEffects.Indestructible.OriginallyUsesDurability(item) ? null : "it never wears out";
            }
            if (effectType == MagicEffectType.RecallWeapon || effectType == MagicEffectType.Apportation)
            {
                // Any item type is checked. It passes only with an attack whose projectile
                // respawns the item on hit, or with Throwable present or allowed.
                return !attacks.Any(attack => attack.m_attackProjectile && (attack.m_attackProjectile.GetComponent<Projectile>()?.m_respawnItemOnHit ?? false))
                    && !Throwable(item, magic) ? "it never throws itself" : null;
            }
            if (effectType == MagicEffectType.CloseQuarter)
            {
                // Ammo saves an item with no attack force, because pushback can then come from the
                // ammo.
                return shared.m_attackForce <= 0f && !hasAmmo ? "its hits push nothing back" : null;
            }
            if (Blocking.Contains(effectType))
            {
                return !tool ? null : "a build tool cannot block";
            }
            if (Hits.Contains(effectType))
            {
                return !tool ? null : "a build tool never hits";
            }
            if (effectType == MagicEffectType.ModifyDrawStaminaUse)
            {
                // Reads the primary attack's draw drain only. The secondary attack is not
                // consulted.
                return shared.m_attack.m_drawStaminaDrain > 0f ? null : "it has no bow draw";
            }
            if (effectType == MagicEffectType.ModifyAttackStaminaUse)
            {
                // Build tools are refused and non-wielded items pass. A wielded item needs at
                // least one attack with a stamina cost above 0.
                return !tool ? wielded
                    ? attacks.Any(attack => attack.m_attackStamina > 0f) ? null : "its attacks cost no stamina"
                    : null : "a build tool never attacks";
            }
            if (effectType == MagicEffectType.IncreaseHarvestDamage)
            {
                // Passes anything that is neither wielded nor of item type Tool. Otherwise chop or
                // pickaxe must be positive, base plus per level; for example, a wielded item with
                // chop 0 and pickaxe 0 is refused.
                return !(wielded || type == ItemDrop.ItemData.ItemType.Tool)
                    || shared.m_damages.m_chop + shared.m_damagesPerLevel.m_chop > 0f
                    || shared.m_damages.m_pickaxe + shared.m_damagesPerLevel.m_pickaxe > 0f ? null : "it deals no chop or pickaxe damage";
            }
            if (effectType == MagicEffectType.IncreaseMeleeSkills)
            {
                // Only a weapon trained by a non-melee skill is refused, for example one using
                // Bows. Torches and shields pass.
                return !tool ? weapon && !MeleeSkills.Contains(shared.m_skillType) ? "it uses no melee skill" : null : "a build tool never attacks";
            }
            if (effectType == MagicEffectType.ModifyAttackHealthUse)
            {
                // A stamina cost also counts when Bloodlust is on the magic item or its
                // requirements would allow it, so such an item is not refused for lacking a health
                // cost.
                return !wielded
                      || attacks.Any(attack => attack.m_attackHealth > 0f || attack.m_attackHealthPercentage > 0f)
                      || (attacks.Any(attack => attack.m_attackStamina > 0f)
                          && (magic.HasEffect(MagicEffectType.Bloodlust) || Allows(item, magic, MagicEffectType.Bloodlust)))
                        ? null : "its attacks cannot cost health";
            }
            if (effectType == MagicEffectType.FrostDamageAOE)
            {
                // A weapon needs both damage or ammo and a horizontal or vertical attack.
                // Non-weapons pass.
                return !tool ? weapon
                    ? hits && attacks.Any(attack => attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical)
                      ? null : "it has no melee swing"
                    : null : "a build tool never attacks";
            }
            if (effectType == MagicEffectType.ModifySummonDamage || effectType == MagicEffectType.ModifySummonHealth)
            {
                // Non-weapons pass. A weapon needs an attack that spawns a summon, or a legendary
                // set whose bonuses include HelsHarvest.
                return !weapon || attacks.Any(Summons) || RaisesThralls(magic) ? null : "it summons nothing these bonuses reach";
            }
            return null;
        }

        /// <returns>the message shown when an effect is refused</returns>
        internal static string Refusal(ItemDrop.ItemData item, string reason)
        {
            // Example output: "No effect on " + the localized item name + ": it launches no
            // projectile."
            return "No effect on " + Localization.instance.Localize(item.m_shared.m_name) + ": " + reason + ".";
        }

        internal static bool CheckingOccupants => checkingOccupants;

        /// <summary>
        /// Runs a check while <see cref="CheckingOccupants"/> is set.
        /// </summary>
        internal static bool KeepingOccupants(Func<bool> check)
        {
            // The flag is cleared in finally, so it is reset even when the check throws.
            checkingOccupants = true;
            try
            {
                return check();
            }
            finally
            {
                checkingOccupants = false;
            }
        }

        private static float Total(HitData.DamageTypes damage)
        {
            // Sums all eleven damage kinds, chop and pickaxe included, so a tool with only chop
            // damage still counts as hitting.
            return damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_chop
                 + damage.m_pickaxe + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        }

        private static float Physical(HitData.DamageTypes damage)
        {
            return damage.m_blunt + damage.m_slash + damage.m_pierce;
        }

        private static bool Allows(ItemDrop.ItemData item, MagicItem magic, string effectType)
        {
            // Requirements are tested against a fresh MagicItem with only the rarity copied, so
            // effects already on the item play no part. An effect type with no definition is never
            // allowed.
            return MagicItemEffectDefinitions.TryGet(effectType, out MagicItemEffectDefinition definition)
                && definition.Requirements.CheckRequirements(item, new MagicItem { Rarity = magic.Rarity }, effectType,
                    false, false, false, true);
        }

        private static bool Throwable(ItemDrop.ItemData item, MagicItem magic)
        {
            return magic.HasEffect(MagicEffectType.Throwable) || Allows(item, magic, MagicEffectType.Throwable);
        }

        private static bool Summons(Attack attack)
        {
            // Unity null test. An attack with no projectile summons nothing.
            if (!attack.m_attackProjectile)
            {
                return false;
            }
            SpawnAbility ability = attack.m_attackProjectile.GetComponent<SpawnAbility>();
            // A prefab qualifies if it is tamed at spawn and levels with BloodMagic or
            // ElementalMagic, or if it is named Troll_Summoned. A missing ability or spawn list
            // yields null, which the == true comparison turns into false.
            return ability?.m_spawnPrefab?.Any(prefab => prefab
                && ((prefab.GetComponent<Tameable>() is { m_startsTamed: true } tameable
                     && (tameable.m_levelUpOwnerSkill == Skills.SkillType.BloodMagic || tameable.m_levelUpOwnerSkill == Skills.SkillType.ElementalMagic))
                    || prefab.name == "Troll_Summoned")) == true;
        }

        private static bool RaisesThralls(MagicItem magic)
        {
            // True only when the item's set has a bonus of type HelsHarvest. An unknown SetID
            // returns false.
            return UniqueLegendaryHelper.TryGetLegendarySetInfo(magic.SetID, out LegendarySetInfo info)
                && info.SetBonuses.Any(bonus => bonus?.Effect?.Type == MagicEffectType.HelsHarvest);
        }

        /// <summary>
        /// The first guaranteed effect of a legendary template that could not act on the item.
        /// </summary>
        /// <returns>why the item would die, or <c>null</c> if every guaranteed effect can answer</returns>
        internal static string DeadGuarantee(ItemDrop.ItemData item, LegendaryInfo template, ItemRarity rarity)
        {
            // A template with no guaranteed list is treated as having none, so DeadGuarantee never
            // drops it.
            List<GuaranteedMagicEffect> guaranteed = template.GuaranteedMagicEffects ?? new List<GuaranteedMagicEffect>();
            // The probe carries every guaranteed effect, the legendary ID and the set ID. This
            // lets checks that read the magic item, such as HasEffect for AddsPhysical or
            // Bloodlust and the set-bonus lookup in RaisesThralls, see the whole template.
            var probe = new MagicItem
            {
                Rarity = rarity,
                LegendaryID = template.ID,
                SetID = UniqueLegendaryHelper.GetSetForLegendaryItem(template),
            };
            probe.Effects.AddRange(guaranteed.Select(effect => new MagicItemEffect(effect.Type)));
            // Returns the first failing effect in list order, prefixed by its type, for example
            // "ChainLightning: it never hits anything itself". It returns null when every effect
            // passes.
            return guaranteed.Select(effect =>
                {
                    string reason = DeadReason(item, probe, effect.Type);
                    return reason == null ? null : effect.Type + ": " + reason;
                }).FirstOrDefault(reason => reason != null);
        }

        /// <summary>
        /// Postfix on both template lists. The parameter names baseItem and rarity must match those
        /// of the target methods for Harmony to bind them.
        /// </summary>
        [HarmonyPatch]
        private static class NamedTemplates
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(UniqueLegendaryHelper), "GetAvailableUniques");
                yield return AccessTools.Method(typeof(UniqueLegendaryHelper), "GetAvailableSetPieces");
            }

            private static void Postfix(ItemDrop.ItemData baseItem, ItemRarity rarity,
                List<LegendaryInfo> __result)
            {
                // Filters the returned list in place, so callers only ever see templates whose
                // guarantees all pass.
                __result.RemoveAll(template => DeadGuarantee(baseItem, template, rarity) != null);
            }
        }

        /// <summary>
        /// Refuses an etch result in which an effect that differs from the item's own has nothing
        /// on the item to act on.
        /// </summary>
        [HarmonyPatch(typeof(EnchantingUIController), "BuildRuneEtchResult")]
        [HarmonyPostfix]
        private static void Etch(ItemDrop.ItemData item, ref MagicItem __result)
        {
            // The item's magic before the etch, used as the baseline for spotting changed effects.
            MagicItem original = item?.GetMagicItem();
            if (__result == null || original == null)
            {
                return;
            }
            // An effect that matches the original at the same index, in both type and value, is
            // skipped, so an effect the item already had never blocks the etch. Example: original
            // [A 5, B 3] and result [A 5, C 2] means only C is checked.
            for (int i = 0; i < __result.Effects.Count; i++)
            {
                MagicItemEffect effect = __result.Effects[i];
                // Changed effects are judged against the whole result, so another effect added by
                // the same etch can make them applicable.
                if ((i < original.Effects.Count && original.Effects[i].EffectType == effect.EffectType
                     && original.Effects[i].EffectValue == effect.EffectValue)
                    || DeadReason(item, __result, effect.EffectType) == null)
                {
                    continue;
                }
                // A null result is how a refusal is reported. EtchableRunes also reads a null as
                // refused.
                __result = null;
                return;
            }
        }

        /// <summary>
        /// Drops runes from the etching menu's offer whose etch result would be refused.
        /// </summary>
        [HarmonyPatch(typeof(EnchantingUIController), "GetApplyableRunesforItem")]
        [HarmonyPostfix]
        private static void EtchableRunes(ItemDrop.ItemData item, string selectedEffect,
            List<InventoryItemListElement> __result)
        {
            // -1 when the item is not magic or no effect has the selected type. That index is
            // passed to the etch builder as given.
            int slot = item.GetMagicItem()?.Effects.FindIndex(effect => effect.EffectType == selectedEffect) ?? -1;
            // Each rune's result is built through the same method that Etch patches, and any rune
            // that yields null is removed from the offer.
            __result.RemoveAll(rune => EtchResult.Invoke(item, rune.GetItem(), slot) == null);
        }
    }
}
