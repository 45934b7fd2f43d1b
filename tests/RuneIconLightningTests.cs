/*
 * Checks that a rune's icon is swapped for an image file from a rune-icons folder next to the
 * plugin assembly when a file matches the icon's name, and left unchanged otherwise. The test
 * writes one file, builds rune-like items whose single sprite has a chosen name, and reads
 * GetIcon. The file is then deleted, and the folder too if the test created it.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneIconLightningTests
    {
        [Fact]
        public void RuneIconsComeFromTheFilesBesideThePluginWhereOneIsThere()
        {
            _ = StartedPlugin.Plugin;
            // The folder is found beside the assembly that holds Plugin, wherever the tests are
            // run from.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "rune-icons");
            string file = Path.Combine(folder, "lit-rune.png");
            // Remembered so the finally block removes the folder only if this test made it.
            bool existed = Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(file, new byte[] { 137, 80, 78, 71 });
            try
            {
                ItemDrop.ItemData Rune(string icon, string name = "Etched Fire")
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData();
                    (item.m_shared.m_itemType, item.m_shared.m_ammoType, item.m_shared.m_name) = (ItemDrop.ItemData.ItemType.Tool, "Fire|Runestone", name);
                    Sprite sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
                    sprite.name = icon;
                    item.m_shared.m_icons = new[] { sprite };
                    return item;
                }
                // lit-rune.png lines up with the sprite named Lit_Rune.
                Sprite lit = Rune("Lit_Rune").GetIcon();
                Assert.Equal("lit-rune-40-percent-lightning", lit.name);
                // The original sprite's pivot would be (32,32) in pixels for a 64×64 texture
                // centred at (0.5,0.5), so (1,1) shows a different sprite came back.
                Assert.Equal(new Vector2(1f, 1f), lit.pivot);
                // No file for this rune, and a sword of the same icon: both keep their own.
                Assert.Equal("Unlit_Rune", Rune("Unlit_Rune").GetIcon().name);
                // The same icon on an item named $item_sword is not treated as a rune, so it keeps
                // the original.
                Assert.Equal("Lit_Rune", Rune("Lit_Rune", "$item_sword").GetIcon().name);
            }
            finally
            {
                File.Delete(file);
                if (!existed)
                    Directory.Delete(folder);
            }
        }
    }
}
