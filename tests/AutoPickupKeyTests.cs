using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using QuickSlots = EquipmentAndQuickSlots.EquipmentAndQuickSlots;

namespace EpicLootProgressionFix.Tests
{
    public class AutoPickupKeyTests
    {
        [Fact]
        public void AutoPickupLeavesVWhenAQuickSlotUsesIt()
        {
            _ = StartedPlugin.Plugin;
            ZInput input = ZInput.instance;
            KeyboardShortcut fourth = QuickSlots.HotkeyBindings[3].Value;
            try
            {
                // The fourth quick slot is on V: loading the bindings moves auto pickup to the right bracket.
                Assert.Equal(KeyCode.V, fourth.MainKey);
                ZInput bindings = new ZInput();
                Assert.Equal("<Keyboard>/rightBracket", bindings.GetButtonDef("AutoPickup").GetActionPath(true));
                // With no quick slot on V, a reset keeps auto pickup on V.
                QuickSlots.HotkeyBindings[3].Value = new KeyboardShortcut(KeyCode.T);
                bindings.Reset();
                Assert.Equal("<Keyboard>/v", bindings.GetButtonDef("AutoPickup").GetActionPath(true));
                // A personal binding other than V is kept even when V is taken again.
                QuickSlots.HotkeyBindings[3].Value = fourth;
                bindings.GetButtonDef("AutoPickup").Rebind("<Keyboard>/g");
                AccessTools.Method(typeof(ZInput), "OnRebindComplete").Invoke(bindings, null);
                Assert.Equal("<Keyboard>/g", bindings.GetButtonDef("AutoPickup").GetActionPath(true));
            }
            finally
            {
                QuickSlots.HotkeyBindings[3].Value = fourth;
                ZInput.instance = input;
            }
        }
    }
}
