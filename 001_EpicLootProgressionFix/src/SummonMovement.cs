/*
 * Lets a companion move at its leader's pace. A postfix on the local player's Update samples how
 * status effects scale walk and run speed, at most every 0.25 seconds, and writes both multipliers
 * to the player's ZDO. Multiplier reads them back through a companion's leader. A transpiler on
 * UpdateWalking scales speed after each of the two status-effect adjustments: Boost handles the
 * first and caches the multiplier, and Turning reuses it for the same character at the second.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Move Speed and Run Speed each scale their base speed by one unit-free multiplier.
    [HarmonyPatch]
    static class SummonMovement
    {
        internal const string MovementKey = "valheim.epiclootprogressionfix.summon-movement";
        internal const string RunningKey = "valheim.epiclootprogressionfix.summon-running";
        private static readonly int MovementHash = MovementKey.GetStableHashCode();
        private static readonly int RunningHash = RunningKey.GetStableHashCode();
        private static readonly System.Func<Character, float> JogFactor = AccessTools.MethodDelegate<System.Func<Character, float>>(AccessTools.Method(typeof(Character), nameof(Character.GetJogSpeedFactor)));
        private static readonly System.Func<Character, float> RunFactor = AccessTools.MethodDelegate<System.Func<Character, float>>(AccessTools.Method(typeof(Character), nameof(Character.GetRunSpeedFactor)));
        private static readonly AccessTools.FieldRef<Character, bool> Running = AccessTools.FieldRefAccess<Character, bool>("m_running");

        /// <summary>
        /// Non-finite values become 1 and others are floored at 1, so a slowed leader never slows
        /// its companions.
        /// </summary>
        private static float ValidMultiplier(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 1f;
            return Mathf.Max(1f, value);
        }

        internal static float Calculate(Player player, bool running)
        {
            // The real running flag is saved and restored in finally, because sampling writes it.
            bool samePace = Running(player);
            try
            {
                Running(player) = false;
                float nativeSpeed = running ? player.m_runSpeed : player.m_speed;
                float nativePace = nativeSpeed * (running ? RunFactor(player) : JogFactor(player));
                Running(player) = running;
                player.GetSEMan().ApplyStatusEffectSpeedMods(ref nativePace, player.GetMoveDir());
                // Example: run speed 7 with factor 1, raised by status mods to 8.4, gives 1.2. A
                // zero base speed gives 1 and avoids dividing by zero.
                return nativeSpeed > 0f ? ValidMultiplier(nativePace / nativeSpeed) : 1f;
            }
            finally { Running(player) = samePace; }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        private static void Refresh(Player __instance)
        {
            // Runs for the local player only, and for the same player at most once per 0.25
            // unscaled seconds; a different player is sampled at once.
            if (__instance != Player.m_localPlayer || (sampledPlayer == __instance && Time.unscaledTime < refreshAt)) return;
            var owner = GameFields.CharacterView(__instance);
            if (!owner || !owner.IsValid() || !owner.IsOwner()) return;
            sampledPlayer = __instance;
            refreshAt = Time.unscaledTime + 0.25f;
            // The run result temporarily changes the character run state while sampling.
            var view = owner.GetZDO();
            // A dead player publishes 1 for both values.
            float movement = __instance.IsDead() ? 1f : Calculate(__instance, false);
            float running = __instance.IsDead() ? 1f : Calculate(__instance, true);
            // Writes only values that changed.
            if (view.GetFloat(MovementHash, 0f) != movement) view.Set(MovementHash, movement);
            if (view.GetFloat(RunningHash, 0f) != running) view.Set(RunningHash, running);
        }

        private static Player sampledPlayer;
        private static float refreshAt;

        internal static float Multiplier(Character character, bool running)
        {
            var leader = Companions.Leader(character);
            // A missing or dead leader, or a ridden companion, keeps native speed.
            if (!leader || leader.IsDead() || character.HaveRider()) return 1f;
            var view = GameFields.CharacterView(leader);
            return view && view.IsValid() ? ValidMultiplier(view.GetZDO().GetFloat(running ? RunningHash : MovementHash, 1f)) : 1f;
        }

        private static float RiddenPace(Character character)
        {
            if (!character.HaveRider() || character.IsRunning() || !SummonOwnership.IsFollower(character)) return 1f;
            // A walking ridden follower is raised to walk speed over base speed. Example: walk 1.6
            // over speed 0.8 gives 2; ratios below 1 are ignored.
            return Mathf.Max(1f, character.m_walkSpeed / character.m_speed);
        }

        /// <summary>
        /// Set by Boost so that Turning, later in the same UpdateWalking, reuses the multiplier
        /// without reading the ZDO again.
        /// </summary>
        private static Character boosted;
        private static float boostMultiplier;

        private static void Boost(Character character, ref float speed)
        {
            boosted = character;
            boostMultiplier = Multiplier(character, character.IsRunning());
            speed *= boostMultiplier * RiddenPace(character);
        }

        private static void Turning(Character character, ref float speed)
        {
            // The rider pace applies only in Boost, not here.
            speed *= ReferenceEquals(boosted, character) ? boostMultiplier : Multiplier(character, character.IsRunning());
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
        [HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> GroundMovement(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var statusSpeed = AccessTools.Method(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods));
            int[] moves = Enumerable.Range(0, code.Count).Where(index => code[index].Calls(statusSpeed)).ToArray();
            // For each call, this looks back up to three instructions for the nearest local
            // address load, which is the speed passed by ref.
            CodeInstruction[] loads = moves.Select(index => Enumerable.Range(System.Math.Max(0, index - 3), System.Math.Min(index, 3)).Reverse().Select(position => code[position])
                .FirstOrDefault(instruction => instruction.opcode == System.Reflection.Emit.OpCodes.Ldloca || instruction.opcode == System.Reflection.Emit.OpCodes.Ldloca_S)).ToArray();
            // Requires exactly two such calls, each with its speed local found.
            if (moves.Length != 2 || loads.Any(speed => speed == null)) throw new System.InvalidOperationException("The ground movement speed calculation changed.");
            // Inserts from the last call backwards so the first call's index stays valid. Each
            // insertion loads the character and the speed address and calls the hook.
            for (int step = 1; step >= 0; step--)
                code.InsertRange(moves[step] + 1, new[] { new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0), new CodeInstruction(loads[step].opcode, loads[step].operand), new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(SummonMovement), step == 0 ? nameof(Boost) : nameof(Turning))) });
            return code;
        }
    }
}
