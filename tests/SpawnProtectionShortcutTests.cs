/*
 * Checks that with a hammer in the right hand, holding Ctrl together with SpawnProtectionToggleKey
 * stops Player.CheckKeyboardRadialPressed from reporting the radial button. The same keys with
 * another tool leave it working. A fresh ZInput with OpenRadial bound and already marked pressed
 * supplies the button. ZInput.instance and the local player are restored in the finally.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpawnProtectionShortcutTests
    {
        [Fact]
        public void CtrlAndTheToggleKeyWithTheHammerKeepTheRadialMenuShut()
        {
            _ = StartedPlugin.Plugin;
            (ZInput input, Player local) = (ZInput.instance, Player.m_localPlayer);
            Player player = new GameObject("Builder").AddComponent<Player>();
            try
            {
                ZInput keys = new ZInput();
                keys.AddButton("OpenRadial", "<Keyboard>/g");
                keys.GetButtonDef("OpenRadial").m_pressed = true;
                Player.m_localPlayer = player;
                ItemDrop.ItemData hammer = new ItemDrop.ItemData();
                hammer.m_shared.m_name = "$item_hammer";
                // m_rightItem is private on Humanoid, so a field reference sets the held item
                // directly; renaming this item later changes which tool the player holds.
                AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem")(player) = hammer;
                Input.Held.Add(Plugin.SpawnProtectionToggleKey.Value);
                // G alone opens the radial menu as usual.
                Assert.True(player.CheckKeyboardRadialPressed());
                Input.Held.Add(KeyCode.LeftControl);
                Assert.False(player.CheckKeyboardRadialPressed());
                // With an axe in hand, Ctrl+G is no shortcut.
                hammer.m_shared.m_name = "$item_axe_stone";
                Assert.True(player.CheckKeyboardRadialPressed());
            }
            finally
            {
                Input.Held.Clear();
                (ZInput.instance, Player.m_localPlayer) = (input, local);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
