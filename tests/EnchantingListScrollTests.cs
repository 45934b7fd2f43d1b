/*
 * Checks that MultiSelectItemList.CenterOnItem moves the list container only while ZInput reports
 * a gamepad, and restores the static flag afterwards.
 */
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingListScrollTests
    {
        [Fact]
        public void TheListRecentresOnlyWhileAGamepadIsInUse()
        {
            _ = StartedPlugin.Plugin;
            bool gamepad = ZInput.m_gamepadActive;
            GameObject screen = new GameObject("EnchantList"), container = new GameObject("Container", typeof(RectTransform)), row = new GameObject("Row", typeof(RectTransform));
            try
            {
                MultiSelectItemList list = screen.AddComponent<MultiSelectItemList>();
                list.ListContainer = container.GetComponent<RectTransform>();
                // The row is placed 120 below the container's origin.
                MultiSelectItemListElement element = row.AddComponent<MultiSelectItemListElement>();
                ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -120f);
                ZInput.m_gamepadActive = false;
                list.CenterOnItem(element);
                // Without a gamepad, the container stays at 0.
                Assert.Equal(0f, list.ListContainer.anchoredPosition.y);
                ZInput.m_gamepadActive = true;
                list.CenterOnItem(element);
                // With a gamepad, the container moves up by the row's 120 offset, which brings the
                // row back to the container's origin.
                Assert.Equal(120f, list.ListContainer.anchoredPosition.y);
            }
            finally
            {
                // The flag is static, so leaving it set would change later tests.
                ZInput.m_gamepadActive = gamepad;
                foreach (GameObject each in new[] { screen, container, row }) Object.Destroy(each);
            }
        }
    }
}
