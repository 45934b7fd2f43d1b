using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamedFireAvoidanceTests
    {
        [Fact]
        public void ATameIsKeptOutOfABurningAreaAndWalksOutOfIt()
        {
            _ = StartedPlugin.Plugin;
            using NavigationWorld world = new NavigationWorld();
            world.LoadZones();
            // A fire two metres wide, five metres east, as a campfire's burning area.
            GameObject fire = world.Add(new GameObject("AvoidFire"));
            fire.SetActive(false);
            fire.transform.position = new Vector3(5f, 0f, 0f);
            fire.AddComponent<SphereCollider>().radius = 2f;
            fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
            fire.SetActive(true);
            MonsterAI tame = world.Creature("AvoidWolf", Vector3.zero), wild = world.Creature("AvoidBoar", new Vector3(0f, 0f, 2f));
            tame.m_character.m_tamed = true;
            Frames.Step(0.3f);
            // Sent into the fire, the tame goes to its edge; the wild one goes where it is sent.
            tame.MoveTo(0.1f, fire.transform.position, 0.5f, false);
            wild.MoveTo(0.1f, fire.transform.position + new Vector3(0f, 0f, 2f), 0.5f, false);
            Assert.InRange(tame.m_lastFindPathTarget.x, 0.5f, 2f);
            Assert.Equal(5f, wild.m_lastFindPathTarget.x);
            Assert.False(tame.IsValidRandomMovePoint(fire.transform.position));
            Assert.True(wild.IsValidRandomMovePoint(fire.transform.position));
            // Standing a metre inside the fire, the tame steps to where it burns less; the wild one stands.
            tame.transform.position = new Vector3(4f, 0f, 0f);
            wild.transform.position = new Vector3(4f, 0f, 0.5f);
            (tame.m_character.m_moveDir, wild.m_character.m_moveDir) = (Vector3.zero, Vector3.zero);
            Frames.Step(0.3f);
            tame.UpdateAI(0.1f);
            wild.UpdateAI(0.1f);
            Vector3 step = tame.m_character.m_moveDir.normalized;
            Assert.True(Vector3.Distance(tame.transform.position + step, fire.transform.position) > 1.3f, step.ToString());
            Assert.Equal(Vector3.zero, wild.m_character.m_moveDir);
            // An attack on a foe across the fire is held back; the wild one swings.
            Character foe = world.Add(new GameObject("AvoidFoe", typeof(ZNetView))).AddComponent<Character>();
            foe.transform.position = new Vector3(10f, 0f, 0f);
            foreach (MonsterAI ai in new[] { tame, wild })
            {
                ai.transform.position = new Vector3(0f, 0f, ai == tame ? 0f : 0.5f);
                ((Humanoid)ai.m_character).m_rightItem = new ItemDrop.ItemData { m_shared = { m_name = "claw", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon } };
            }
            Frames.Step(0.3f);
            Assert.False(tame.DoAttack(foe, false));
            wild.DoAttack(foe, false);
            Assert.Null(((Humanoid)tame.m_character).m_currentAttack);
            Assert.NotNull(((Humanoid)wild.m_character).m_currentAttack);
        }
    }
}
