/*
 * Checks that an effect named in a stone's MustHaveEffectTypes counts only when it is rolled on
 * the item, not when it comes from another socketed stone. Both CanSocket and CanCoexist must
 * follow this rule. The finally removes the two effect names from AllDefinitions so other tests do
 * not see them.
 */
using EpicLoot;
using EpicLoot.ShardStones;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SocketedEffectPrerequisitesTests
    {
        [Fact]
        public void AStonesPrerequisiteMustBeRolledOnTheItemNotSocketed()
        {
            _ = StartedPlugin.Plugin;
            SocketConflictsTests.Define("PrerequisiteBase");
            SocketConflictsTests.Define("PrerequisiteStone");
            // PrerequisiteStone now requires PrerequisiteBase; this changes the shared definition,
            // which is why the cleanup below removes it.
            MagicItemEffectDefinitions.AllDefinitions["PrerequisiteStone"].Requirements.MustHaveEffectTypes.Add("PrerequisiteBase");
            try
            {
                ItemDrop.ItemData socketedOnly = new ItemDrop.ItemData(), rolled = new ItemDrop.ItemData();
                // Both items have the same rarity and socket count and differ only in whether
                // PrerequisiteBase sits in Sockets or in Effects, so any difference in the results
                // comes from that.
                socketedOnly.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, SocketCount = 2, Sockets = { new SocketedEffect(new MagicItemEffect("PrerequisiteBase", 1), "", ItemRarity.Rare) } });
                rolled.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, SocketCount = 2, Effects = { new MagicItemEffect("PrerequisiteBase", 1) } });
                Assert.False(ShardSocketManager.CanSocket(socketedOnly, SocketConflictsTests.Stone("PrerequisiteStone"), out _));
                Assert.True(ShardSocketManager.CanSocket(rolled, SocketConflictsTests.Stone("PrerequisiteStone"), out _));
                // With an empty array as the third argument, CanCoexist must give the same answers
                // as CanSocket above.
                Assert.False(ShardSocketManager.CanCoexist(socketedOnly, SocketConflictsTests.Stone("PrerequisiteStone"), new ItemDrop.ItemData[0], out _));
                Assert.True(ShardSocketManager.CanCoexist(rolled, SocketConflictsTests.Stone("PrerequisiteStone"), new ItemDrop.ItemData[0], out _));
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("PrerequisiteBase");
                MagicItemEffectDefinitions.AllDefinitions.Remove("PrerequisiteStone");
            }
        }
    }
}
