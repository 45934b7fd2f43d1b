/*
 * Checks that Piece.GetAllComfortPiecesInRadius uses the configured Plugin.ComfortReach rather
 * than the radius the caller passes. Two comfort pieces stand 5 m and 15 m from the origin and are
 * searched for with two different reach settings.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ComfortRadiusTests
    {
        [Fact]
        public void ComfortPiecesAreSearchedWithinTheConfiguredReach()
        {
            _ = StartedPlugin.Plugin;
            // ComfortReach is shared configuration, so its value is saved here and put back in
            // finally.
            float reach = Plugin.ComfortReach.Value;
            Piece near = new GameObject("ComfortNear").AddComponent<Piece>(), far = new GameObject("ComfortFar").AddComponent<Piece>();
            try
            {
                (near.m_comfort, far.m_comfort) = (1, 2);
                (near.transform.position, far.transform.position) = (new Vector3(5f, 0f, 0f), new Vector3(15f, 0f, 0f));
                // The game asks for 10 m; the configured reach decides.
                Plugin.ComfortReach.Value = 20f;
                // With a reach of 20 both pieces, 5 m and 15 m away, are found; the filter ignores
                // any other comfort pieces the scene may hold.
                Assert.Equal(2, Piece.GetAllComfortPiecesInRadius(Vector3.zero, 10f).FindAll(p => p == near || p == far).Count);
                Plugin.ComfortReach.Value = 8f;
                // With a reach of 8 only the piece 5 m away is inside it.
                Assert.Equal(new[] { near }, Piece.GetAllComfortPiecesInRadius(Vector3.zero, 10f).FindAll(p => p == near || p == far));
            }
            finally
            {
                Plugin.ComfortReach.Value = reach;
                Object.Destroy(near.gameObject);
                Object.Destroy(far.gameObject);
            }
        }
    }
}
