// Stand-in for the StarLevelSystem plug-in: its API relay, Nemesis ambushes, creature modifiers
// (Splitter, DeathNova, drainers) and dungeon location resets.
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using SoftReferenceableAssets;
using StarLevelSystem.common;
using StarLevelSystem.Data;
using UnityEngine;
using static StarLevelSystem.common.DataObjects;

namespace StarLevelSystem
{
    /// <summary>Passes API calls on a creature to the creature's owner.</summary>
    public static class APIOwnerRelay
    {
        public enum Op { SetLevel, AddModifier }

        /// <summary>Applies a relayed change written as id, operation, payload.</summary>
        public static void Replay(Character character, ZPackage change)
        {
            change.ReadInt();
            Op op = (Op)change.ReadInt();
            ZPackage payload = change.ReadPackage();
            if (op == Op.SetLevel) character.SetLevel(payload.ReadInt());
        }

        public static void Send(ZNetView view, int id, Op op, ZPackage payload)
        {
            if (!view || !view.IsValid()) return;
            ZPackage package = new();
            package.Write(id);
            package.Write((int)op);
            package.Write(payload);
            view.InvokeRPC(ZNetView.Everybody, "SLS_ApiRelay", package);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        public static class RegisterApiRelayRPC
        {
            public static void Postfix(Character __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view && view.IsValid()) view.Register<ZPackage>("SLS_ApiRelay", (sender, package) => Replay(__instance, package));
            }
        }
    }
}

namespace StarLevelSystem.modules.NemesisSystem
{
    public static class NemesisRemoteSpawnControl
    {
        public static bool IsSpawnLocationValid(Vector3 point, Heightmap.Biome biome, out Vector3 ground)
        {
            ground = point;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out float height)) ground.y = height;
            return WorldGenerator.instance == null || WorldGenerator.instance.GetBiome(point) == biome;
        }

        public static IEnumerator ScoutBiomeLocation(Heightmap.Biome biome)
        {
            yield return null;
        }

        public static IEnumerator ReconcileFromSpawnerZDOs()
        {
            yield return null;
        }

        /// <summary>Creates a Nemesis creature of the given faction at the given point.</summary>
        public static Character SpawnNemesisSpawn(GameObject prefab, Vector3 position, Character.Faction faction)
        {
            if (!prefab) return null;
            Character character = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Character>();
            if (!character) return null;
            character.m_faction = faction;
            character.GetComponent<ZNetView>()?.GetZDO()?.Set(SLS_NEMESIS_SPAWN, true);
            return character;
        }
    }

    public static class NemesisActions
    {
        /// <summary>Each enabled ambush rule sends one creature of its spawn list at the character.</summary>
        public static void NemesisRandomSpawner(Character character)
        {
            if (!character || ZNetScene.instance == null) return;
            foreach (NemesisChanceEntry entry in NemesisSystemData.SLE_Nemesis_Settings.ChanceChanges.CreatureOps.Values)
            {
                if (!entry.Enabled) continue;
                List<string> spawns = entry.SpawnConfig;
                if (spawns == null || spawns.Count == 0) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(spawns[Random.Range(0, spawns.Count)]);
                NemesisRemoteSpawnControl.SpawnNemesisSpawn(prefab, character.transform.position + Vector3.forward * 10f, Character.Faction.Dverger);
            }
        }
    }
}

namespace StarLevelSystem.Modifiers
{
    public static class Splitter
    {
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        public static class CharacterOnDeath
        {
            /// <summary>A dying Splitter breaks into two weaker copies.</summary>
            public static void Prefix(Character __instance)
            {
                CharacterCacheEntry entry = CompositeLazyCache.GetCacheEntry(__instance);
                if (entry == null || !entry.CreatureModifiers.ContainsKey("Splitter") || ZNetScene.instance == null) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject));
                IEnumerator splits = SpawnSplitsAsync(__instance, prefab, __instance.transform.position, 2, __instance.IsTamed());
                while (splits.MoveNext()) { }
            }

            public static IEnumerator SpawnSplitsAsync(Character character, GameObject prefab, Vector3 position, int count, bool shouldTame)
            {
                for (int split = 0; split < count && prefab; split++)
                {
                    Character copy = Object.Instantiate(prefab, position + Vector3.right * split, Quaternion.identity).GetComponent<Character>();
                    copy?.SetLevel(Mathf.Max(1, character.GetLevel() - 1));
                    yield return null;
                }
            }
        }
    }

    public static class DeathNova
    {
        public static class DeathNovaOnDeathPatch
        {
            public static float NovaDamage = 20f;

            public static void Prefix(Character __instance)
            {
                CharacterCacheEntry entry = CompositeLazyCache.GetCacheEntry(__instance);
                if (entry != null && entry.CreatureModifiers.ContainsKey("DeathNova")) TriggerNova(__instance);
            }

            /// <summary>Damage the nova deals, raised by the world's enemy damage rate.</summary>
            public static float TriggerNova(Character character)
            {
                if (!character) return 0f;
                return NovaDamage * character.GetLevel() * Game.m_enemyDamageRate;
            }
        }
    }

    public static class Drainers
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        public static class ModifierDrainBlock
        {
            /// <summary>A parried Eitr drainer gives the blocker back some Eitr.</summary>
            public static void Postfix(Humanoid __instance, bool __result, Character attacker)
            {
                if (!__result || !(__instance is Player player) || __instance.m_blockTimer == -1f || !(__instance.m_blockTimer < 0.25f)) return;
                CharacterCacheEntry entry = CompositeLazyCache.GetCacheEntry(attacker);
                if (entry != null && entry.CreatureModifiers.ContainsKey("EitrDrain")) player.AddEitr(5f);
            }
        }
    }
}

namespace StarLevelSystem.Data
{
    public static class LocationResetData
    {
        public class ResolvedResetEntry
        {
            public bool Enabled = true;
            public string GroupName = "Dungeons";
            public float ResetSeconds = 3600f;
            public float FarDistance = float.MaxValue;
            public ResolvedResetEntry Far;

            public ResolvedResetEntry ForDistance(float distance) => Far != null && distance >= FarDistance ? Far : this;

            public bool IsDue(long entered, long now, float rate) => entered > 0 && now - entered >= ResetSeconds / Mathf.Max(rate, 0.01f);
        }

        public static readonly Dictionary<int, ResolvedResetEntry> Entries = new();

        public static bool TryGetLocationEntry(int hash, out ResolvedResetEntry entry) => Entries.TryGetValue(hash, out entry);

        public static string SafePrefabName(ZoneSystem.ZoneLocation location) => location == null ? "" : location.m_prefabName;
    }
}

namespace StarLevelSystem.modules.LocationReset
{
    public static class LocationResetControl
    {
        public static bool Ready;
    }

    public class LocationResetConfigSnapshot
    {
        public float Rate = 1f;

        public static LocationResetConfigSnapshot Capture() => new();
    }

    public static class ZoneRates
    {
        public static float MultiplierFor(Vector2s zone, LocationResetConfigSnapshot config) => config?.Rate ?? 1f;
    }

    public static class LocationPreload
    {
        public static string SafeName(SoftReference<GameObject> reference) => reference.IsValid ? reference.Asset.name : "";
    }

    public static class ResetTargets
    {
        public static ZDO FindLocationProxy(Vector2s zone, int hash)
        {
            List<ZDO> objects = new();
            ZoneObjects.FindObjects(zone, objects);
            return objects.Find(zdo => zdo.GetInt(ZDOVars.s_location, 0) == hash);
        }

        public static void DestroyZdo(ZDO zdo)
        {
            if (zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    public static class ZoneObjects
    {
        public static void FindObjects(Vector2s zone, List<ZDO> objects)
        {
            if (ZDOMan.instance != null) ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), objects);
        }
    }
}
