/*
 * Checks that a bounty row's tooltip opens with the slay text and the target's name, both with no
 * adds and after two skeleton adds are listed.
 */
using EpicLoot.Adventure;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BountyObjectiveTextTests
    {
        [Fact]
        public void BountyTooltipAsksToSlayTheTargetWithOrWithoutAdds()
        {
            _ = StartedPlugin.Plugin;
            GameObject row = new GameObject("BountyRow");
            try
            {
                BountyListElement element = row.AddComponent<BountyListElement>();
                element.BountyInfo = new BountyInfo { TargetName = "Troll" };
                Assert.StartsWith("$mod_epicloot_bounties_tooltip_slay Troll", element.GetTooltip());
                element.BountyInfo.Adds.Add(new BountyTargetInfo { MonsterID = "Skeleton", Count = 2 });
                // Only the start is checked, so text about the adds may follow the unchanged
                // opening.
                Assert.StartsWith("$mod_epicloot_bounties_tooltip_slay Troll", element.GetTooltip());
            }
            finally
            {
                Object.Destroy(row);
            }
        }
    }
}
