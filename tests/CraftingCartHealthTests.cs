using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingCartHealthTests
    {
        [Fact]
        public void ALoadedCartGetsItsBuildersCraftingBonusBack()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject skilled = new GameObject("Cart"), novice = new GameObject("Cart"), plain = new GameObject("Cart"), wall = new GameObject("wood_wall");
            float Loaded(GameObject piece, float? factor, bool cart = true)
            {
                ZNetView view = piece.AddComponent<ZNetView>();
                if (factor.HasValue) view.GetZDO().Set("ProgressionFix Cart Crafting", factor.Value);
                if (cart) piece.AddComponent<Vagon>();
                return piece.AddComponent<WearNTear>().m_health;
            }
            try
            {
                new ZDOMan(64);
                // With the default bonus of 4: a builder at skill 50 gave 3x health, one at 25 gave 2x.
                Assert.Equal(300f, Loaded(skilled, 0.5f));
                Assert.Equal(200f, Loaded(novice, 0.25f));
                // A cart with no stored share, and a wall with one, keep their health.
                Assert.Equal(100f, Loaded(plain, null));
                Assert.Equal(100f, Loaded(wall, 0.5f, cart: false));
            }
            finally
            {
                ZDOMan.instance = objects;
                foreach (GameObject gone in new[] { skilled, novice, plain, wall })
                    Object.Destroy(gone);
            }
        }
    }
}
