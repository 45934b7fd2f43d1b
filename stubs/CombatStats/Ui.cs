// Stand-in for the CombatStats plug-in (obsatia.CombatStats): the meter's rows and its detail window.
using System.Globalization;
using CombatStats.Stats;
using TMPro;
using UnityEngine;

namespace CombatStats.Ui
{
    public static class UiStyle
    {
        public static Color Dim = new(0.6f, 0.6f, 0.6f, 1f);
        public static Color FontColor { get; } = new(1f, 0.9f, 0.7f, 1f);

        public static TMP_Text Text(string name, RectTransform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            return go.AddComponent<TextMeshProUGUI>();
        }
    }

    // One line of the meter: name, damage and share of the whole.
    public class MeterRow
    {
        private TMP_Text _name;
        private TMP_Text _value;
        private TMP_Text _share;

        public static MeterRow Build(RectTransform parent, bool detailed)
        {
            var row = new MeterRow { _name = UiStyle.Text("Name", parent), _value = UiStyle.Text("Value", parent) };
            row._value.rectTransform.offsetMax = new Vector2(240f, 0f);
            if (detailed) row._share = UiStyle.Text("Share", parent);
            return row;
        }

        public void Apply(CombatantRow row, float max, float total, bool self, bool detailed, bool highlight, string label)
        {
            _name.text = label ?? row.Name;
            _value.text = Format(row.Total) + (detailed || total <= 0f ? "" : " (" + (row.Total / total * 100f).ToString("F0", CultureInfo.InvariantCulture) + "%)");
            if (_share != null) _share.text = total <= 0f ? "" : (row.Total / total * 100f).ToString("F0", CultureInfo.InvariantCulture) + "%";
        }

        // 1234 reads 1.2k.
        public static string Format(float amount)
        {
            return amount >= 1000f ? (amount / 1000f).ToString("F1", CultureInfo.InvariantCulture) + "k" : amount.ToString("F0", CultureInfo.InvariantCulture);
        }
    }

    // The window that breaks one combatant's damage down by kind.
    public class DetailWindow
    {
        private RectTransform _panel;
        private TMP_Text _summary;
        public WindowSnapshot Shown;
        public int Hits;

        public class KindLine
        {
            private TMP_Text _name;
            private TMP_Text _amount;

            public static KindLine Create(RectTransform parent)
            {
                return new KindLine { _name = UiStyle.Text("Kind", parent), _amount = UiStyle.Text("Amount", parent) };
            }
        }

        public void Build()
        {
            var go = new GameObject("CombatStatsDetail");
            _panel = go.AddComponent<RectTransform>();
            _summary = UiStyle.Text("Summary", _panel);
            Column("damage", 200f, 100f);
        }

        public void Column(string caption, float x, float width)
        {
            var heading = UiStyle.Text("Column" + caption, _panel);
            heading.text = caption;
            heading.rectTransform.offsetMin = new Vector2(x - width, 0f);
            heading.rectTransform.offsetMax = new Vector2(x, 0f);
        }

        public void Layout()
        {
            if (_summary == null || Shown == null) return;
            _summary.text = "total " + MeterRow.Format(Shown.Total) + "     hits " + Hits;
        }
    }
}
