/*
 * Checks that reporting a bounty's slain target completes it even though its two Skeleton adds
 * were never reported. A Skeleton reported on a bounty whose target is not yet slain leaves that
 * bounty in progress.
 */
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BountyCompletionTests
    {
        [Fact]
        public void SlainTargetCompletesTheBountyWhateverItsAddsDid()
        {
            _ = StartedPlugin.Plugin;
            AdventureSaveData saved = new AdventureSaveData();
            // Both bounties have the same adds and differ only in Slain, so the result turns on
            // that flag.
            BountyInfo Bounty(string id, bool slain) => new BountyInfo { ID = id, State = BountyState.InProgress, Slain = slain, Adds = { new BountyTargetInfo { MonsterID = "Skeleton", Count = 2 } } };
            saved.Bounties.AddRange(new[] { Bounty("Slain", true), Bounty("Hunting", false) });
            BountiesAdventureFeature bounties = new BountiesAdventureFeature();
            bounties.OnBountyTargetSlain(saved, "Slain", "Troll", false);
            bounties.OnBountyTargetSlain(saved, "Hunting", "Skeleton", true);
            Assert.Equal(new[] { BountyState.Complete, BountyState.InProgress }, saved.Bounties.ConvertAll(bounty => bounty.State));
        }
    }
}
