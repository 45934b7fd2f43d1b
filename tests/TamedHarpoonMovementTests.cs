/*
 * Checks how tamed creatures move while under the Harpooned status effect and after it ends. Tame
 * builds a tamed Character with a MonsterAI, a ZNetView and a Rigidbody, then gives it an
 * SE_Harpooned. While the effect is on, UpdateMotion clears the move direction. When the effect is
 * removed, a creature with no follow target stores its current position in its ZDO under
 * TamedHarpoonMovement.Home. One following the player stores nothing. Once the effect is gone,
 * UpdateMotion leaves the move direction as set.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamedHarpoonMovementTests
    {
        [Fact]
        public void HarpoonedTameYieldsToThePullAndStaysWhereItWasLetGo()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject player = new GameObject("HarpoonPlayer");
            Character lox = null, wolf = null;
            try
            {
                new ZDOMan(64);
                Character Tame(string name, Vector3 at)
                {
                    GameObject body = new GameObject(name, typeof(ZNetView), typeof(Rigidbody));
                    body.transform.position = at;
                    Character creature = body.AddComponent<Character>();
                    body.AddComponent<MonsterAI>();
                    creature.m_tamed = true;
                    SE_Harpooned harpoon = ScriptableObject.CreateInstance<SE_Harpooned>();
                    // The name matters because the effect is removed later by the stable hash of
                    // "Harpooned".
                    harpoon.name = "Harpooned";
                    creature.GetSEMan().AddStatusEffect(harpoon);
                    return creature;
                }
                (lox, wolf) = (Tame("HarpoonLox", new Vector3(3f, 0f, 4f)), Tame("HarpoonWolf", new Vector3(-2f, 0f, 1f)));
                // While pulled, the lox's own steering is dropped.
                lox.m_moveDir = Vector3.forward;
                lox.UpdateMotion();
                Assert.Equal(Vector3.zero, lox.m_moveDir);
                // Let go, the lox makes its home where it is; a follower keeps following and gets none.
                wolf.GetComponent<MonsterAI>().SetFollowTarget(player);
                // Removing the effect is the point where the lox's home is expected to be written;
                // (3, 0, 4) is its spawn position, read back below.
                foreach (Character creature in new[] { lox, wolf }) creature.GetSEMan().RemoveStatusEffect("Harpooned".GetStableHashCode());
                Assert.Equal(new Vector3(3f, 0f, 4f), lox.m_nview.GetZDO().GetVec3(TamedHarpoonMovement.Home, Vector3.zero));
                // Vector3.zero is also the default passed to GetVec3, so this asserts that no Home
                // value was stored for the follower.
                Assert.Equal(Vector3.zero, wolf.m_nview.GetZDO().GetVec3(TamedHarpoonMovement.Home, Vector3.zero));
                // Free again, it steers itself.
                lox.m_moveDir = Vector3.forward;
                lox.UpdateMotion();
                Assert.Equal(Vector3.forward, lox.m_moveDir);
            }
            finally
            {
                foreach (Character creature in new[] { lox, wolf }) if (creature) Object.Destroy(creature.gameObject);
                Object.Destroy(player);
                // Only ZDOMan is replaced in this test, so only it is restored.
                ZDOMan.instance = objects;
            }
        }
    }
}
