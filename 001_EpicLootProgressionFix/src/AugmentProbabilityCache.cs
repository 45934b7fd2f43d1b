/*
 * Runs augment-probability calculations one at a time on a background worker and stores their
 * tasks by input key, so repeated requests for the same pool share one result. Get works entirely
 * under Gate. It either returns an existing task, or queues a new one (at the front when
 * prioritised, at the back otherwise) and starts Work if no worker is running. Work drains the
 * queue and marks the entry it is computing as active, so a prioritised request for another key
 * can cancel it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EpicLootProgressionFix
{
    internal static class AugmentProbabilityCache
    {
        /// <summary>
        /// Pending is this entry's queue node while it waits, and null once Work takes it.
        /// </summary>
        private sealed class Calculation
        {
            internal string Key;
            internal float[] Weights;
            internal bool[] Removable;
            internal int Choices;
            /// <summary>
            /// Set by any prioritised request and never cleared. It keeps the entry out of the
            /// preferred eviction choice at the results limit.
            /// </summary>
            internal bool Selected;
            internal LinkedListNode<Calculation> Pending;
            internal readonly TaskCompletionSource<int[]> Completion =
                new TaskCompletionSource<int[]>();
            internal readonly CancellationTokenSource Cancellation =
                new CancellationTokenSource();
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Calculation> Results =
            new Dictionary<string, Calculation>();
        private static readonly LinkedList<Calculation> Pending =
            new LinkedList<Calculation>();
        /// <summary>
        /// Read and written only under Gate, so at most one Work loop exists at a time.
        /// </summary>
        private static bool running;
        private static Calculation active;

        internal static Task<int[]> Get(
            string key,
            float[] weights,
            bool[] removable,
            int choices,
            bool priority)
        {
            lock (Gate)
            {
                Results.TryGetValue(key, out Calculation calculation);

                // A prioritised request for another key cancels the unfinished active calculation
                // if the user had chosen it, if it uses another choice count, or if the wanted
                // result is not ready. Removing it from Results makes a later request start
                // afresh.
                if (priority && active != null && active.Key != key &&
                    !active.Completion.Task.IsCompleted &&
                    (active.Selected || active.Choices != choices ||
                        calculation == null || !calculation.Completion.Task.IsCompleted))
                {
                    Results.Remove(active.Key);
                    active.Cancellation.Cancel();
                }

                if (calculation != null)
                {
                    calculation.Selected |= priority;

                    if (priority && calculation.Pending != null)
                    {
                        Pending.Remove(calculation.Pending);
                        calculation.Pending = Pending.AddFirst(calculation);
                    }
                    return calculation.Completion.Task;
                }

                // At most 64 entries wait. When full, background requests get null, and a
                // prioritised one drops the last waiting entry and cancels its task.
                if (Pending.Count >= 64)
                {
                    if (!priority) return null;

                    Calculation removedPending = Pending.Last.Value;
                    Pending.RemoveLast();
                    Results.Remove(removedPending.Key);
                    removedPending.Completion.SetCanceled();
                    removedPending.Cancellation.Dispose();
                }

                // At 128 stored entries one finished entry is dropped, preferring one that no
                // prioritised request has asked for.
                if (Results.Count >= 128)
                {
                    KeyValuePair<string, Calculation> completed =
                        Results.FirstOrDefault(pair =>
                            pair.Value.Completion.Task.IsCompleted && !pair.Value.Selected);
                    Results.Remove(completed.Value != null ? completed.Key :
                        Results.First(pair => pair.Value.Completion.Task.IsCompleted).Key);
                }

                // Cloning keeps later changes to the caller's arrays away from the background
                // calculation.
                var created = new Calculation
                {
                    Key = key,
                    Weights = (float[])weights.Clone(),
                    Removable = (bool[])removable.Clone(),
                    Choices = choices,
                    Selected = priority
                };
                Results.Add(key, created);
                created.Pending = priority ? Pending.AddFirst(created) : Pending.AddLast(created);

                if (!running)
                {
                    running = true;
                    Task.Run(Work);
                }
                return created.Completion.Task;
            }
        }

        private static void Work()
        {
            while (true)
            {
                Calculation calculation;
                lock (Gate)
                {
                    if (Pending.Count == 0)
                    {
                        running = false;
                        break;
                    }
                    calculation = Pending.First.Value;
                    Pending.RemoveFirst();
                    calculation.Pending = null;
                    active = calculation;
                }

                try
                {
                    calculation.Completion.SetResult(AugmentProbabilities.CalculateCancellable(
                        calculation.Weights, calculation.Removable,
                        calculation.Choices, calculation.Cancellation.Token));
                }
                catch (System.OperationCanceledException)
                    when (calculation.Cancellation.IsCancellationRequested)
                {
                    // Only cancellation of this entry's own token ends as a cancelled task. Any
                    // other exception is stored as a fault below.
                    calculation.Completion.SetCanceled();
                }
                catch (System.Exception error)
                {
                    calculation.Completion.SetException(error);
                    // Reading Exception marks the fault as observed, so an unawaited task raises
                    // no unobserved-exception event when collected.
                    _ = calculation.Completion.Task.Exception;
                }
                finally
                {
                    lock (Gate)
                    {
                        active = null;
                    }
                    calculation.Cancellation.Dispose();
                }
            }
        }

        internal static void Clear()
        {
            lock (Gate)
            {
                // The active entry is only signalled here. Work still completes its task and
                // disposes its token source.
                active?.Cancellation.Cancel();
                foreach (Calculation calculation in Pending)
                {
                    calculation.Completion.SetCanceled();
                    calculation.Cancellation.Dispose();
                }
                Pending.Clear();
                Results.Clear();
            }
        }
    }
}
