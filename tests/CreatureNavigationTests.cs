/*
 * Checks that a walking MonsterAI gets its own pathfinding agent profile sized to its capsule
 * instead of the native Humanoid one, while a flying creature keeps Humanoid. Walker builds a body
 * with a capsule of radius 0.5 and height 1.8, speed 2 and a flying flag, then asks for a path.
 * The profile list is read from Pathfinding's private m_agentSettings through Traverse and indexed
 * by agent type.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureNavigationTests
    {
        [Fact]
        public void AWalkingCreatureSearchesItsPathsWithAProfileFittedToItsBody()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, Pathfinding navigation) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Pathfinding.instance);
            GameObject world = new GameObject("NavigationWorld"), troll = null, bat = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Pathfinding pathfinding = world.AddComponent<Pathfinding>();
                IList profiles = Traverse.Create(pathfinding).Field("m_agentSettings").GetValue<IList>();
                BaseAI Walker(string name, bool flying)
                {
                    GameObject body = new GameObject(name, typeof(ZNetView), typeof(Rigidbody));
                    CapsuleCollider shape = body.AddComponent<CapsuleCollider>();
                    (shape.radius, shape.height, shape.center) = (0.5f, 1.8f, new Vector3(0f, 0.9f, 0f));
                    Character character = body.AddComponent<Character>();
                    (character.m_speed, character.m_flying) = (2f, flying);
                    BaseAI ai = body.AddComponent<MonsterAI>();
                    // The path request is what the test relies on to set m_pathAgentType; the path
                    // found is not checked.
                    ai.FindPath(new Vector3(10f, 0f, 0f));
                    return ai;
                }
                BaseAI walker = Walker("NavigationTroll", false), flyer = Walker("NavigationBat", true);
                (troll, bat) = (walker.gameObject, flyer.gameObject);
                Assert.NotEqual(Pathfinding.AgentType.Humanoid, walker.m_pathAgentType);
                // The enum value doubles as the index into the profile list.
                NavMeshBuildSettings fitted = ((Pathfinding.AgentSettings)profiles[(int)walker.m_pathAgentType]).m_build;
                // Compared to three decimal places: 0.6 against the capsule's 0.5 radius.
                Assert.Equal(0.6f, fitted.agentRadius, 3);
                // A flying creature keeps its native profile.
                Assert.Equal(Pathfinding.AgentType.Humanoid, flyer.m_pathAgentType);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, troll, bat }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Pathfinding.instance) = (net, scene, objects, navigation);
            }
        }
    }
}
