/*
 * When the sailing plugin is loaded, removes its prefix and finalizer from Skills.OnDeath, so
 * death skill loss runs without them. A missing method throws MissingMethodException.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class SailingDeathPenalty
{
    internal static void Initialize(Harmony harmony)
    {
        if (!PluginIds.TryGet("org.bepinex.plugins.sailing", out PluginInfo info)) return;
        Type skill = info.Instance.GetType().Assembly.GetType("SkillManager.Skill", true);
        MethodInfo original = AccessTools.Method(typeof(Skills), nameof(Skills.OnDeath));
        foreach (string name in new[] { "Patch_Skills_OnDeath_Prefix", "Patch_Skills_OnDeath_Finalizer" })
        {
            MethodInfo removed = AccessTools.DeclaredMethod(skill, name)
              ?? throw new MissingMethodException(skill.FullName, name);
            // Unpatch removes only these two methods. Other patches on OnDeath stay.
            harmony.Unpatch(original, removed);
        }
    }
}
