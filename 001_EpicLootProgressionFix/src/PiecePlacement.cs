/*
 * Rewrites Player.PlacePiece so its single call to WearNTear.OnPlaced goes to a static wrapper.
 * The wrapper still calls OnPlaced first and then passes the same piece to the cart health handler
 * and the ship health handler, in that order.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Routes Player.PlacePiece's call to WearNTear.OnPlaced through one
    /// method, so the cart and ship health handlers run for each placed piece.
    /// </summary>
    internal static class PiecePlacement
    {
        internal static void Initialize(IntegrationPatches harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.PlacePiece)),
                transpiler: new HarmonyMethod(typeof(PiecePlacement), nameof(Transpiler)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) => Transpilers.CallInstead(
                instructions, x => x.Calls(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.OnPlaced))),
                AccessTools.Method(typeof(PiecePlacement), nameof(OnPlaced)), 1,
                "Valheim's piece placement callback changed.");

        /// <summary>
        /// Takes the piece as its only argument, matching the WearNTear that the replaced instance
        /// call already has on the stack.
        /// </summary>
        private static void OnPlaced(WearNTear piece)
        {
            piece.OnPlaced();
            CraftingCartHealth.OnPlaced(piece);
            SailingShipHealth.OnPlaced(piece);
        }
    }
}
