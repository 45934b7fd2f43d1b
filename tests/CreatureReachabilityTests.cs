using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureReachabilityTests
    {
        // A hurt troll whose target stands where no complete path leads (a roof of the given width) runs away only when no spot
        // within its weapon's reach can be walked to, and only after two checks agree.
        private static (float, float) Chase(float roofWidth)
        {
            using NavigationWorld world = new NavigationWorld();
            MonsterAI troll = world.Creature("ReachTroll", Vector3.zero);
            Humanoid body = (Humanoid)troll.m_character;
            body.m_faction = Character.Faction.AnimalsVeg;
            body.m_inventory = new Inventory("ReachClub", null, 2, 1);
            body.m_inventory.AddItem(new ItemDrop.ItemData
            {
                m_shared = { m_name = "club", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_aiAttackRange = 4f, m_attack = new Attack { m_attackAnimation = "swing" } }
            });
            Character hunter = world.Add(new GameObject("ReachHunter", typeof(ZNetView))).AddComponent<Character>();
            hunter.transform.position = new Vector3(10f, 0f, 0f);
            NavMeshObstacle roof = world.Add(new GameObject("ReachRoof")).AddComponent<NavMeshObstacle>();
            (roof.transform.position, roof.carving, roof.size) = (hunter.transform.position, true, new Vector3(roofWidth, 3f, roofWidth));
            troll.UpdateAI(0.1f);
            world.Build();
            Frames.Step(1f);
            (troll.m_timeSinceHurt, troll.m_timeSinceAttacking) = (5f, 40f);
            float first = Step(troll);
            Frames.Step(2.1f);
            float second = Step(troll);
            return (first, second);
        }

        private static float Step(MonsterAI troll)
        {
            troll.UpdateAI(0.1f);
            return troll.m_character.m_moveDir.x;
        }

        [Fact]
        public void AHurtCreatureRetreatsOnlyFromATargetThatNoWalkableSpotCanHit()
        {
            _ = StartedPlugin.Plugin;
            // A small roof leaves spots within reach: the troll keeps closing in.
            (float first, float second) = Chase(2f);
            Assert.True(first > 0.5f && second > 0.5f, $"{first} {second}");
            // A wide roof leaves none: the first failed search is not enough, the second makes it run.
            (first, second) = Chase(16f);
            Assert.True(first > 0.5f, first.ToString());
            Assert.True(second < -0.5f, second.ToString());
        }
    }
}
