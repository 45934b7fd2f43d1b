using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QueuedBowCancellationTests
    {
        [Fact]
        public void ACancelledAttackNeverTriggersButAnotherDoes()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZRoutedRpc routes, Player local) = (ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            new ZDOMan(64);
            new ZRoutedRpc(false);
            Player player = Player.m_localPlayer = new GameObject("BowCancelPlayer", typeof(ZNetView)).AddComponent<Player>();
            try
            {
                player.m_stamina = player.m_maxStamina = 1000f;
                player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Bow, m_skillType = Skills.SkillType.Bows } };
                Assert.True(player.StartAttack(null, false));
                Attack cancelled = player.m_currentAttack;
                player.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false);
                cancelled.m_attackDone = false;
                cancelled.OnAttackTrigger();
                Assert.False(cancelled.m_attackDone);
                Attack other = new Attack { m_character = player, m_weapon = player.m_rightItem };
                other.OnAttackTrigger();
                Assert.True(other.m_attackDone);
            }
            finally
            {
                AttackCancel.AttackAllowedAt = 0f;
                (ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (objects, routes, local);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
