/*
 * Casts the SummonSpirits spawn ability with a spirit caller staff and checks, through
 * SummonOwnership.SummonerId, who each summon belongs to. Cast clones the scene's troll as a tamed
 * body with the given prefab name and makes it the ability's only spawn prefab. It then
 * instantiates and sets up the ability for the caster, steps one frame and returns the newest
 * character with that name. Every summon and the shaman go into made, which the finally block
 * destroys. The using statement disposes the scene.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonOwnershipTests
    {
        [Fact]
        public void CastSpiritsShareOneLimitACastOrFollowedSummonRemembersItsSummonerAndAPlayerIsNotHeldByTheSharedCap()
        {
            _ = StartedPlugin.Plugin;
            using SpawnScene scene = new SpawnScene();
            List<Character> made = new List<Character>();
            try
            {
                GameObject world = scene.Troll.transform.parent.gameObject;
                Player player = Player.m_localPlayer;
                // 99 is the id SummonerId is expected to return for the player's summons.
                player.m_playerID = 99L;
                Character shaman = scene.Spawn(new Vector3(-20f, 0f, -20f));
                made.Add(shaman);
                SpawnAbility summon = WakingScene.Prefab<SpawnAbility>(world, "SummonSpirits");
                // One level-up setting with a maximum of one spawn is what makes a second spirit
                // animal of another kind replace the first.
                summon.m_levelUpSettings.Add(new SpawnAbility.LevelUpSettings { m_maxSpawns = 1 });
                summon.m_commandOnSpawn = true;
                ItemDrop.ItemData staff = new ItemDrop.ItemData { m_dropPrefab = WakingScene.Prefab<ItemDrop>(world, "StaffSpiritCaller").gameObject };
                Character Cast(Character caster, string prefab, string name)
                {
                    GameObject body = Object.Instantiate(scene.Troll, world.transform);
                    (body.name, body.GetComponent<Character>().m_name, body.GetComponent<Character>().m_tamed) = (prefab, name, true);
                    body.AddComponent<Tameable>();
                    summon.m_spawnPrefab = new[] { body };
                    // The cloned ability object is placed 10 m ahead and given the caster and the
                    // staff's item data.
                    Object.Instantiate(summon.gameObject, new Vector3(0f, 0f, 10f), Quaternion.identity).GetComponent<SpawnAbility>().Setup(caster, Vector3.zero, -1f, null, staff, null);
                    // The ability spawns its creature during the frame step, so the lookup that
                    // follows finds it.
                    Frames.Step();
                    // FindLast picks the most recent character, and StartsWith tolerates any
                    // suffix added to the instance name.
                    made.Add(Character.GetAllCharacters().FindLast(character => character.name.StartsWith(prefab)));
                    return made[made.Count - 1];
                }
                // The player's second spirit animal, of another kind, sends the first one away, and is recorded as the player's.
                Character wolf = Cast(player, "Wolf_spiritcaller", "$enemy_wolf"), boar = Cast(player, "Boar_spiritcaller", "$enemy_boar");
                // Unity's bool conversion is false for a destroyed object, so the wolf is gone.
                Assert.False(wolf);
                Assert.Equal(99L, SummonOwnership.SummonerId(boar));
                // A skeleton a monster raised is nobody's until it follows the player.
                Character skeleton = Cast(shaman, "Skeleton_Friendly", "$enemy_skeleton");
                // A monster caster records no owner, so the id reads 0.
                Assert.Equal(0L, SummonOwnership.SummonerId(skeleton));
                skeleton.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
                // Being told to follow the player is enough to record the player's id.
                Assert.Equal(99L, SummonOwnership.SummonerId(skeleton));
                // The game's cap of one raised skeleton at a time holds no player back: the player's comes and the older one leaves.
                summon.m_maxSpawned = 1;
                Assert.NotSame(skeleton, Cast(player, "Skeleton_Friendly", "$enemy_skeleton"));
                Assert.False(skeleton);
            }
            finally
            {
                // Unity's bool test skips summons that were already destroyed during the test.
                foreach (Character character in made) if (character) Object.Destroy(character.gameObject);
            }
        }
    }
}
