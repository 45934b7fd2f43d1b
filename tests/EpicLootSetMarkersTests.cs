/*
 * Checks that the set marker, an Image on a child named setItem under an item slot, is enabled
 * only for items whose EpicLoot magic data carries a SetID. The same rule is checked through
 * API.ApplyMagicItemBackground on the slot and through ItemBackgroundHelper.UpdateIconSetMarker on
 * the image directly.
 */
using EpicLoot;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EpicLootSetMarkersTests
    {
        [Fact]
        public void SetMarkerShowsOnlyForMagicSetItems()
        {
            _ = StartedPlugin.Plugin;
            GameObject slot = new GameObject("SetMarkerSlot", typeof(RectTransform)), marker = new GameObject("setItem", typeof(RectTransform));
            try
            {
                marker.transform.SetParent(slot.transform);
                Image image = marker.AddComponent<Image>();
                ItemDrop.ItemData mundane = new ItemDrop.ItemData(), magic = new ItemDrop.ItemData();
                // This item has a game set name but no magic data; the first assertion shows a
                // plain set name alone leaves the marker hidden.
                mundane.m_shared.m_setName = "troll";
                magic.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Legendary, SetID = "SetMarkerSet" });
                API.ApplyMagicItemBackground(slot, mundane, true);
                Assert.False(image.enabled);
                API.ApplyMagicItemBackground(slot, magic, true);
                Assert.True(image.enabled);
                ItemBackgroundHelper.UpdateIconSetMarker(image, mundane);
                Assert.False(image.enabled);
                ItemBackgroundHelper.UpdateIconSetMarker(image, magic);
                Assert.True(image.enabled);
            }
            finally
            {
                // The marker is a child of the slot and goes with it.
                Object.Destroy(slot);
            }
        }
    }
}
