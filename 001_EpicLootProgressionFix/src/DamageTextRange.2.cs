/*
 * Lets the local player's own damage numbers use their own display range. DamageSource records the
 * attacking player's ID in damagePlayer while a damage method runs. SendSource swaps ShowText's
 * player-flag write for WriteSource, which adds that ID to the outgoing packet. On receipt,
 * ReceiveSource reads the ID ahead of the stock handler, picks OwnDamageTextDistance when it
 * matches the local player, and restores the distance afterwards. The Awake postfix applies the
 * general distance and keeps it updated when the setting changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Damage-text packets carry the attacking player's ID, so the local player's own damage numbers can use a
// separate display range.
[HarmonyPatch(typeof(DamageText), nameof(DamageText.Awake))]
internal static class DamageTextRange
{
    /// <summary>
    /// Player ID of the attacker in the damage call now running, or 0 outside one.
    /// </summary>
    private static long damagePlayer;

    private static void Postfix(DamageText __instance)
    {
        __instance.m_maxTextDistance = Plugin.DamageTextDistance.Value;
        // Unsubscribing first leaves at most one handler, however often Awake runs.
        Plugin.DamageTextDistance.SettingChanged -= Apply;
        Plugin.DamageTextDistance.SettingChanged += Apply;
    }

    private static void Apply(object? sender, System.EventArgs arguments)
    {
        if (DamageText.instance != null)
            DamageText.instance.m_maxTextDistance = Plugin.DamageTextDistance.Value;
    }

    /// <summary>
    /// Relies on enum order: every type up to Immune, plus Bonus, counts as damage.
    /// </summary>
    private static bool IsDamage(DamageText.TextType type) => type <= DamageText.TextType.Immune || type == DamageText.TextType.Bonus;

    /// <summary>
    /// Takes the place of the packet's single bool write, appending the ID after the flag;
    /// non-damage texts carry 0.
    /// </summary>
    private static void WriteSource(ZPackage package, bool player, DamageText.TextType type)
    {
        package.Write(player);
        package.Write(IsDamage(type) ? damagePlayer : 0);
    }

    [HarmonyPatch]
    private static class DamageSource
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { nameof(Character.Damage), "RPC_Damage", "ApplyDamage" })
                yield return AccessTools.Method(typeof(Character), name)!;
            foreach (Type type in new[] { typeof(Destructible), typeof(WearNTear), typeof(TreeBase), typeof(TreeLog) })
                yield return AccessTools.Method(type, "RPC_Damage")!;
            yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.RPC_Hit))!;
            yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.DamageArea))!;
        }

        /// <summary>
        /// Runs before other prefixes so the ID is set before anything inside the call shows text.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(object __instance, HitData? hit, out long __state)
        {
            __state = damagePlayer;
            // The attacker's player ID comes from its ZDO; a missing hit, attacker or ZDO gives 0.
            damagePlayer = hit is not null && !hit.m_attacker.IsNone() && ZDOMan.instance?.GetZDO(hit.m_attacker) is { } attacker
                ? attacker.GetLong(ZDOVars.s_playerID)
                : 0;
            // Poison and burning packets omit their originating ZDO.
            if (damagePlayer == 0 && __instance is Character damageTarget && hit is not null
                && (hit.m_hitType == HitData.HitType.Poisoned || hit.m_hitType == HitData.HitType.Burning))
                damagePlayer = CorpseRotKillCredit.PeriodicDamagePlayer(damageTarget);
        }

        /// <summary>
        /// Restoring the saved ID keeps nested damage calls from leaking an inner attacker to the
        /// outer call.
        /// </summary>
        private static void Finalizer(long __state) => damagePlayer = __state;
    }

    [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText), typeof(DamageText.TextType), typeof(Vector3), typeof(string), typeof(bool))]
    private static class SendSource
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var write = AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(bool) });
            int place = code.FindIndex(instruction => instruction.Calls(write));
            // ShowText writes exactly one bool, the player flag; refuse any other packet layout.
            if (place < 0 || code.FindLastIndex(instruction => instruction.Calls(write)) != place)
                throw new InvalidOperationException("Valheim's damage text packet changed; expected one player flag.");
            // The bool write becomes a static call taking the package, the flag and the text type.
            code[place].opcode = OpCodes.Call;
            code[place].operand = AccessTools.Method(typeof(DamageTextRange), nameof(WriteSource));
            // Loads ShowText's TextType argument just before the call; moving the labels keeps
            // jumps landing ahead of this new argument.
            code.Insert(place, new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(code[place]));
            return code;
        }
    }

    [HarmonyPatch(typeof(DamageText), nameof(DamageText.RPC_DamageText))]
    private static class ReceiveSource
    {
        private static void Prefix(DamageText __instance, ZPackage pkg, out float __state)
        {
            __state = __instance.m_maxTextDistance;
            if (Utils.GetMainCamera() == null || Hud.IsUserHidden())
                return;

            // Peeks by reading fields in the order ShowText writes them, then restoring the
            // position in finally so the stock handler reads from the start.
            int position = pkg.GetPos();
            long shown;
            DamageText.TextType type;
            try
            {
                type = (DamageText.TextType)pkg.ReadInt();
                pkg.ReadVector3();
                pkg.ReadString();
                pkg.ReadBool();
                // The ID is read only when exactly eight bytes remain, so packets without it give
                // 0 and the general range.
                shown = pkg.Size() - pkg.GetPos() == sizeof(long) ? pkg.ReadLong() : 0;
            }
            finally
            {
                pkg.SetPos(position);
            }
            var player = Player.m_localPlayer;
            // Example: local player ID 42 and a damage packet carrying 42 use the own-damage
            // range; an ID of 0 or 7 uses the general range.
            __instance.m_maxTextDistance = IsDamage(type) && shown != 0 && player
                && shown == player.GetPlayerID()
                ? Plugin.OwnDamageTextDistance.Value
                : Plugin.DamageTextDistance.Value;
        }

        /// <summary>
        /// Puts back the distance saved before this packet, including after an early return or an
        /// exception.
        /// </summary>
        private static void Finalizer(DamageText __instance, float __state) => __instance.m_maxTextDistance = __state;
    }
}
