// Stand-in for the PlantEasily plug-in (advize.PlantEasily): the planting grid of extra ghosts,
// the modifier key input, its key hint and bulk planting.
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Advize_PlantEasily
{
    public enum Status
    {
        Healthy,
        Invalid
    }

    public static class PlacementState
    {
        public static Piece Piece;
        public static GameObject PlacementGhost;
    }

    public class GhostCache : MonoBehaviour
    {
        public int lastUpdatedVersion = -1;
    }

    public class GhostGrid : MonoBehaviour
    {
        public static List<GameObject> ExtraGhosts = new();
        public static List<Status> GhostPlacementStatus = new();
        public static List<GameObject> ValidExtraGhosts = new();
        public static int gridVersion;

        public static int MaxActiveGhosts => ModContext.config.Rows * ModContext.config.Columns - 1;

        // One extra ghost for every grid cell but the player's own, one status for every cell.
        public static void InitializeGhosts()
        {
            ExtraGhosts.Clear();
            GhostPlacementStatus.Clear();
            ValidExtraGhosts.Clear();
            for (int i = 0; i < MaxActiveGhosts; i++)
            {
                GameObject ghost = new GameObject("ghost");
                ghost.AddComponent<GhostCache>();
                ExtraGhosts.Add(ghost);
            }
            for (int i = 0; i <= MaxActiveGhosts; i++) GhostPlacementStatus.Add(Status.Healthy);
        }

        public static void ResizeGrid()
        {
            foreach (GameObject ghost in ExtraGhosts) Object.Destroy(ghost);
            InitializeGhosts();
        }

        public static void UpdateGridVersion() => gridVersion++;

        // Checks one cell of the grid: valid when the player holds what the piece costs.
        public static void UpdateGhost(Player player, Piece piece, int row, int column, int index)
        {
            bool affordable = true;
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement.m_resItem != null && player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) affordable = false;
            GhostPlacementStatus[index] = affordable ? Status.Healthy : Status.Invalid;
            if (index == 0 || index > ExtraGhosts.Count) return;
            GameObject ghost = ExtraGhosts[index - 1];
            if (ghost.GetComponent<GhostCache>() is GhostCache cache) cache.lastUpdatedVersion = gridVersion;
            ValidExtraGhosts.Remove(ghost);
            if (GhostPlacementStatus[index] == Status.Healthy) ValidExtraGhosts.Add(ghost);
        }

        public void Update()
        {
        }
    }

    public static class KeyHintPatches
    {
        public static GameObject _keyboardHint;

        public static void UpdateKeyboardHints()
        {
        }
    }

    public static class InputPatches
    {
        public static bool modifierHeld;

        // Keeps whether the grid modifier is held, from its key's presses and releases.
        public static void Prefix(Player __instance)
        {
            if (ZInput.GetKeyDown(ModContext.config.KeyboardModifierKey, false)) modifierHeld = true;
            if (ZInput.GetKeyUp(ModContext.config.KeyboardModifierKey, false)) modifierHeld = false;
        }
    }

    public static class PlacementPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        public static class PlayerTryPlacePiece
        {
            // With the cultivator's grid, plants every accepted ghost after the player's own piece.
            public static bool Prefix(Player __instance, Piece piece)
            {
                if (!ModContext.config.ModActive || PlacementController.IsPlanting) return true;
                PlacementController.StartBulkPlanting();
                return true;
            }
        }
    }

    public static class PlacementController
    {
        public static bool IsPlanting { get; private set; }

        public static void StartBulkPlanting()
        {
            IEnumerator batch = BulkPlanting();
            while (batch.MoveNext()) { }
        }

        public static IEnumerator BulkPlanting()
        {
            IsPlanting = true;
            int count = 0;
            foreach (GameObject ghost in GhostGrid.ValidExtraGhosts) count++;
            foreach (GameObject ghost in GhostGrid.ValidExtraGhosts)
            {
                PlacePiece(ghost);
                yield return null;
            }
            IsPlanting = false;
        }

        public static void PlacePiece(GameObject go)
        {
            Piece piece = PlacementState.Piece;
            if (piece == null || go == null) return;
            Player.m_localPlayer.PlacePiece(piece, go.transform.position, go.transform.rotation, false);
        }
    }
}
