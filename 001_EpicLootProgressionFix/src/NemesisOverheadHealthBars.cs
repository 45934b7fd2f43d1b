/*
 * Gives StarLevelSystem's Nemesis minibosses that the game treats as bosses the same overhead
 * health bar that boss bounty targets get. A last-priority postfix on EnemyHud.TestShow hands each
 * shown miniboss boss to BossOverheadHealthBars, which ignores repeats and draws the bar only while
 * the native HUD is up. Without the mod nothing is patched.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class NemesisOverheadHealthBars
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!StarLevelSystem.Installed) return;
        harmony.Patch(AccessTools.Method(typeof(EnemyHud), "TestShow"),
            postfix: new HarmonyMethod(typeof(NemesisOverheadHealthBars), nameof(Register)) { priority = Priority.Last });
    }

    /// <summary>
    /// Runs after the other TestShow postfixes, so only a bar that will really show registers; a
    /// miniboss that is no boss already has its bar overhead.
    /// </summary>
    private static void Register(Character c, bool __result)
    {
        if (__result && c && c.IsBoss() && NemesisMinibosses.Is(c.GetComponent<ZNetView>()?.GetZDO()))
            BossOverheadHealthBars.Add(c);
    }
}
