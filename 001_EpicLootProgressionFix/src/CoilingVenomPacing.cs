/*
 * A prefix on AddPoisonDamage reads the Armed flag of the target's CoiledVenom component into
 * Harmony state. The postfix reshapes the poison status only when that flag was set and the
 * effect's time is still zero. It reads and writes the status's private timer and damage per hit
 * through field refs.
 */
using System;
using AccessTools = HarmonyLib.AccessTools;
using HarmonyLib;

namespace EpicLootProgressionFix;

// When Coiling Venom's poison has just (re)started a poison instance, the instance is
// spread over three beats of one damage interval each, keeping the time already
// elapsed in the current beat.
internal static class CoilingVenomPacing
{
    private static readonly AccessTools.FieldRef<SE_Poison, float> DamagePerHit = AccessTools.FieldRefAccess<SE_Poison, float>("m_damagePerHit");
    private static readonly AccessTools.FieldRef<SE_Poison, float> Timer = AccessTools.FieldRefAccess<SE_Poison, float>("m_timer");
    private const int Ticks = 3;
    private static Type venom;
    private static System.Reflection.FieldInfo armed;

    internal static void Initialize(IntegrationPatches harmony)
    {
        // A missing type or field throws at startup.
        venom = AccessTools.TypeByName("EpicLoot.MagicItemEffects.CoiledVenom") ?? throw new MissingMemberException("EpicLoot.MagicItemEffects.CoiledVenom");
        armed = AccessTools.Field(venom, "Armed") ?? throw new MissingFieldException(venom.FullName, "Armed");
        harmony.Patch(
            AccessTools.Method(typeof(Character), nameof(Character.AddPoisonDamage)),
            prefix: new HarmonyMethod(typeof(CoilingVenomPacing), nameof(ReadArmed)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(CoilingVenomPacing), nameof(Pace))
        );
    }

    /// <summary>
    /// Read in the prefix so that the postfix sees the flag as it was before the call.
    /// </summary>
    private static void ReadArmed(Character __instance, out bool __state)
    {
        UnityEngine.Component component = __instance.GetComponent(venom);
        __state = component && (bool)armed.GetValue(component);
    }

    private static void Pace(Character __instance, bool __state)
    {
        // Skips when the flag was off, when there is no poison status, or when its time is not
        // zero.
        if (!__state || __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison) is not SE_Poison instance || GameFields.EffectTime(instance) != 0f) return;
        // Elapsed time in the current beat is kept but capped at one interval.
        float elapsed = UnityEngine.Mathf.Clamp(Timer(instance), 0f, instance.m_damageInterval);
        // Example: with an interval of 1 and 0.4 elapsed, the lifetime becomes 0.4 + 2.5 = 2.9.
        instance.m_ttl = elapsed + (Ticks - 0.5f) * instance.m_damageInterval;
        // The remaining poison is split evenly, so 30 left gives 10 per hit.
        DamagePerHit(instance) = GameFields.PoisonLeft(instance) / Ticks;
        Timer(instance) = elapsed;
    }
}
