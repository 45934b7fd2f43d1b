// Stand-in for the CombatStats plug-in (obsatia.CombatStats): the damage it records and the window it sums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CombatStats.Stats
{
    // One combatant's damage in the window.
    public class CombatantRow
    {
        public string Name { get; set; }
        public float Total { get; set; }
    }

    // The rows of one window, the largest first.
    public class WindowSnapshot
    {
        public int WindowSeconds { get; set; }
        public float Total { get; set; }
        public List<CombatantRow> Rows { get; } = new();
    }

    public class StatsRecorder
    {
        private readonly List<(double time, long attacker, float amount)> hits = new();

        public void Record(double time, long attacker, float amount)
        {
            hits.Add((time, attacker, amount));
        }

        // Sums the hits of the last windowSeconds before now, by attacker.
        public WindowSnapshot Snapshot(double now, int windowSeconds, Func<long, string> nameOf)
        {
            var snapshot = new WindowSnapshot { WindowSeconds = windowSeconds };
            foreach (var group in hits.Where(hit => hit.time > now - windowSeconds && hit.time <= now).GroupBy(hit => hit.attacker))
            {
                snapshot.Rows.Add(new CombatantRow { Name = nameOf(group.Key), Total = group.Sum(hit => hit.amount) });
            }
            snapshot.Rows.Sort((a, b) => b.Total.CompareTo(a.Total));
            snapshot.Total = snapshot.Rows.Sum(row => row.Total);
            return snapshot;
        }
    }
}
