using System.Collections;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureRouteReadinessTests
    {
        [Fact]
        public void AnAwakeCreatureKeepsItsGoalWhileTheRouteIsBuiltAndAsksForTheTilesBetween()
        {
            _ = StartedPlugin.Plugin;
            using NavigationWorld world = new NavigationWorld();
            world.LoadZones();
            MonsterAI wolf = world.Creature("RouteWolf", Vector3.zero), sleeper = world.Creature("RouteSleeper", new Vector3(0f, 0f, 3f));
            sleeper.m_sleeping = true;
            Vector3 den = new Vector3(128f, 0f, 0f);
            // Nothing is built yet: the awake creature keeps its goal, a sleeping one gives the move up.
            Assert.False(wolf.MoveTo(0.1f, den, 1f, false));
            Assert.True(sleeper.MoveTo(0.1f, den, 1f, false));
            // The tile halfway, in a loaded zone, is asked for too.
            IDictionary tiles = Traverse.Create(world.Navigation).Field("m_tiles").GetValue<IDictionary>();
            Assert.True(tiles.Contains(new Vector3Int(1, 0, (int)wolf.m_pathAgentType)));
            world.Build(12);
            Frames.Step(1f);
            Assert.False(wolf.MoveTo(0.1f, den, 1f, false));
            Assert.True(wolf.m_character.m_moveDir.x > 0.9f);
        }
    }
}
