/*
 * Checks that the Oozer lucky-loot exclusion list switches lucky loot off for a BlobElite's drops
 * while a listed player is present, and that a plain Blob keeps lucky loot. A player with a
 * LuckyLoot effect of 1 is stored in the effect cache. Each case reads the coin amount of the
 * first generated drop.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class OozerLuckyLootTests
    {
        [Fact]
        public void ListedPlayerNearbyTurnsOffLuckyLootForAnOozer()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, string exclusions) = (ZNetScene.instance, Plugin.OozerLuckyLootExclusions.Value);
            GameObject world = new GameObject("OozerWorld"), coins = new GameObject("OozerCoins");
            GameObject oozer = new GameObject("BlobElite"), blob = new GameObject("Blob");
            Player player = new GameObject("OozerPlayer").AddComponent<Player>();
            try
            {
                world.AddComponent<ZNetScene>();
                foreach (GameObject dead in new[] { oozer, blob })
                    dead.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = coins, m_levelMultiplier = false });
                EquipmentEffectCache.Store(player, MagicEffectType.LuckyLoot, 1f);
                int Coins(GameObject dead) => dead.GetComponent<CharacterDrop>().GenerateDropList()[0].Value;
                // The list holds a blank entry and a lower-case "bo"; the player "Bo" still
                // matches, so the name match ignores case.
                Plugin.OozerLuckyLootExclusions.Value = "Ann, ,bo";
                player.m_playerName = "Bo";
                // "Bo" is listed, so the BlobElite drops 1 coin, while the Blob still drops 2 with
                // lucky loot.
                Assert.Equal(1, Coins(oozer));
                Assert.Equal(2, Coins(blob));
                // "Cy" is not listed, so the BlobElite is back to 2.
                player.m_playerName = "Cy";
                Assert.Equal(2, Coins(oozer));
                // An empty list excludes nobody.
                (Plugin.OozerLuckyLootExclusions.Value, player.m_playerName) = ("", "Bo");
                Assert.Equal(2, Coins(oozer));
            }
            finally
            {
                // The player's GameObject was made inline, so it is reached through the component.
                foreach (GameObject gameObject in new[] { oozer, blob, coins, player.gameObject, world }) Object.Destroy(gameObject);
                (ZNetScene.instance, Plugin.OozerLuckyLootExclusions.Value) = (scene, exclusions);
            }
        }
    }
}
