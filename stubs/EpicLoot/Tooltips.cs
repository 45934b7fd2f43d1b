// Stand-in for the EpicLoot plug-in: item tooltips.
using System.Collections.Generic;
using System.Text;
using global::EpicLoot.LegendarySystem;
using global::EpicLoot.MagicItemEffects.Shards;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    /// <summary>
    /// TooltipGatherer builds tooltip data from an item in display order: its decorated name, then
    /// a material rarity parsed from an ammo type such as "Epic|Runestone" (-1 when there is none),
    /// then each legendary set bonus valued at the item's rarity, then one line per socket. An
    /// empty socket shows the open-socket hint, and a chisel adds that hint once more at the end.
    /// InvalidateCache and EnsureShimmer do nothing here. Set bonus descriptions use the bonus's
    /// minimum value, and their detail is always null. TooltipBox.Fit clamps the box's size delta
    /// to the maximum size and always reports success. The set marker is a child image that is
    /// created on first use and shown only for set items.
    /// </summary>
    public static class ItemTooltip
    {
        public static void InvalidateCache()
        {
        }
    }

    public class ItemTooltipData
    {
        public List<TooltipStat> Stats = new();
        public List<TooltipSet> Sets = new();
        public int MaterialRarity;
        public string Text;

        public TooltipStat GetStat(string label) => Stats.Find(stat => stat.Label == label);
    }

    public class MagicTooltip
    {
        private readonly StringBuilder _text = new();

        public void AddStackSizeAndWeight(ItemDrop.ItemData item)
        {
            if (item.m_shared.m_maxStackSize > 1)
            {
                _text.Append("\n$item_stacksize: " + item.m_stack + "/" + item.m_shared.m_maxStackSize);
            }
            _text.Append("\n$item_weight: " + item.GetWeight(item.m_shared.m_maxStackSize).ToString("0.0"));
        }
    }

    public class TooltipStat
    {
        public string Label;
        public float Value;
        public bool Modified;
    }

    public class TooltipGatherer
    {
        private readonly ItemDrop.ItemData item;
        private readonly ItemTooltipData data = new();
        private readonly MagicItem magicItem;
        private readonly StringBuilder text = new();

        public TooltipGatherer(ItemDrop.ItemData item)
        {
            this.item = item;
            magicItem = item.GetMagicItem();
        }

        private void AddStat(string label, float value) => data.Stats.Add(new TooltipStat { Label = label, Value = value });

        // Gathers the tooltip's parts in the order they are shown.
        public ItemTooltipData Gather()
        {
            GatherHeader();
            GatherLegendarySet();
            GatherSockets(magicItem, this);
            data.Text = text.ToString();
            return data;
        }

        // Crafting materials carry their rarity before the "|" of their ammo type, as in "Epic|Runestone".
        private void GatherHeader()
        {
            text.AppendLine(item.GetDecoratedName());
            string[] type = (item.m_shared.m_ammoType ?? "").Split('|');
            data.MaterialRarity = type.Length == 2 && System.Enum.TryParse(type[0], out ItemRarity rarity) ? (int)rarity : -1;
        }

        private void GatherDamages()
        {
            HitData.DamageTypes damages = item.m_shared.m_damages;
            float spirit = EitrImbueAttack.GetSpiritBonus(magicItem, damages);
            AddStat("$inventory_damage", damages.GetTotalDamage() + spirit);
        }

        // The block armor the local player would have with the item, magic bonuses included.
        private void GatherBlockArmor() => AddStat("$item_blockarmor", Player.m_localPlayer == null ? item.m_shared.m_blockPower
            : MagicItemEffects.ModifyBlock.GetBlockPowerValue(Player.m_localPlayer, item, item.m_shared.m_blockPower, false));

        private void GatherBlockForceAndParry() => AddStat("$item_blockforce", item.m_shared.m_deflectionForce);

        private void GatherKnockback() => AddStat("$item_knockback", item.m_shared.m_attackForce);

        private void GatherBackstab() => AddStat("$item_backstab", item.m_shared.m_backstabBonus);

        private void GatherLegendarySet()
        {
            if (item.IsSetItem())
            {
                // One row for each of the set's bonuses, worth its value at the item's rarity.
                var set = new TooltipSet();
                foreach (var bonus in item.GetLegendarySetInfo()?.SetBonuses ?? new List<SetBonusInfo>())
                {
                    float value = SetBonusEvaluator.GetBonusValue(bonus, magicItem.Rarity);
                    var definition = MagicItemEffectDefinitions.Get(bonus.Effect.Type);
                    set.Bonuses.Add(new TooltipSetBonus { EffectType = bonus.Effect.Type, Value = value, Text = definition == null ? bonus.Effect.Type : MagicItem.GetEffectText(definition, value) });
                }
                data.Sets.Add(set);
            }
        }

        // Each socket's effect, or the open-socket hint where it is empty; an item that opens sockets
        // ends with the hint of what it does.
        private static void GatherSockets(MagicItem magicItem, TooltipGatherer tooltip)
        {
            for (int index = 0; index < (magicItem?.Sockets.Count ?? 0); index++)
            {
                var effect = magicItem.GetSocketEffect(index);
                if (effect == null)
                {
                    tooltip.text.AppendLine(tooltip.GetSocketOpenHint());
                    continue;
                }
                tooltip.text.AppendLine(MagicItem.GetEffectText(effect, magicItem.Rarity, false, null));
                tooltip.text.Append(MagicItem.GetEffectDetailBlock(effect, magicItem.Rarity, null, null, "  "));
            }
            if (tooltip.item.IsShardSlotChisel())
            {
                tooltip.text.AppendLine(tooltip.GetSocketOpenHint());
            }
        }

        private string GetShardSlot(MagicItemEffectDefinition effectDef, float value)
        {
            string effectText = MagicItem.GetEffectText(effectDef, value);
            string detail = MagicItem.GetEffectDetailBlock(new MagicItemEffect(effectDef.Type, value), magicItem?.Rarity ?? ItemRarity.Magic, null, null, "  ");
            return effectText + "\n" + detail;
        }

        private string GetSocketOpenHint() => "$mod_epicloot_socket_open";
    }

    public class TooltipRenderer
    {
        private readonly ItemDrop.ItemData item;

        public TooltipRenderer(ItemDrop.ItemData item) => this.item = item;

        public float SkillLevel => Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);
    }

    public class TooltipBox : MonoBehaviour
    {
        // The box's own size, kept within the largest size allowed.
        public bool Fit(Vector2 maxSize, out Vector2 size)
        {
            Vector2 wanted = transform is RectTransform rect ? rect.sizeDelta : maxSize;
            size = new Vector2(Mathf.Min(wanted.x, maxSize.x), Mathf.Min(wanted.y, maxSize.y));
            return true;
        }
    }

    public static class ItemBackgroundHelper
    {
        // The marker is a child image of the icon, made on first use and shown on set items.
        public static void UpdateIconSetMarker(Image icon, ItemDrop.ItemData item)
        {
            bool setItem = item != null && item.IsSetItem();
            icon.enabled = setItem;
            var marker = icon.transform.Find("EL_SetItemMarker");
            if (marker == null)
            {
                var created = new GameObject("EL_SetItemMarker");
                created.AddComponent<RectTransform>();
                created.transform.SetParent(icon.transform);
                created.AddComponent<Image>();
                marker = created.transform;
            }
            marker.gameObject.SetActive(setItem);
        }
    }

    public static class TooltipBoxPatches
    {
        public static float MaxWidth = 400;
        public static float MaxHeight = 800;

        public static void AddScrollbar(GameObject tooltip) => tooltip.AddComponent<ScrollRect>();

        public static void EnsureShimmer(GameObject tooltip)
        {
        }

        public static TooltipBox GetMainBox(GameObject tooltip) => tooltip.GetComponent<TooltipBox>() ?? tooltip.AddComponent<TooltipBox>();
    }

    public class TooltipSet
    {
        public List<TooltipSetBonus> Bonuses = new();
    }

    public class TooltipSetBonus
    {
        public string EffectType;
        public float Value;
        public string Text;
        public string Detail;
    }

    public static class SetDescriptions
    {
        public static string DescribeSetBonus(MagicItemEffectDefinition definition, SetBonusInfo bonus, List<ItemRarity> rarities) =>
            MagicItem.GetEffectText(definition, bonus.Effect?.Values?.MinValue ?? 0);

        public static string DescribeSetBonusDetail(MagicItemEffectDefinition definition, float value) => null;

        public static string DescribeSetBonusDetail(MagicItemEffectDefinition definition, SetBonusInfo bonus, List<ItemRarity> rarities) =>
            DescribeSetBonusDetail(definition, bonus.Effect?.Values?.MinValue ?? 0);
    }
}
