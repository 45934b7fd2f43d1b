using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BountyRouteRetryTests
    {
        [Fact]
        public void ABountyWaitsForItsUnbuiltRouteAndAsksAgainOnceItIsBuilt()
        {
            _ = StartedPlugin.Plugin;
            using NavigationWorld world = new NavigationWorld();
            // Two sleeping creatures, so that only a bounty mark keeps one waiting.
            MonsterAI bounty = world.Creature("RouteBounty", Vector3.zero), plain = world.Creature("RoutePlain", new Vector3(0f, 0f, 3f));
            bounty.m_sleeping = plain.m_sleeping = true;
            bounty.m_nview.GetZDO().Set(BountyCreature.IdKey, "bounty-7");
            Vector3 camp = new Vector3(100f, 0f, 0f);
            // The navigation under the target is not built yet: the plain creature gives up, the bounty keeps its goal.
            Assert.False(bounty.MoveTo(0.1f, camp, 1f, true));
            Assert.True(plain.MoveTo(0.1f, camp, 1f, true));
            world.Build();
            Frames.Step(1f);
            // A second on, the bounty asks again and heads for the camp; the plain creature still holds its failure.
            Assert.False(bounty.MoveTo(0.1f, camp, 1f, true));
            Assert.True(bounty.m_character.m_moveDir.x > 0.9f);
            Assert.True(plain.MoveTo(0.1f, camp, 1f, true));
        }
    }
}
