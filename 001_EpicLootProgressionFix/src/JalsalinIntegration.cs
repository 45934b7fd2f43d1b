/*
 * Redirects a mod's home-path getter to a file under the BepInEx root and moves its old
 * config-folder files there as reversible steps. It also records the server's refusal text and
 * appends it to the connection error when the player was kicked, and rescales a ground-slam dive's
 * damage by the wielded weapon. Each class exposes an Initialize that takes the patcher. The first
 * two return early when the mod isn't loaded and throw when its members don't match. Patches share
 * state only through static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Common;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class JalsalinBindingStorage
    {
        private static string bindingPath;

        internal static void Initialize(IntegrationPatches harmony, ManualLogSource logger)
        {
            if (!PluginIds.TryGet(PluginIds.Jalsalin, out PluginInfo jalsalin)) { return; }
            Type home = jalsalin.Instance.GetType().Assembly.GetType("Jalsalin.Home", true);
            MethodInfo target = AccessTools.PropertyGetter(home, "HomePath");
            // A missing, instance or non-string getter aborts setup before anything is patched or
            // moved.
            if (target == null || !target.IsStatic || target.ReturnType != typeof(string))
            { throw new MissingMemberException("Jalsalin binding storage API changed."); }
            string folder = Path.Combine(Paths.BepInExRootPath, "jalsalin-state");
            bool hadFolder = Directory.Exists(folder);
            IntegrationChanges.Defer(() => Directory.CreateDirectory(folder), () =>
            {
                // Rollback removes the folder only if this run created it and it is still empty.
                if (!hadFolder && Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                { Directory.Delete(folder); }
            });
            bindingPath = Path.Combine(folder, "homes.dat");
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(JalsalinBindingStorage), nameof(HomePath)));
            foreach (string name in new[] { "jalsalin-home.txt", "threshold-home.txt", "boon-home.txt" })
            {
                string source = Path.Combine(Paths.ConfigPath, name);
                if (!File.Exists(source)) { continue; }
                // UTC ticks keep backups from repeated runs from overwriting each other.
                string backup = Path.Combine(folder,
                    Path.GetFileNameWithoutExtension(name) + "-" + DateTime.UtcNow.Ticks + ".dat");
                bool copied = false;
                bool moved = false;
                IntegrationChanges.Defer(() =>
                {
                    Directory.CreateDirectory(folder);
                    // Only the first existing source is copied when homes.dat is absent; later
                    // sources are only moved to backups. CreateNew throws rather than overwrite a
                    // file that appeared meanwhile.
                    if (!File.Exists(bindingPath))
                    {
                        using (FileStream input = File.OpenRead(source))
                        using (FileStream output = new FileStream(bindingPath, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None))
                        { copied = true; input.CopyTo(output); }
                    }
                    File.Move(source, backup);
                    moved = true;
                }, () =>
                {
                    // Rollback puts the source back before deleting the copy, so the original data
                    // always survives.
                    if (moved) { File.Move(backup, source); }
                    if (copied) { File.Delete(bindingPath); }
                });
            }
            logger.LogInfo("Jalsalin bindings persist in BepInEx/jalsalin-state/homes.dat outside Gale-managed config.");
        }

        /// <summary>
        /// Returning false skips the original getter, so every caller gets the redirected path.
        /// </summary>
        private static bool HomePath(ref string __result)
        {
            __result = bindingPath;
            return false;
        }
    }

    internal static class JalsalinRefusalReason
    {
        private static string reason;

        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet(PluginIds.Jalsalin, out PluginInfo jalsalin)) { return; }
            Type doorman = jalsalin.Instance.GetType().Assembly.GetType("Jalsalin.Doorman", true);
            MethodInfo source = AccessTools.Method(doorman, "OnRefused", new[] { typeof(ZRpc), typeof(string) });
            if (source == null) { throw new MissingMemberException("Jalsalin's refusal message changed."); }
            harmony.Patch(source, postfix: new HarmonyMethod(typeof(JalsalinRefusalReason), nameof(Record)));
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError)),
                postfix: new HarmonyMethod(typeof(JalsalinRefusalReason), nameof(Show)) { priority = Priority.Last });
        }

        private static void Record(string why) => reason = why;

        private static void Show(ZNet.ConnectionStatus statusOverride, TMP_Text ___m_connectionFailedError)
        {
            // None means no override was passed, so the current status is used.
            ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None
                ? ZNet.GetConnectionStatus() : statusOverride;
            if (status != ZNet.ConnectionStatus.ErrorKicked || string.IsNullOrEmpty(reason)) { return; }
            ConnectionFailureDetails.Append(___m_connectionFailedError, reason, false);
            // Clearing the reason keeps a stale refusal from showing on a later, unrelated kick.
            reason = null;
        }
    }

    internal static class EarthshakerWeaponDamage
    {
        internal static void Initialize(IntegrationPatches harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Earthshaker), nameof(Earthshaker.StartDive)),
                prefix: new HarmonyMethod(typeof(EarthshakerWeaponDamage), nameof(ScaleWithWeapon)));
        }

        private static void ScaleWithWeapon(Player __0, ref float __1)
        {
            ItemDrop.ItemData weapon = __0.GetCurrentWeapon();
            // With no weapon equipped, the dive deals no damage.
            if (weapon == null) { __1 = 0f; return; }
            HitData.DamageTypes damage = weapon.GetDamage();
            // Chop and pickaxe damage are excluded, so tool damage doesn't inflate the slam. With
            // a percentage of 50 and weapon damage of 80, the result is 40 times the random skill
            // factor.
            float weaponDamage = damage.GetTotalDamage() - damage.m_chop - damage.m_pickaxe;
            __1 = __1 / 100f * weaponDamage * __0.GetRandomSkillFactor(weapon.m_shared.m_skillType);
        }
    }
}
