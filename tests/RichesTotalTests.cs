/*
 * Checks when and by whom a Riches total is published. Only the local player's cached total
 * reaches its ZDO, and a changed total appears only at the next one-second publication rather than
 * at once. Both players get values through EquipmentEffectCache, time moves forward with
 * Frames.Step, and the ZDOMan and local player globals are restored afterwards.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RichesTotalTests
    {
        [Fact]
        public void LocalPlayerPublishesItsRichesTotalOnceASecond()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject me = null, friend = null;
            try
            {
                new ZDOMan(64);
                (me, friend) = (new GameObject("RichesTotalPlayer", typeof(ZNetView)), new GameObject("RichesTotalFriend", typeof(ZNetView)));
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                Player other = friend.AddComponent<Player>();
                EquipmentEffectCache.Store(player, MagicEffectType.Riches, 40f);
                EquipmentEffectCache.Store(other, MagicEffectType.Riches, 70f);
                // After 1.1 s the first publication has run, so the local ZDO holds 40.
                Frames.Step(1.1f);
                Assert.Equal(40f, player.m_nview.GetZDO().GetFloat(RichesRoll.TotalKey));
                // A new total waits for the next second; another client's player publishes nothing here.
                EquipmentEffectCache.Store(player, MagicEffectType.Riches, 90f);
                // 0.1 s is too short for another publication, so the ZDO must still hold the old
                // 40.
                Frames.Step(0.1f);
                Assert.Equal(40f, player.m_nview.GetZDO().GetFloat(RichesRoll.TotalKey));
                Frames.Step(1.1f);
                Assert.Equal(90f, player.m_nview.GetZDO().GetFloat(RichesRoll.TotalKey));
                // The friend has 70 cached, yet its ZDO stays at 0 because it is not the local
                // player.
                Assert.Equal(0f, other.m_nview.GetZDO().GetFloat(RichesRoll.TotalKey));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { me, friend }) if (gameObject) Object.Destroy(gameObject);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
