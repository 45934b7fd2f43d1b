/*
 * Checks the harvest radius this plugin gives PlantEasily. It follows the HarvestRadius setting,
 * grows with the local player's pickup-range effect, and at zero leaves PlantEasily's own radius
 * as it is. The PlantEasily entry is reset to 3 afterwards.
 */
using Advize_PlantEasily;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BulkPickupTests
    {
        [Fact]
        public void HarvestRadiusFollowsTheSettingAndGrowsWithPickupRange()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            // PlantEasily's own config entry is kept so finally can put its radius back to 3.
            ConfigEntryBase plantRadius = Chainloader.PluginInfos["advize.PlantEasily"].Instance.Config[new ConfigDefinition("Harvesting", "HarvestRadius")];
            GameObject body = new GameObject("Harvester");
            try
            {
                Plugin.HarvestRadius.Value = 8f;
                Assert.Equal(8f, ModContext.config.HarvestRadius);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyPickupRange, 50f);
                // A 50 pickup-range effect raises the radius by half: 8 × 1.5 = 12.
                Assert.Equal(12f, ModContext.config.HarvestRadius);
                // Zero leaves PlantEasily's own radius alone.
                Plugin.HarvestRadius.Value = 0f;
                // At zero the setting writes nothing, so PlantEasily keeps the 12 already set.
                Assert.Equal(12f, ModContext.config.HarvestRadius);
            }
            finally
            {
                // The setting is reset first, then PlantEasily's radius and the local player are
                // put back.
                Plugin.HarvestRadius.Value = 0f;
                plantRadius.BoxedValue = 3f;
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
