/*
 * Checks how MonsterAI steers a hurt flying witch with m_fleeIfHurtWhenTargetCantBeReached set.
 * With a clear line to a hunter 12 m away she keeps closing in; with a wall between them she keeps
 * pursuing for a while and then turns away. Chase builds the scene and calls UpdateAI once after
 * each 2.1 s frame step. It records the x of her move direction and restores the ZNet, ZNetScene
 * and ZDOMan singletons afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HexenReachabilityTests
    {
        // A hurt flying Jotun witch chasing a hunter 12 m away, with or without a wall on the straight line between them;
        // returns which way she heads at 2.1 s steps (+x: pursuing, -x: retreating).
        private static float[] Chase(bool walled)
        {
            (ZNet, ZNetScene, ZDOMan) saved = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            // A fresh ZDOMan replaces the singleton for the chase only.
            new ZDOMan(64);
            GameObject world = new GameObject("HexenWorld", typeof(ZNet), typeof(ZNetScene));
            GameObject witchBody = new GameObject("JotunWitch", typeof(ZNetView), typeof(Rigidbody));
            GameObject hunterBody = new GameObject("HexenHunter", typeof(ZNetView));
            GameObject wall = new GameObject("HexenWall");
            try
            {
                // Witch and hunter share the character layer.
                int characters = LayerMask.NameToLayer("character");
                (witchBody.layer, hunterBody.layer) = (characters, characters);
                witchBody.transform.position = new Vector3(0f, 5f, 0f);
                Humanoid witch = witchBody.AddComponent<Humanoid>();
                (witch.m_flying, witch.m_faction) = (true, Character.Faction.AnimalsVeg);
                // The only weapon has an AI attack range of 4 m, less than the 12 m to the hunter,
                // so she has to move rather than attack.
                witch.m_inventory = new Inventory("HexenBlast", null, 2, 1);
                witch.m_inventory.AddItem(new ItemDrop.ItemData
                {
                    m_shared = { m_name = "magic blast", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_aiAttackRange = 4f, m_attack = new Attack { m_attackAnimation = "magicblast" } }
                });
                MonsterAI ai = witchBody.AddComponent<MonsterAI>();
                (ai.m_fleeIfHurtWhenTargetCantBeReached, ai.m_timeSinceHurt, ai.m_timeSinceAttacking) = (true, 5f, 40f);
                // The hunter stands level with the witch along +x, so pursuit shows as a positive
                // heading x.
                hunterBody.AddComponent<Character>().transform.position = new Vector3(12f, 5f, 0f);
                BoxCollider block = wall.AddComponent<BoxCollider>();
                (wall.transform.position, block.size) = (new Vector3(6f, 5f, 0f), new Vector3(1f, walled ? 10f : 0.01f, walled ? 10f : 0.01f));
                // The tiny box is also moved 50 m down, well off the line.
                if (!walled) wall.transform.position += Vector3.down * 50f;
                float[] headings = new float[5];
                for (int step = 0; step < headings.Length; step++)
                {
                    // Samples fall at 2.1, 4.2, 6.3, 8.4 and 10.5 s.
                    Frames.Step(2.1f);
                    ai.UpdateAI(0.1f);
                    headings[step] = witch.m_moveDir.x;
                }
                return headings;
            }
            finally
            {
                Object.Destroy(wall);
                Object.Destroy(hunterBody);
                Object.Destroy(witchBody);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = saved;
            }
        }

        [Fact]
        public void AHurtFlyingWitchRetreatsOnlyAfterEightBlockedSecondsOfPursuit()
        {
            _ = StartedPlugin.Plugin;
            // A clear line: she keeps closing in.
            Assert.All(Chase(false), heading => Assert.True(heading > 0.5f, heading.ToString()));
            // A wall between: she still chases 6.3 s after the first blocked check, and turns away at 8.4 s.
            float[] walled = Chase(true);
            // Index 0 is the first check; index 3 comes 6.3 s after it.
            Assert.True(walled[0] > 0.5f && walled[3] > 0.5f, string.Join(" ", walled));
            // Index 4 comes 8.4 s after the first check.
            Assert.True(walled[4] < -0.5f, string.Join(" ", walled));
        }
    }
}
