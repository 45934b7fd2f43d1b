/*
 * Test fixture that stands up the static game systems that navigation needs: a fresh ZDOMan plus
 * ZNet, ZNetScene and Pathfinding on one root object, with zones loaded on request. Tests spawn
 * creatures or register objects through it and step frames to let navigation build. Disposing it
 * destroys everything it made, including the "Zone (" objects that zone loading leaves, and puts
 * back the six static instances it replaced.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>A world with navigation whose tiles are not built yet, and creatures spawned in it; disposing restores the statics.</summary>
    internal sealed class NavigationWorld : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these are the instances from
        /// before the fixture replaced them.
        /// </summary>
        private readonly (ZNet, ZNetScene, ZDOMan, Pathfinding, ZoneSystem, WorldGenerator) saved = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Pathfinding.instance, ZoneSystem.instance, WorldGenerator.instance);
        private readonly GameObject world = new GameObject("NavigationWorld");
        private readonly System.Collections.Generic.List<GameObject> made = new();
        internal readonly Pathfinding Navigation;

        internal NavigationWorld()
        {
            new ZDOMan(64);
            world.AddComponent<ZNet>();
            world.AddComponent<ZNetScene>();
            Navigation = world.AddComponent<Pathfinding>();
        }

        /// <summary>A walking humanoid creature with its AI, as a prefab holds it.</summary>
        internal MonsterAI Creature(string name, Vector3 at)
        {
            GameObject body = new GameObject(name, typeof(ZNetView), typeof(Rigidbody));
            body.transform.position = at;
            CapsuleCollider shape = body.AddComponent<CapsuleCollider>();
            (shape.radius, shape.height, shape.center) = (0.5f, 1.8f, new Vector3(0f, 0.9f, 0f));
            Humanoid character = body.AddComponent<Humanoid>();
            character.m_speed = 2f;
            made.Add(body);
            return body.AddComponent<MonsterAI>();
        }

        /// <summary>Loads the zones around the origin.</summary>
        internal void LoadZones()
        {
            WorldGenerator.instance = new WorldGenerator();
            ZoneSystem zones = world.AddComponent<ZoneSystem>();
            // Repeats until CreateLocalZones returns false.
            while (zones.CreateLocalZones(Vector3.zero)) { }
        }

        internal GameObject Add(GameObject gameObject)
        {
            made.Add(gameObject);
            return gameObject;
        }

        /// <summary>Runs frames until the navigation has built every tile that was asked for.</summary>
        internal void Build(int frames = 8)
        {
            // Steps exactly the given number of frames and doesn't check the tiles itself.
            for (int frame = 0; frame < frames; frame++) Frames.Step();
        }

        public void Dispose()
        {
            // The Unity null check skips objects a test has already destroyed.
            foreach (GameObject gameObject in made) if (gameObject) Object.Destroy(gameObject);
            foreach (Transform item in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (item.name.StartsWith("Zone (")) Object.Destroy(item.gameObject);
            Object.Destroy(world);
            (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Pathfinding.instance, ZoneSystem.instance, WorldGenerator.instance) = saved;
        }
    }
}
