/*
 * Applies liquid resistance only to a player's base walk or run speed, then scales the result back
 * up so bonus speed survives.
 */
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Character), "ApplyLiquidResistance")]
    internal static class PlayerWading
    {
        private static void Prefix(Character __instance, ref float speed, out float __state)
        {
            __state = 1f;
            if (!(__instance is Player)) return;
            float vanilla = __instance.IsRunning() ? __instance.m_runSpeed : __instance.m_speed;
            if (vanilla <= 0f || speed <= vanilla) return;
            // For example, a base of 7 and a speed of 8.4 give a ratio of 1.2; resistance acts on
            // 7, and Postfix then multiplies by 1.2.
            __state = speed / vanilla;
            speed = vanilla;
        }

        private static void Postfix(ref float speed, float __state)
        {
            speed *= __state;
        }
    }
}
