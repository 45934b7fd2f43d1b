/*
 * Checks that the spawn protection overlay follows changes in the world: a workbench area that
 * changes size, terrain tiles that are terraformed, made distant or unloaded, and a ward that is
 * switched off. The test builds a ZNet, one Heightmap tile, a local player holding a hammer and
 * two base areas. It steps frames so the overlay exists, drives each change, and reads the
 * overlay's private state through reflection. The finally destroys everything made, restores the
 * statics and steps one more frame.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    // SpawnProtectionAreaDisablement, SpawnProtectionStationRadius, SpawnProtectionTerrainChanges,
    // SpawnProtectionTerrainRemoval and SpawnProtectionTerrainRole keep the spawn protection view in step.
    public class SpawnProtectionViewUpdatesTests
    {
        /// <summary>
        /// Reads the overlay's private static instance field afresh on each call.
        /// </summary>
        private static SpawnProtectionOverlay Overlay() =>
            (SpawnProtectionOverlay)AccessTools.Field(typeof(SpawnProtectionOverlay), "instance").GetValue(null);

        /// <summary>
        /// Returns null when the overlay holds no entry for this heightmap or Sample fails at local
        /// point (1, 1); otherwise returns the sampled height.
        /// </summary>
        private static float? Height(Heightmap heightmap)
        {
            ProtectionTerrain tile = Overlay().Terrain.FirstOrDefault(t => t.Heightmap == heightmap);
            return tile != null && tile.Sample(1f, 1f, out float height) ? height : null;
        }

        /// <summary>
        /// Builds a player base area of the kind stations and wards use: a sphere trigger on the
        /// character_trigger layer with an EffectArea of type PlayerBase.
        /// </summary>
        private static GameObject Base(string name, float radius)
        {
            GameObject area = new GameObject(name) { layer = LayerMask.NameToLayer("character_trigger") };
            area.AddComponent<SphereCollider>().radius = radius;
            area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            return area;
        }

        [Fact]
        public void StationsAreasAndTerrainTilesRefreshTheView()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, Player local) = (ZNet.instance, Player.m_localPlayer);
            GameObject world = new GameObject("ProtectionWorld");
            Player player = new GameObject("Builder").AddComponent<Player>();
            GameObject workbench = Base("Workbench", 5f), ward = Base("Ward", 4f);
            try
            {
                world.AddComponent<ZNet>();
                Heightmap tile = world.AddComponent<Heightmap>();
                tile.m_width = 4;
                // A width of 4 takes 5 by 5 = 25 height samples, all 0 at first.
                tile.m_heights = Enumerable.Repeat(0f, 25).ToList();
                Player.m_localPlayer = player;
                ItemDrop.ItemData hammer = new ItemDrop.ItemData();
                hammer.m_shared.m_name = "$item_hammer";
                AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem")(player) = hammer;
                Frames.Step();
                SpawnProtectionOverlay overlay = Overlay();
                Assert.NotNull(overlay);

                // A workbench whose area grew is measured again once it looks for its extensions.
                CraftingStation station = workbench.AddComponent<CraftingStation>();
                station.m_effectAreaCollider = workbench.GetComponent<SphereCollider>();
                workbench.GetComponent<SphereCollider>().radius = 10f;
                // At x = 7 the point lies inside a radius of 10 but outside the starting 5, so it
                // shows which measurement the overlay holds.
                Vector3 seven = new Vector3(7f, 0f, 0f);
                station.GetExtensions();
                // Right after the radius change, GetExtensions does not yet show the larger area;
                // after two seconds of frames the next call does, and the same delay applies when
                // the area shrinks back.
                Assert.False(overlay.Contains(seven));
                Frames.Step(2f);
                station.GetExtensions();
                Assert.True(overlay.Contains(seven));
                workbench.GetComponent<SphereCollider>().radius = 5f;
                Frames.Step(2f);
                station.GetExtensions();
                Assert.False(overlay.Contains(seven));

                // Ctrl+G with the hammer opens the view, which reads the loaded terrain.
                Input.Held.UnionWith(new[] { KeyCode.LeftControl, Plugin.SpawnProtectionToggleKey.Value });
                Input.Pressed.Add(Plugin.SpawnProtectionToggleKey.Value);
                Frames.Step();
                Input.Held.Clear();
                Assert.True(overlay.Requested);
                Assert.Equal(0f, Height(tile));

                // Terraforming rebuilds the tile's collision: the view takes the new heights.
                tile.m_heights = Enumerable.Repeat(3f, 25).ToList();
                tile.Poke(0, false);
                // After Poke the sample reads 3 with no frame stepped, so the overlay takes the
                // new heights at once.
                Assert.Equal(3f, Height(tile));
                // A tile that becomes a distant copy leaves the view, and comes back when it is near again.
                tile.IsDistantLod = true;
                Assert.Null(Height(tile));
                tile.IsDistantLod = false;
                Assert.Equal(3f, Height(tile));

                // A ward switched off is queued to be measured again.
                var queued = (HashSet<EffectArea>)AccessTools.Field(typeof(SpawnProtectionOverlay), "queuedSources").GetValue(overlay);
                // Up to 200 frames are stepped until the queue of areas waiting to be measured
                // drains, so the ward's later entry can only come from switching it off.
                for (int frame = 0; frame < 200 && queued.Count > 0; frame++) Frames.Step();
                Assert.Empty(queued);
                ward.SetActive(false);
                Assert.Contains(ward.GetComponent<EffectArea>(), queued);

                // An unloaded tile leaves the view.
                Object.Destroy(tile);
                Assert.Null(Height(tile));
            }
            finally
            {
                Input.Held.Clear();
                Object.Destroy(workbench);
                Object.Destroy(ward);
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, Player.m_localPlayer) = (net, local);
                Frames.Step();
            }
        }
    }
}
