/*
 * Heals the player who summoned a creature whenever that creature damages something. After every
 * Character.Damage, hits by non-player attackers that have a summoner count only their damage
 * minus chop and pickaxe. The local summoner is healed directly. A remote summoner gets a routed
 * RPC to the client owning that player's ZDO. Heal scales the damage by the lifesteal of the
 * summoner's active Blood Magic weapon.
 */
using HarmonyLib;
using UnityEngine;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;

namespace EpicLootProgressionFix
{
    // A summon's hit heals its summoner by the weapon's lifesteal; remote summoners get an RPC.
    static class SummonLifesteal
    {
        private const string HealRpc = "EpicLootProgressionFix_SummonLifesteal";

        internal static void Initialize(IntegrationPatches harmony)
        {
            var self = typeof(SummonLifesteal);
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)), null, new HarmonyMethod(self, nameof(AfterHit)));
            // Registering in the ZRoutedRpc constructor postfix gives every instance the handler.
            harmony.Patch(AccessTools.Constructor(typeof(ZRoutedRpc), new[] { typeof(bool) }), null, new HarmonyMethod(self, nameof(RegisterRpc)));
        }

        private static void RegisterRpc(ZRoutedRpc __instance)
        {
            __instance.Register<long, float>(HealRpc, Receive);
        }

        private static void AfterHit(Character __instance, HitData hit)
        {
            var attacker = hit?.GetAttacker();
            if (!attacker || attacker == __instance || attacker.IsPlayer() || HitSource.IsBonusHit)
                return;
            long summoner = SummonOwnership.SummonerId(attacker);
            // Zero means the attacker has no summoner.
            if (summoner == 0L) return;
            // Example: a total of 50 with 10 chop and 5 pickaxe heals from 35.
            float damage = hit.m_damage.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
            if (damage <= 0f) return;
            var local = Player.m_localPlayer;
            if (local && local.GetPlayerID() == summoner)
            {
                Heal(local, damage);
                return;
            }
            var owner = Player.GetPlayer(summoner);
            var view = (object)owner != null ? GameFields.CharacterView(owner) : null;
            // Receive checks the player ID again, so only the summoner's own client heals.
            if ((object)view != null && view.IsValid())
                ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), HealRpc, summoner, damage);
        }

        private static void Receive(long sender, long summoner, float damage)
        {
            var local = Player.m_localPlayer;
            if (local && local.GetPlayerID() == summoner) Heal(local, damage);
        }

        private static void Heal(Player player, float damage)
        {
            var weapon = MagicEffectsHelper.GetActiveWeapon(player);
            if (weapon?.m_shared.m_skillType != Skills.SkillType.BloodMagic) return;
            float lifesteal = 0f;
            // Sums the lifesteal value that ModifyWithLowHealth's callback reports for this
            // weapon.
            EpicLoot.MagicItemEffects.ModifyWithLowHealth.Apply(player, EpicLoot.MagicEffectType.LifeSteal, effect =>
            {
                lifesteal += MagicEffectsHelper.GetTotalActiveMagicEffectValueForWeapon(player, weapon, effect, 0.01f);
            });
            // Example: 35 damage with a lifesteal of 0.1 heals 3.5.
            if (lifesteal > 0f) player.Heal(damage * lifesteal, true);
        }
    }
}
