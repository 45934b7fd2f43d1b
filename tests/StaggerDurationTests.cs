using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StaggerDurationTests
    {
        // EpicLoot's prefix of CharacterAnimEvent.CustomFixedUpdate for one character and its animator.
        private static float FixedUpdate(Character character, float speed)
        {
            Animator animator = character.m_animator;
            animator.speed = speed;
            ModifyStaggerDuration_CharacterAnimEvent_FixedUpdate_Patch.Prefix(character, ref animator);
            return animator.speed;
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
