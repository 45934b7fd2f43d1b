/*
 * Checks that a socket stone is refused when its effect conflicts with an effect already on the
 * item, and that the reason names the conflicting effect with its value. It also checks that two
 * stones are refused side by side when one excludes the other. The test effects are written into
 * the static MagicItemEffectDefinitions.AllDefinitions and removed again in finally.
 */
using EpicLoot;
using EpicLoot.ShardStones;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SocketConflictsTests
    {
        /// <summary>
        /// A rare magic item with one effect of the given type at value 2, used as a socket stone.
        /// </summary>
        internal static ItemDrop.ItemData Stone(string effectType)
        {
            ItemDrop.ItemData stone = new ItemDrop.ItemData();
            stone.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect(effectType, 2) } });
            return stone;
        }

        /// <summary>
        /// Writes the definition through the indexer, replacing any entry of that type, with "{0}"
        /// in the display text for the effect value.
        /// </summary>
        internal static void Define(string type, params string[] excludes)
        {
            MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition { Type = type, DisplayText = type + " {0}" };
            MagicItemEffectDefinitions.AllDefinitions[type].Requirements.ExclusiveEffectTypes.AddRange(excludes);
        }

        [Fact]
        public void AStoneIsRefusedWhenAnEffectOnTheItemExcludesIt()
        {
            _ = StartedPlugin.Plugin;
            // Only the rolled effect lists the stone as excluded; the stone lists nothing, so the
            // exclusion on the item's effect is enough to refuse it.
            Define("ConflictRolled", "ConflictStone");
            Define("ConflictStone");
            Define("ConflictFree");
            // Here the neighbouring stone lists the free one, while the free one lists nothing.
            Define("ConflictNeighbour", "ConflictFree");
            try
            {
                ItemDrop.ItemData gear = new ItemDrop.ItemData();
                // Three sockets leave room for stones, so a refusal below can only come from a
                // conflict.
                gear.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, SocketCount = 3, Effects = { new MagicItemEffect("ConflictRolled", 1) } });
                Assert.False(ShardSocketManager.CanSocket(gear, Stone("ConflictStone"), out string reason));
                // The reason is the conflict key followed by the rolled effect's display text,
                // with its value 1 filled in.
                Assert.Equal("$mod_epicloot_socket_conflict: ConflictRolled 1", reason);
                Assert.True(ShardSocketManager.CanSocket(gear, Stone("ConflictFree"), out _));
                // Beside a stone that excludes it, a stone can't stay in the item.
                Assert.False(ShardSocketManager.CanCoexist(gear, Stone("ConflictFree"), new[] { Stone("ConflictNeighbour") }, out reason));
                // The value 2 comes from the neighbouring stone, which Stone always gives value 2.
                Assert.Equal("$mod_epicloot_socket_conflict: ConflictNeighbour 2", reason);
            }
            finally
            {
                foreach (string type in new[] { "ConflictRolled", "ConflictStone", "ConflictFree", "ConflictNeighbour" })
                    MagicItemEffectDefinitions.AllDefinitions.Remove(type);
            }
        }
    }
}
