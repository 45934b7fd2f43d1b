/*
 * Checks Bulk Up on the local player: it lowers health regeneration and adds maximum health in
 * proportion to the effect's value.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BulkUpRegenTests
    {
        [Fact]
        public void BulkUpTradesRegenerationForHealthOnTheLocalPlayer()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("BulkPlayer").AddComponent<Player>();
            try
            {
                // With no effect stored, regeneration stays 10 and no health is added.
                Assert.Equal((10f, 0f), (BulkupEffect.GetHealthRegenWithBulkUp(10f), BulkupEffect.GetAdditionalHealthWithBulkUp(100f)));
                EquipmentEffectCache.Store(player, MagicEffectType.BulkUp, 0.25f);
                // A value of 0.25 cuts regeneration by a quarter, 10 to 7.5, and adds a quarter of
                // 100 base health, 25.
                Assert.Equal((7.5f, 25f), (BulkupEffect.GetHealthRegenWithBulkUp(10f), BulkupEffect.GetAdditionalHealthWithBulkUp(100f)));
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
