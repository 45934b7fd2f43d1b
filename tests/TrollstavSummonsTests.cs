using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TrollstavSummonsTests
    {
        [Fact]
        public void ATrollsTrainingGoesToItsCastersBloodMagic()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scenes, ZDOMan objects, Player local) = (ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            List<GameObject> made = new List<GameObject> { world };
            try
            {
                world.transform.Find("Skeleton_Friendly").GetComponent<Tameable>().m_levelUpFactor = 0.5f;
                scene.Awake();
                new ZDOMan(64);
                GameObject body = new GameObject("Caster");
                made.Add(body);
                Player caster = Player.m_localPlayer = body.AddComponent<Player>();
                (caster.m_playerID, caster.m_skills) = (42L, body.AddComponent<Skills>());
                Skills.Skill blood = caster.GetSkills().GetSkill(Skills.SkillType.BloodMagic);
                float Train(string prefab, long summoner, string staff)
                {
                    GameObject summon = new GameObject(prefab + "(Clone)", typeof(ZNetView));
                    made.Add(summon);
                    ZDO data = summon.GetComponent<ZNetView>().GetZDO();
                    data.Set("valheim.epiclootprogressionfix.summoner", summoner);
                    data.Set("valheim.epiclootprogressionfix.summoning-staff", staff);
                    float before = blood.m_accumulator;
                    summon.AddComponent<Character>().RaiseSkill(Skills.SkillType.Unarmed, 1f);
                    return blood.m_accumulator - before;
                }
                // The caster's troll passes on half of what it learns; another caster's troll and a skeleton pass nothing here.
                Assert.Equal(0.5f, Train("Troll_Summoned", 42L, "StaffRedTroll"), 3);
                Assert.Equal(0f, Train("Troll_Summoned", 77L, "StaffRedTroll"), 3);
                Assert.Equal(0f, Train("Skeleton_Friendly", 42L, "StaffSkeleton"), 3);
            }
            finally
            {
                foreach (GameObject gone in made)
                    Object.Destroy(gone);
                (ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (scenes, objects, local);
            }
        }
    }
}
