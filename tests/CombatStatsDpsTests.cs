/*
 * Checks that the combat meter shows damage per second across a 30-second window. A StatsRecorder
 * gets two records of 300 and 150 damage, and a snapshot over 30 seconds labels them with a Viking
 * prefix. A detail row and a compact row are built under one RectTransform and their texts are
 * read back. Then the DetailWindow is built, laid out, and its panel and summary are inspected
 * through private fields.
 */
using CombatStats.Stats;
using CombatStats.Ui;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CombatStatsDpsTests
    {
        [Fact]
        public void TheMeterShowsDamagePerSecondOverTheWholeWindow()
        {
            _ = StartedPlugin.Plugin;
            GameObject meter = new GameObject("CombatMeter");
            DetailWindow detail = new DetailWindow();
            try
            {
                RectTransform parent = meter.AddComponent<RectTransform>();
                StatsRecorder recorder = new StatsRecorder();
                recorder.Record(95, 1, 300f);
                recorder.Record(99, 2, 150f);
                WindowSnapshot snapshot = recorder.Snapshot(100, 30, id => "Viking " + id);
                // A detail row gets a dps column of its own: 300 over 30 seconds.
                MeterRow detailed = MeterRow.Build(parent, true);
                detailed.Apply(snapshot.Rows[0], 300f, 450f, true, true, false, null);
                Assert.Equal("10", parent.Find("Dps").GetComponent<TMP_Text>().text);
                // A compact row carries it after its figure.
                MeterRow compact = MeterRow.Build(parent, false);
                compact.Apply(snapshot.Rows[1], 300f, 450f, false, false, false, null);
                // 150 over 30 seconds gives 5/s, written in grey after the figure.
                Assert.StartsWith("150  <color=#999999>5/s</color>", Traverse.Create(compact).Field("_value").GetValue<TMP_Text>().text);
                // The detail window gets a dps heading, and its summary the whole group's dps.
                detail.Build();
                detail.Shown = snapshot;
                detail.Hits = 4;
                detail.Layout();
                RectTransform panel = Traverse.Create(detail).Field("_panel").GetValue<RectTransform>();
                Assert.NotNull(panel.Find("Columndps"));
                // The group's 450 over 30 seconds gives 15 dps, and hits shows the 4 set above.
                Assert.Contains("     dps <color=#FFE6B2>15</color>     hits 4", Traverse.Create(detail).Field("_summary").GetValue<TMP_Text>().text);
            }
            finally
            {
                Object.Destroy(meter);
                // The null-conditional lets cleanup run even when no panel was built.
                Object.Destroy(Traverse.Create(detail).Field("_panel").GetValue<RectTransform>()?.gameObject);
            }
        }
    }
}
