/*
 * Records what the local player actually paid for a placed building piece and refunds exactly that
 * when the piece drops its resources. During TryPlacePiece, Placing remembers the candidate piece.
 * PlacePiece's Instantiate call is rerouted to Create, which stores the paid per-item totals as
 * JSON in the new object's ZDO. UpdatePlacement's ConsumeResources call goes through Consume, so
 * the recorded rows are the ones charged. On DropResources the stored totals temporarily replace
 * m_resources, and finalizers clear or restore the shared static state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    static class ConstructionPayment
    {
        const string PaidKey = "valheim.epiclootprogressionfix.paid-construction";
        /// <summary>
        /// placing is set only for the local player and taken by the first matching Create; paid is
        /// taken by the next Consume.
        /// </summary>
        static Piece placing;
        static Piece.Requirement[] paid;

        // Valheim refunds construction payment through Piece.DropResources on several final deletion paths.
        // Restore the pieces actually paid, but only during that existing drop.

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        static void Placing(Player __instance, Piece piece) =>
            placing = __instance == Player.m_localPlayer ? piece : null;

        // The guaranteed finalizer avoids retaining a remote/canceled candidate if Valheim exits before
        // its inner creation and payment call.
        [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        static void Placed() => placing = null;

        /// <summary>
        /// The predicate matches only the Instantiate overload that takes a GameObject, Vector3 and
        /// Quaternion and returns a GameObject.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        static IEnumerable<CodeInstruction> RecordOnCreation(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(instructions,
                instruction => instruction.operand is MethodInfo method &&
                               method.DeclaringType == typeof(Object) &&
                               method.Name == nameof(Object.Instantiate) &&
                               method.ReturnType == typeof(GameObject) &&
                               method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(new[] {
                                   typeof(GameObject), typeof(Vector3), typeof(Quaternion)
                               }),
                AccessTools.Method(typeof(ConstructionPayment), nameof(Create)),
                1, "Native construction creation moved.");

        static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            var created = Object.Instantiate(prefab, position, rotation);
            var owner = placing;
            var player = Player.m_localPlayer;
            // Any other instantiation, a missing candidate or a missing local player passes
            // straight through with nothing recorded.
            if (!owner || prefab != owner.gameObject || !player)
                return created;
            // Clearing the candidate at once stops a second Instantiate of the same prefab from
            // being recorded too.
            placing = null;
            var station = player.GetCurrentCraftingStation();
            bool upgrader = station && station.m_upgrader;
            // With the no-cost cheat or the piece's free-build global key active, nothing is paid.
            // The empty array then makes both the charge and the refund empty.
            paid = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(owner.FreeBuildKey())
                ? System.Array.Empty<Piece.Requirement>() : owner.m_resources;
            // Counts only recoverable rows for the current station kind with a positive level-0
            // amount, summed per item name. For example, rows of Wood 2 and Wood 3 are stored as
            // {"Wood":5}.
            var amounts = paid
                .Where(row => row is { m_resItem: not null } && row.m_upgraderResource == upgrader &&
                              row.m_recover && row.GetAmount(0) > 0)
                .GroupBy(row => row.m_resItem.name)
                .ToDictionary(group => group.Key, group => group.Sum(row => row.GetAmount(0)));
            // A cached ZDO is not necessarily valid yet.
            var view = created.GetComponent<ZNetView>();
            // If the view isn't valid yet nothing is stored, and a later drop falls back to the
            // piece's normal resources.
            if (view && view.IsValid())
                view.GetZDO().Set(PaidKey, JsonConvert.SerializeObject(amounts));
            return created;
        }

        [HarmonyTranspiler, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        static IEnumerable<CodeInstruction> PayRecordedCost(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(instructions, instruction => instruction.Calls(
                AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources))),
                AccessTools.Method(typeof(ConstructionPayment), nameof(Consume)),
                1, "Native construction consumption moved.");

        /// <summary>
        /// Charges the rows recorded by Create when there are any, otherwise the game's own
        /// requirements. Clearing paid means those rows are charged only once.
        /// </summary>
        static void Consume(Player player, Piece.Requirement[] requirements, int quality,
            int itemQuality, int multiplier)
        {
            var rows = paid;
            paid = null;
            player.ConsumeResources(rows ?? requirements, quality, itemQuality, multiplier);
        }

        /// <summary>
        /// Runs even when UpdatePlacement throws, so a stale candidate or stale rows never carry
        /// into a later placement.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        static void Finished()
        {
            placing = null;
            paid = null;
        }

        /// <summary>
        /// A piece with an invalid view or no stored record drops its normal resources. In the
        /// refund, unknown item names and prefabs without an ItemDrop are left out, and each
        /// remaining row becomes a recoverable requirement with its stored amount.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        static void PaidRefund(Piece __instance, out Piece.Requirement[] __state)
        {
            __state = null;
            var view = __instance.GetComponent<ZNetView>();
            var serialized = view && view.IsValid() ? view.GetZDO().GetString(PaidKey) : "";
            if (serialized.Length == 0)
                return;
            // Resolve prefabs at the still-alive final refund, retaining JSON resource order but no
            // opaque prefab references.
            var refund = JsonConvert.DeserializeObject<Dictionary<string, int>>(serialized).Select(row =>
                (item: ObjectDB.instance.GetItemPrefab(row.Key), amount: row.Value))
                .Where(row => row.item && row.item.GetComponent<ItemDrop>())
                .Select(row => new Piece.Requirement {
                    m_resItem = row.item.GetComponent<ItemDrop>(), m_amount = row.amount, m_recover = true
                }).ToArray();
            // The original array is kept in __state while the refund is swapped in for this drop.
            __state = __instance.m_resources;
            __instance.m_resources = refund;
        }

        /// <summary>
        /// Runs even when the drop throws, so the piece never keeps the refund array. A null state
        /// means nothing was swapped.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        static void RestoreRequirements(Piece __instance, Piece.Requirement[] __state)
        {
            if (__state != null)
                __instance.m_resources = __state;
        }
    }
}
