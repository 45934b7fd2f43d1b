/*
 * Verifies that item icons follow the icon-size setting without the setting holding them. Two
 * icons are set up under one grid. The setting's SettingChanged delegate is read by reflection to
 * confirm that no ItemIconUpdater is a handler target. A change to the value then rescales both
 * icons, and after one icon is destroyed, a further change still rescales the other. The setting
 * is reset to 1 and the grid destroyed at the end.
 */
using System;
using System.Linq;
using BetterUI;
using BetterUI.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class InventoryIconLifetimeTests
    {
        [Fact]
        public void IconsFollowTheSizeSettingWithoutHoldingOnToIt()
        {
            _ = StartedPlugin.Plugin;
            GameObject grid = new GameObject("IconGrid");
            try
            {
                ItemIconUpdater first = Ui.Child<ItemIconUpdater>(grid, "Icon1"), second = Ui.Child<ItemIconUpdater>(grid, "Icon2");
                first.Setup();
                second.Setup();
                // No icon is held by the setting's event.
                Delegate handlers = (Delegate)AccessTools.Field(Main.iconScaleSize.GetType(), "SettingChanged").GetValue(Main.iconScaleSize);
                Assert.DoesNotContain(handlers.GetInvocationList(), handler => handler.Target is ItemIconUpdater);
                Main.iconScaleSize.Value = 1.5f;
                Assert.Equal(new Vector3(1.5f, 1.5f, 1f), first.transform.localScale);
                Assert.Equal(new Vector3(1.5f, 1.5f, 1f), second.transform.localScale);
                // A destroyed icon is skipped.
                Object.Destroy(first.gameObject);
                Main.iconScaleSize.Value = 0.5f;
                Assert.Equal(new Vector3(0.5f, 0.5f, 1f), second.transform.localScale);
            }
            finally
            {
                Main.iconScaleSize.Value = 1f;
                Object.Destroy(grid);
            }
        }
    }
}
