/*
 * Tags attacks by a wild Hexen, or by a player using its attack weapon, and scales the damage they
 * deal. Projectile setup marks the projectile locally and in its ZDO. While such a projectile hits
 * or a melee attack runs, the shared attacks counter is raised, and the Damage prefixes on
 * characters and buildings adjust only the outermost hit while it is positive. Finalizers undo
 * both counters even when a method throws.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Limits what a Hexen's bolts, blasts and sweeps do to buildings and tamed creatures.
    internal static class HexenCollateralDamage
    {
        // The share of a Hexen attack's damage that buildings take.
        internal const float BuildingFactor = 0.1f;

        // The share of a Hexen attack's damage that tamed creatures take.
        internal const float TameFactor = 0.25f;

        // Drop prefab names of the Hexen's attack weapons start with this.
        private const string WitchWeapon = "JotunWitch_attack_";

        // A bolt carries this ZDO flag so other games can still recognise a Hexen's shot.
        private const string BoltKey = "valheim.epiclootprogressionfix.hexen-bolt";

        private static readonly int Hexen = "JotunWitch".GetStableHashCode();

        // Projectiles this game set up as a Hexen attack.
        private static readonly ConditionalWeakTable<Projectile, object> Bolts =
            new ConditionalWeakTable<Projectile, object>();
        private static readonly object Marker = new object();

        private static readonly AccessTools.FieldRef<Projectile, ZNetView> ProjectileView =
            AccessTools.FieldRefAccess<Projectile, ZNetView>("m_nview");

        // Hexen attacks in progress, and how deeply Damage calls are nested.
        private static int attacks;
        /// <summary>
        /// Incremented by every Reduce call and decremented by DamageEnded.
        /// </summary>
        private static int depth;

        internal static void Initialize(IntegrationPatches harmony)
        {
            Type type = typeof(HexenCollateralDamage);
            harmony.Patch(AccessTools.Method(typeof(Projectile), "Setup"),
                postfix: new HarmonyMethod(type, nameof(MarkBolt)));
            foreach (MethodInfo method in new[]
                { AccessTools.Method(typeof(Projectile), "DoAOE"), AccessTools.Method(typeof(Projectile), "OnHit") })
            {
                harmony.Patch(method, prefix: new HarmonyMethod(type, nameof(BoltHits)),
                    finalizer: new HarmonyMethod(type, nameof(AttackEnded)));
            }
            harmony.Patch(AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
                prefix: new HarmonyMethod(type, nameof(BlastHits)),
                finalizer: new HarmonyMethod(type, nameof(AttackEnded)));
            foreach (MethodInfo method in new[]
                { AccessTools.Method(typeof(Character), "Damage"), AccessTools.Method(typeof(WearNTear), "Damage") })
            {
                // Priority 0 puts Reduce after other prefixes on Damage, so __runOriginal reflects
                // their decisions.
                harmony.Patch(method, prefix: new HarmonyMethod(type, nameof(Reduce)) { priority = 0 },
                    finalizer: new HarmonyMethod(type, nameof(DamageEnded)));
            }
        }

        internal static bool IsWildHexen(Character character)
        {
            return character && !character.IsPlayer() && !character.IsTamed()
                && GameFields.CharacterView(character)?.GetZDO()?.GetPrefab() == Hexen;
        }

        internal static bool IsWitchWeapon(ItemDrop.ItemData weapon)
        {
            // A null weapon or a missing drop prefab gives false.
            return weapon?.m_dropPrefab && weapon.m_dropPrefab.name.StartsWith(WitchWeapon, StringComparison.Ordinal);
        }

        private static bool IsHexenAttack(Character attacker, ItemDrop.ItemData weapon)
        {
            // A creature carrying a witch weapon counts only if it is the Hexen itself; only
            // players count through the weapon.
            return IsWildHexen(attacker) || attacker is Player && IsWitchWeapon(weapon);
        }

        private static void MarkBolt(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (!IsHexenAttack(owner, item))
            {
                return;
            }
            // Setup may run again on the same projectile, so replace any earlier mark.
            Bolts.Remove(__instance);
            Bolts.Add(__instance, Marker);
            ZNetView view = ProjectileView(__instance);
            // Only the owner writes the flag, so other games recognise the bolt through IsBolt.
            if (view && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(BoltKey, true);
            }
        }

        private static bool IsBolt(Projectile projectile)
        {
            // Checks the local mark first, then the ZDO flag, which covers bolts set up on another
            // game.
            if (Bolts.TryGetValue(projectile, out _))
            {
                return true;
            }
            ZNetView view = ProjectileView(projectile);
            return view && view.IsValid() && view.GetZDO().GetBool(BoltKey);
        }

        private static void BoltHits(Projectile __instance, out bool __state)
        {
            // __state records whether this call raised the counter, so AttackEnded lowers it only
            // for those calls.
            __state = IsBolt(__instance);
            if (__state)
            {
                attacks++;
            }
        }

        // A melee attack reaches Character.Damage without any projectile, so it is marked here.
        private static void BlastHits(Attack __instance, out bool __state)
        {
            __state = IsHexenAttack(GameFields.AttackCharacter(__instance),
                GameFields.AttackWeapon(__instance));
            if (__state)
            {
                attacks++;
            }
        }

        private static Exception AttackEnded(Exception __exception, bool __state)
        {
            // Runs as a finalizer, so the count is restored even when the attack throws.
            if (__state)
            {
                attacks--;
            }
            return __exception;
        }

        private static bool Reduce(object __instance, HitData hit, bool __runOriginal, out bool __state)
        {
            __state = true;
            // Only the outermost Damage call of a nested stack is reduced.
            bool reduce = depth++ == 0;
            if (!__runOriginal || !reduce || attacks <= 0 || hit == null)
            {
                // Falls through with the earlier decision, so a hit another prefix skipped stays
                // skipped.
                return __runOriginal;
            }

            Player player = hit.GetAttacker() as Player;
            if (__instance is WearNTear)
            {
                // Buildings take a tenth regardless of attacker, so 100 damage becomes 10.
                hit.m_damage.Modify(BuildingFactor);
                return true;
            }
            // A player's Hexen weapon follows that player's friendly-fire setting.
            if (player)
            {
                // Returning false skips Damage entirely. Otherwise the player's hit lands at full
                // strength.
                return !SetEffectFriendlyFire.IsSpared(player, __instance as Character);
            }
            // Tamed creatures that are not a player's summon take a reduced share.
            if (__instance is Character creature && !creature.IsPlayer())
            {
                if (!SummonOwnership.IsPlayerSummon(creature) && creature.IsTamed())
                {
                    // Only tamed creatures that are not player summons are reduced, so 100 damage
                    // becomes 25. Wild creatures and summons keep full damage but still lose the
                    // backstab bonus.
                    hit.m_damage.Modify(TameFactor);
                }
                // No backstab bonus on a Hexen attack.
                hit.m_backstabBonus = 1;
            }
            return true;
        }

        private static Exception DamageEnded(Exception __exception, bool __state)
        {
            if (__state)
            {
                depth--;
            }
            return __exception;
        }
    }
}
