/*
 * Draws a bow with the local player and checks three outcomes for the queued Attack. With the bow
 * still held, its trigger completes it. Shutting down ZNet marks it done. After the right hand
 * switches to an axe and controls are set again, the trigger has no effect. The test saves
 * ZDOMan's session ID first and swaps in a ZDOMan, ZRoutedRpc and ZNet. The finally block zeroes
 * AttackCancel.AttackAllowedAt and restores the statics and session ID.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QueuedBowCancellationTests
    {
        [Fact]
        public void ADrawnShotIsDroppedWhenTheBowIsPutAwayOrThePlayerLeaves()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            // Read before the new ZDOMan is made, so the static session ID can be written back at
            // the end.
            long session = ZDOMan.GetSessionID();
            new ZDOMan(64);
            new ZRoutedRpc(false);
            GameObject world = new GameObject("BowQueueWorld");
            Player player = Player.m_localPlayer = new GameObject("BowCancelPlayer", typeof(ZNetView)).AddComponent<Player>();
            try
            {
                ZNet.instance = world.AddComponent<ZNet>();
                player.m_stamina = player.m_maxStamina = 1000f;
                ItemDrop.ItemData bow = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Bow, m_skillType = Skills.SkillType.Bows } };
                bow.m_shared.m_attack.m_bowDraw = true;
                ItemDrop.ItemData axe = new ItemDrop.ItemData { m_shared = { m_skillType = Skills.SkillType.Axes } };
                // Puts the bow in the right hand and returns the attack that StartAttack began,
                // failing the test if the attack was refused.
                Attack Draw()
                {
                    player.m_rightItem = bow;
                    Assert.True(player.StartAttack(null, false));
                    return player.m_currentAttack;
                }
                // A shot still held with the bow in hand looses when its trigger comes.
                Attack kept = Draw();
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
                kept.OnAttackTrigger();
                Assert.True(kept.m_attackDone);
                // Logging out aborts the shot in flight.
                Attack leaving = Draw();
                // Shutting down ZNet while the shot is still held must end that attack.
                ZNet.instance.Shutdown();
                Assert.True(leaving.m_attackDone);
                // Putting the bow away for an axe, without blocking, drops the shot: its trigger never fires.
                Attack swapped = Draw();
                player.m_rightItem = axe;
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
                // Cleared first, so a true value after the trigger could only come from the
                // trigger itself.
                swapped.m_attackDone = false;
                swapped.OnAttackTrigger();
                Assert.False(swapped.m_attackDone);
            }
            finally
            {
                // This static value outlives the test, so it is zeroed before other tests run.
                AttackCancel.AttackAllowedAt = 0f;
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, objects, routes, local);
                // The session ID is a private static field, so it is written back through
                // Traverse.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
            }
        }
    }
}
