/*
 * Checks that IntegrationPatches queues its patches until Apply. Rollback removes only its own
 * patches, and a postfix added earlier under another Harmony id stays in place.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class IntegrationPatchesTests
    {
        /// <summary>
        /// NoInlining keeps calls going through the method body that Harmony patches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Answer() => 40;

        private static void AddOne(ref int __result) => __result++;

        /// <summary>
        /// Returning false skips the original, so the result is 7 and the earlier postfix makes it
        /// 8.
        /// </summary>
        private static bool Replace(ref int __result)
        {
            __result = 7;
            return false;
        }

        [Fact]
        public void QueuedApplyPatchesAndRollbackRestoresEarlierPatches()
        {
            var target = AccessTools.Method(typeof(IntegrationPatchesTests), nameof(Answer));
            new Harmony("tests.earlier").Patch(target, postfix: new HarmonyMethod(typeof(IntegrationPatchesTests), nameof(AddOne)));
            Assert.Equal(41, Answer());

            var patches = new IntegrationPatches("tests.integration");
            patches.Patch(target, prefix: new HarmonyMethod(typeof(IntegrationPatchesTests), nameof(Replace)));
            // Only queued so far: the result is still 41.
            Assert.Equal(41, Answer());
            patches.Apply();
            Assert.Equal(8, Answer());

            patches.Rollback();
            Assert.Equal(41, Answer());
            // The rollback leaves no prefix behind, while the earlier postfix keeps the result at
            // 41.
            Assert.Empty(Harmony.GetPatchInfo(target).Prefixes);
        }
    }
}
