using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StaggerDurationTests
    {
        // One fixed update of the character's animation events, which EpicLoot's prefix runs before.
        private static float FixedUpdate(Character character, float speed)
        {
            CharacterAnimEvent events = character.GetComponent<CharacterAnimEvent>() ?? character.gameObject.AddComponent<CharacterAnimEvent>();
            (events.m_character, events.m_animator) = (character, character.m_animator);
            character.m_animator.speed = speed;
            events.CustomFixedUpdate(0.02f);
            return character.m_animator.speed;
        }

        [Fact]
        public void StaggerAnimationLastsTheTaggedSeconds()
        {
            Assert.NotNull(StartedPlugin.Plugin);
            ZDOMan objects = ZDOMan.instance;
            new ZDOMan(64);
            GameObject creature = new GameObject("Troll", typeof(ZNetView), typeof(Animator));
            ZDO zdo = creature.GetComponent<ZNetView>().GetZDO();
            try
            {
                Character character = creature.AddComponent<Character>();
                character.m_nview = creature.GetComponent<ZNetView>();
                character.m_animator = creature.GetComponent<Animator>();
                zdo.Set("el-sd", 4f);
                character.m_staggering = true;
                // A four-second stagger plays its animation at a quarter speed.
                Assert.Equal(0.25f, FixedUpdate(character, 1f));
                // A paused animator stays paused.
                Assert.Equal(0f, FixedUpdate(character, 0f));
                // A stagger of a second or less keeps the speed.
                zdo.Set("el-sd", 0.5f);
                Assert.Equal(1f, FixedUpdate(character, 1f));
                // A character that is not staggering keeps its speed.
                zdo.Set("el-sd", 4f);
                character.m_staggering = false;
                Assert.Equal(1f, FixedUpdate(character, 1f));
            }
            finally
            {
                Object.Destroy(creature);
                ZDOExtraData.Release(zdo.m_uid);
                ZDOMan.instance = objects;
            }
        }
    }
}
