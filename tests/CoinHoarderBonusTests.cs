/*
 * Checks the Coin Hoarder value a player gets from small purses. CoinPurse.Refund adds coins, and
 * a negative amount takes them back out. GetCoinHoarderValue is read against an incoming value of
 * 5.
 */
using EpicLoot.General;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CoinHoarderBonusTests
    {
        [Fact]
        public void SmallPursesGiveABonusScaledByCoins()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("HoarderPlayer").AddComponent<Player>();
            try
            {
                CoinPurse.Refund(player, 500);
                // Compared to four decimal places, so float rounding in the log term does not fail
                // the check.
                Assert.Equal(0.5f * Mathf.Log10(5000f) * 6.258f / 150f, CoinHoarder.GetCoinHoarderValue(player, 5f), 4);
                Assert.Equal(0f, CoinHoarder.GetCoinHoarderValue(player, 0f));
                CoinPurse.Refund(player, -500);
                // With the purse back at zero, the result is zero even for a nonzero incoming
                // value.
                Assert.Equal(0f, CoinHoarder.GetCoinHoarderValue(player, 5f));
                // Past 1000 coins, and with no player, EpicLoot's own value stands.
                CoinPurse.Refund(player, 2000);
                Assert.Equal(5f, CoinHoarder.GetCoinHoarderValue(player, 5f));
                Assert.Equal(5f, CoinHoarder.GetCoinHoarderValue(null, 5f));
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }
    }
}
