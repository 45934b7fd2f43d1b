// Stand-in for the WorldPerformance plug-in: its plug-in class and its startup patch batches.
using System;
using BepInEx;

namespace WorldPerformance
{
    [BepInPlugin("tenemo.WorldPerformance", "WorldPerformance", "1.0.0")]
    public class WorldPerformancePlugin : BaseUnityPlugin
    {
        // How many startup patch batches are open, and how many patches they hold.
        public static int OpenBatches;
        public static int BatchedPatches;

        // Opens a batch of the given number of patch owners; closing it applies them together.
        public static IDisposable BeginStartupPatchBatch(int owners)
        {
            OpenBatches++;
            BatchedPatches += owners;
            return new Batch();
        }

        private sealed class Batch : IDisposable
        {
            private bool closed;

            public void Dispose()
            {
                if (closed) return;
                closed = true;
                OpenBatches--;
            }
        }
    }
}
