/*
 * Keeps a grave whose saved death point lies in the raised dungeon space (above 3000) from being
 * lost below that dungeon. Harmony patches attach this component to every grave, skip the vanilla
 * position check while a grave is held, and keep static sets of the dungeon generators and
 * location proxies that are currently alive. On the owning client, each physics step reads the
 * death point from the grave's ZDO and freezes the rigidbody until the zone is loaded and a
 * dungeon whose bounds contain that point is found. A grave that has dropped below those bounds is
 * moved onto the floor under the death point, and it is released once a floor lies beneath it.
 * Pause saves the rigidbody settings and Resume restores them, with the paused flag pairing the
 * two.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal sealed class DungeonGraveSupport : MonoBehaviour
{
    [HarmonyPatch(typeof(TombStone), "Awake")]
    private static class Attach
    {
        /// <summary>
        /// Runs after vanilla Awake, so every grave object gets this component.
        /// </summary>
        private static void Postfix(TombStone __instance) =>
            __instance.gameObject.AddComponent<DungeonGraveSupport>();
    }

    // Skip vanilla's position check while the grave is paused, then let Valheim decide normally.
    [HarmonyPatch(typeof(TombStone), "PositionCheck")]
    private static class PositionCheck
    {
        private static bool Prefix(TombStone __instance)
        {
            var support = __instance.GetComponent<DungeonGraveSupport>();
            // Returning false skips the vanilla check, which happens only while an enabled
            // component is holding the grave.
            return support == null || !support.enabled || !support.paused;
        }
    }

    /// <summary>
    /// Shared by all graves and filled and emptied by the patches below, so FindDungeon scans only
    /// objects that are still alive.
    /// </summary>
    private static readonly HashSet<DungeonGenerator> Generators = new();
    private static readonly HashSet<LocationProxy> Locations = new();

    [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
    private static class Loaded
    {
        private static void Postfix(DungeonGenerator __instance) => Generators.Add(__instance);
    }

    [HarmonyPatch(typeof(DungeonGenerator), "OnDestroy")]
    private static class Unloaded
    {
        private static void Prefix(DungeonGenerator __instance) => Generators.Remove(__instance);
    }

    [HarmonyPatch(typeof(LocationProxy), "Awake")]
    private static class LocationLoaded
    {
        private static void Postfix(LocationProxy __instance) => Locations.Add(__instance);
    }

    [HarmonyPatch(typeof(LocationProxy), "OnDestroy")]
    private static class LocationUnloaded
    {
        private static void Prefix(LocationProxy __instance) => Locations.Remove(__instance);
    }

    /// <summary>
    /// Handles to private FloatingTerrain fields, cleared after a grave is moved.
    /// </summary>
    private static readonly AccessTools.FieldRef<FloatingTerrain, Heightmap> LastGround =
        AccessTools.FieldRefAccess<FloatingTerrain, Heightmap>("m_lastHeightmap");
    private static readonly AccessTools.FieldRef<FloatingTerrain, float> GroundOffset =
        AccessTools.FieldRefAccess<FloatingTerrain, float>("m_currentOffset");
    private static readonly AccessTools.FieldRef<FloatingTerrain, float> TargetGroundOffset =
        AccessTools.FieldRefAccess<FloatingTerrain, float>("m_targetOffset");

    private ZNetView view;
    private Rigidbody body;
    private Collider shape;
    /// <summary>
    /// Root of the dungeon that contains the death point, used to filter floor hits. It is kept
    /// while the cached bounds still contain that point.
    /// </summary>
    private Transform dungeon;
    private Bounds bounds;
    /// <summary>
    /// Rigidbody settings from before the first Pause, which Resume puts back.
    /// </summary>
    private RigidbodyConstraints constraints;
    private bool gravity;
    private bool paused;
    /// <summary>
    /// Last logged wait reason, so a reason is logged only when it changes instead of every tick.
    /// </summary>
    private string waiting;
    /// <summary>
    /// Realtime before which no new dungeon search is run.
    /// </summary>
    private float nextLookup;

    private void Awake()
    {
        this.view = this.GetComponent<ZNetView>();
        this.body = this.GetComponent<Rigidbody>();
        this.shape = this.GetComponentInChildren<Collider>();
    }

    /// <summary>
    /// Releases a held grave if the component is disabled or destroyed.
    /// </summary>
    private void OnDisable() => this.Resume();

    private void Pause(string reason)
    {
        // Only the first Pause captures settings. Otherwise a repeat call would save FreezeAll and
        // no gravity as the originals.
        if (!this.paused)
        {
            this.constraints = this.body.constraints;
            this.gravity = this.body.useGravity;
            this.body.linearVelocity = Vector3.zero;
            this.body.angularVelocity = Vector3.zero;
            this.body.constraints = RigidbodyConstraints.FreezeAll;
            this.body.useGravity = false;
            this.paused = true;
        }

        if (this.waiting == reason)
        {
            return;
        }

        this.waiting = reason;
        ZLog.Log("Dungeon grave " + this.view.GetZDO().m_uid + " waiting: " + reason);
    }

    private void Resume()
    {
        // The body may already be destroyed here. The flags are cleared either way.
        if (this.paused && (bool)this.body)
        {
            this.body.constraints = this.constraints;
            this.body.useGravity = this.gravity;
        }
        this.paused = false;
        this.waiting = null;
    }

    private bool FindDungeon(Vector3 death)
    {
        if (this.dungeon && this.bounds.Contains(death))
        {
            return true;
        }

        // Cleared before the throttle check, so a throttled call reports no dungeon and
        // FixedUpdate keeps the grave paused.
        this.dungeon = null;
        if (Time.realtimeSinceStartup < this.nextLookup)
        {
            return false;
        }
        this.nextLookup = Time.realtimeSinceStartup + 0.5f;

        foreach (var generator in Generators)
        {
            // Only generators within 500 units vertically and 256 horizontally of the death point
            // are measured.
            if (!generator || !generator.gameObject.activeInHierarchy ||
                Mathf.Abs(generator.transform.position.y - death.y) > 500f ||
                Utils.DistanceXZ(generator.transform.position, death) > 256f)
            {
                continue;
            }

            Room[] rooms = generator.GetComponentsInChildren<Room>();
            if (rooms.Length == 0)
            {
                continue;
            }

            // Grows from the first room's position to all eight corners of every room.
            // TransformPoint applies rotation and scale. For example, m_size (8,6,8) gives local
            // corners at (±4,±3,±4).
            var roomBounds = new Bounds(rooms[0].transform.position, Vector3.zero);
            foreach (Room room in rooms)
            {
                Vector3 extents = (Vector3)room.m_size * 0.5f;
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int y = -1; y <= 1; y += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            roomBounds.Encapsulate(room.transform.TransformPoint(Vector3.Scale(extents,
                                new Vector3(x, y, z))));
                        }
                    }
                }
            }
            // A 4-unit margin on every side counts a death point just outside the room walls.
            roomBounds.Expand(4f);

            if (roomBounds.Contains(death))
            {
                this.dungeon = generator.transform;
                this.bounds = roomBounds;
                return true;
            }
        }

        // Fallback for locations. Only their solid colliders above 3000 form the bounds.
        foreach (var location in Locations)
        {
            if (!location || Utils.DistanceXZ(location.transform.position, death) > 256f)
            {
                continue;
            }

            bool found = false;
            Bounds locationBounds = default;
            foreach (Collider collider in location.GetComponentsInChildren<Collider>())
            {
                // Only solid colliders in the raised dungeon space count.
                if (!collider.enabled || collider.isTrigger || collider.bounds.center.y <= 3000f)
                {
                    continue;
                }
                if (!found)
                {
                    locationBounds = collider.bounds;
                    found = true;
                }
                else
                {
                    locationBounds.Encapsulate(collider.bounds);
                }
            }
            if (!found)
            {
                continue;
            }
            locationBounds.Expand(4f);

            if (locationBounds.Contains(death))
            {
                this.dungeon = location.transform;
                this.bounds = locationBounds;
                return true;
            }
        }

        return false;
    }

    private bool Floor(Vector3 position, out RaycastHit floor)
    {
        floor = default;
        float nearest = float.MaxValue;
        // Casts down from 1 unit above, far enough to reach the dungeon's lower bound, with at
        // least 2 units. For example, y 5010 with min.y 4990 gives a 21-unit ray from 5011. ~4
        // excludes layer 2, Unity's Ignore Raycast layer.
        foreach (RaycastHit hit in Physics.RaycastAll(position + Vector3.up,
                     Vector3.down, Mathf.Max(2f, position.y + 1f - this.bounds.min.y), ~4,
                     QueryTriggerInteraction.Ignore))
        {
            // Accepts upward-facing surfaces (normal.y ≥ 0.3, slopes up to about 72°) that are no
            // higher than 0.1 above the position and belong to the dungeon. The nearest hit wins,
            // which is the highest floor below.
            if (hit.normal.y >= 0.3f && hit.point.y <= position.y + 0.1f &&
                hit.collider.transform.IsChildOf(this.dungeon) && hit.distance < nearest)
            {
                floor = hit;
                nearest = hit.distance;
            }
        }

        return nearest < float.MaxValue;
    }

    private bool RestingPosition(Vector3 death, out Vector3 destination)
    {
        destination = death;
        if (!this.shape || !this.Floor(death, out RaycastHit floor))
        {
            return false;
        }

        // Lifts the grave so the collider's bottom sits 0.08 above the floor. For example, floor
        // 5000, extents.y 0.5 and a center offset of 0.5 give y 5000.08, so the bottom is at
        // 5000.08.
        Vector3 bodyCenter = this.shape.bounds.center - this.body.position;
        Vector3 extents = this.shape.bounds.extents;
        destination.y = floor.point.y + extents.y - bodyCenter.y + 0.08f;
        // The box is shrunk to 90% so the floor itself does not count. Any collider outside the
        // grave's own hierarchy means the spot is blocked.
        foreach (Collider hit in Physics.OverlapBox(destination + bodyCenter, extents * 0.9f,
                     Quaternion.identity, ~4, QueryTriggerInteraction.Ignore))
        {
            if (!hit.transform.IsChildOf(this.transform))
            {
                return false;
            }
        }
        return true;
    }

    private void FixedUpdate()
    {
        // FloatingTerrain may report a different body, so the body and collider are switched to
        // follow it.
        var actualBody = FloatingTerrain.GetBody(this.gameObject);
        if (actualBody && actualBody != this.body)
        {
            this.Resume();
            this.body = actualBody;
            this.shape = this.body.GetComponentInChildren<Collider>();
        }

        if (!this.body)
        {
            this.body = this.GetComponent<Rigidbody>();
            if (!this.body)
            {
                this.body = FloatingTerrain.GetBody(this.gameObject);
            }
            if (this.body)
            {
                this.shape = this.body.GetComponentInChildren<Collider>();
            }
        }

        // Only the owner moves the grave, and kinematic bodies are left alone. In these cases any
        // hold is released.
        if (!this.view || !this.view.IsValid() || !this.body || !this.view.IsOwner() || this.body.isKinematic)
        {
            this.Resume();
            return;
        }

        ZDO z = this.view.GetZDO();
        // The positiveInfinity default marks a missing saved position.
        Vector3 death = z.GetVec3(ZDOVars.s_spawnPoint, Vector3.positiveInfinity);
        if (float.IsInfinity(death.y) || float.IsNaN(death.y))
        {
            // Without a saved death position, hold a grave that is in the raised dungeon space.
            if (this.transform.position.y > 3000f)
            {
                this.Pause("saved death position is unavailable");
            }
            return;
        }

        // A death point outside the raised dungeon space needs no handling.
        if (death.y <= 3000f)
        {
            this.Resume();
            return;
        }

        // Holds the grave until its zone and dungeon are loaded. Throttled lookups also land here.
        if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(death) || !this.FindDungeon(death))
        {
            this.Pause("dungeon rooms are not loaded");
            return;
        }

        // The grave is moved only when it has dropped below the dungeon's bounds.
        if (this.transform.position.y < this.bounds.min.y)
        {
            if (!this.RestingPosition(death, out Vector3 destination))
            {
                this.Pause("the death position has no clear supporting floor");
                return;
            }

            this.body.linearVelocity = Vector3.zero;
            this.body.angularVelocity = Vector3.zero;

            FloatingTerrain terrain = this.GetComponent<FloatingTerrain>();
            // Clears the stored heightmap and offsets of a FloatingTerrain with a dummy body, so
            // no ground state from before the move remains.
            if (terrain && terrain.m_dummyBody)
            {
                LastGround(terrain) = null;
                GroundOffset(terrain) = 0f;
                TargetGroundOffset(terrain) = 0f;
            }

            // Transform, body and ZDO are all set so local physics and the networked state agree.
            // SyncTransforms makes the new position visible to the floor raycast below in this
            // same step.
            this.transform.position = destination;
            this.body.position = destination;
            z.SetPosition(destination);
            z.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
            z.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
            z.Set(ZDOVars.s_velHash, Vector3.zero);
            Physics.SyncTransforms();
            ZLog.Log("Recovered dungeon grave " + z.m_uid + " to its loaded death location.");
        }

        // Runs whether or not the grave was moved. The grave is released only when a dungeon floor
        // lies beneath its current position.
        if (this.Floor(this.transform.position, out RaycastHit floor))
        {
            this.Resume();
        }
        else
        {
            this.Pause("the current dungeon floor is unavailable");
        }
    }
}
