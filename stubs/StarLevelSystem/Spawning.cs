// Stand-in for the StarLevelSystem plug-in: its remote Nemesis spawning, raids, summoners and the
// ground-spike and shield modifiers, each scheduled as the game schedules its spawners.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace StarLevelSystem.modules.NemesisSystem
{
    public class NemesisManager : MonoBehaviour
    {
        public float nextNemeisActionTime;
    }

    public class NemesisRemoteSpawnManager : MonoBehaviour
    {
        public float nextCheckTime;

        public void Awake() => InvokeRepeating(nameof(CheckRemoteSpawns), 10f, 10f);

        public void CheckRemoteSpawns() => nextCheckTime = Time.time + 10f;

        public void ForceSpawnForBiome(Heightmap.Biome biome) => StartCoroutine(RunSpawnCycleAsync());

        public IEnumerator RunSpawnCycleAsync()
        {
            yield return ScoutAndPlace();
        }

        public IEnumerator ScoutAndPlace()
        {
            yield return null;
        }
    }

    public class NemesisRemoteSpawner : MonoBehaviour
    {
        public void Update()
        {
        }

        public void SpawnAndDestroy() => ZNetScene.instance?.Destroy(gameObject);
    }
}

namespace StarLevelSystem.modules.Raids
{
    public class RaidManager : MonoBehaviour
    {
        public void Awake() => InvokeRepeating(nameof(CheckForRaidUpdate), 60f, 60f);

        public void CheckForRaidUpdate() => RunRaidCheck();

        public void RunRaidCheck()
        {
        }
    }

    public class RaidRunner : MonoBehaviour
    {
        public double Endtime;
        public double nextDefeatCheck;
        public double StartTime;

        public double SecondsSinceStart => ZNet.instance ? ZNet.instance.GetTimeSeconds() - StartTime : 0d;

        public void Update()
        {
        }
    }

    public static class RaidControl
    {
        public static double lastPlayTimeAccrual;

        public static void AccruePlayerTime(double now) => lastPlayTimeAccrual = now;

        public static void DispatchForcedRaid(long peer)
        {
        }

        public static void StartNetworkedRaidForPeer(long peer)
        {
        }
    }
}

namespace StarLevelSystem.Modifiers
{
    public static class Summoner
    {
        public class SLSSummoner : MonoBehaviour
        {
            public void SetupSummoner() => InvokeRepeating(nameof(SpawnCreaturesBatch), 5f, 5f);

            public void SpawnCreaturesBatch() => SpawnCreatureRandomly();

            public void SpawnCreatureRandomly()
            {
            }
        }
    }

    public class SLSEarthCaller : MonoBehaviour
    {
        public float nextCast;

        public void Configure() => Invoke(nameof(Cast), 5f);

        public void Tick()
        {
            if (Time.time >= nextCast) Cast();
        }

        public void Cast() => nextCast = Time.time + 5f;
    }

    public class SLSShield : MonoBehaviour
    {
        public float nextTick;
        public float lastHit;

        public void Update() => Tick();

        public void Tick() => nextTick = Time.time + 1f;
    }

    public class EarthSpikeVisual : MonoBehaviour
    {
        public float eruptAt;

        public void Update()
        {
            if (eruptAt > 0f && Time.time >= eruptAt) Erupt();
        }

        public void Erupt() => eruptAt = 0f;

        public void Raise(float lifetime) => Object.Destroy(gameObject, lifetime);
    }

    public class EarthSpikeRise : MonoBehaviour
    {
        public float start;

        public void Update()
        {
        }
    }

    public static class Reflection
    {
        public static class ReflectProjectile
        {
            /// <summary>A reflecting creature sends the projectile back; false stops the hit.</summary>
            public static bool Prefix(Projectile __instance, Collider collider) => true;
        }
    }
}
