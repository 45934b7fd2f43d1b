// Stand-in for the EpicLoot plug-in: tempering.
using System.Collections.Generic;
using System.Linq;
using global::EpicLoot.Adventure;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    /// <summary>
    /// TemperData works on a JSON-serialized copy of an item's magic data and targets the effect of
    /// the given type, whose value range comes from its definition at the item's rarity. The
    /// success chance is 1 minus 0.1 times the rarity's numeric value, so a value of 2 gives 0.8,
    /// and the critical chance is a tenth of that. It is 0 when no value range is found. On success
    /// Roll raises the effect by its increment, capped at the maximum, or sets it straight to the
    /// maximum on a critical. On failure it restores the copy's effect from the item's stored one.
    /// TemperPanel tempers as soon as it starts, saving the copy only on success.
    /// </summary>
    public class TemperData
    {
        private readonly ItemDrop.ItemData _item;
        private readonly MagicItem _tempItem;
        private readonly MagicItemEffect selectedEffect;
        private bool critical;
        public MagicItemEffectDefinition.ValueDef selectedValues;
        public float probability;

        public bool success { get; private set; }

        public TemperData(ItemDrop.ItemData itemData, string effectType)
        {
            _item = itemData;
            _tempItem = JsonConvert.DeserializeObject<MagicItem>(JsonConvert.SerializeObject(itemData.GetMagicItem()));
            selectedEffect = _tempItem?.Effects.Find(effect => effect.EffectType == effectType);
            selectedValues = selectedEffect == null ? null : GetTemperRange(_tempItem, selectedEffect);
            probability = selectedValues == null ? 0 : 1 - (int)_tempItem.Rarity * 0.1f;
        }

        public static MagicItemEffectDefinition.ValueDef ResolveValues(MagicItem item, MagicItemEffectDefinition definition) =>
            definition?.GetValuesForRarity(item.Rarity);

        public static MagicItemEffectDefinition.ValueDef GetTemperRange(MagicItem item, MagicItemEffect effect) =>
            ResolveValues(item, MagicItemEffectDefinitions.Get(effect.EffectType));

        public MagicItem GetUpdatedMagicItem() => _tempItem;

        public float GetCriticalSuccessChance() => probability * 0.1f;

        private void RollOutcome()
        {
            success = Random.value < probability;
            critical = success && Random.value < GetCriticalSuccessChance();
        }

        public void OnSuccess()
        {
            selectedEffect.EffectValue = critical ? selectedValues.MaxValue : Mathf.Min(selectedValues.MaxValue, selectedEffect.EffectValue + selectedValues.Increment);
        }

        // A failed temper puts the item's own effect back on the working copy.
        public void OnFail()
        {
            var original = _item.GetMagicItem().Effects.Find(effect => effect.EffectType == selectedEffect.EffectType);
            int index = _tempItem.Effects.IndexOf(selectedEffect);
            _tempItem.Effects[index] = new MagicItemEffect(original.EffectType, original.EffectValue);
        }

        public string GetTooltip()
        {
            var effect = selectedEffect;
            var definition = MagicItemEffectDefinitions.Get(effect.EffectType);
            var values = ResolveValues(_tempItem, definition);
            return MagicItem.GetEffectText(effect, _tempItem.Rarity, true, null, values);
        }

        public void Roll()
        {
            RollOutcome();
            if (success)
            {
                OnSuccess();
            }
            else
            {
                OnFail();
            }
        }
    }

    public class TemperRequirement
    {
        public string prefab;
        public int amount;
        public bool isValid;
    }

    public static class TemperMan
    {
        public static readonly Dictionary<ItemRarity, List<TemperRequirement>> costMap = new();

        public static void ApplyConfig(TemperingConfig config)
        {
            costMap.Clear();
            foreach (var entry in config.CostsByRarity)
            {
                costMap[entry.Key] = entry.Value?.Where(cost => cost != null).Select(cost => new TemperRequirement
                {
                    prefab = cost.Item,
                    amount = cost.Amount,
                    isValid = ZNetScene.instance?.GetPrefab(cost.Item) != null
                }).ToList() ?? new List<TemperRequirement>();
            }
        }

        public static bool IsTemperableRarity(ItemRarity rarity) => costMap.ContainsKey(rarity);

        public static List<TemperRequirement> GetRequirements(ItemRarity rarity) => costMap.TryGetValue(rarity, out var requirements) ? requirements : new List<TemperRequirement>();
    }

    public class TextSizeFitter : MonoBehaviour
    {
        public TMP_Text Text;

        public void SetText(string text) => Text?.SetText(text);
    }

    public class TemperPanel : MonoBehaviour
    {
        public GameObject itemListPrefab;
        public RectTransform itemListRoot;
        public ItemElement selectedItemElement;
        public EnchantmentElement selectedEnchantmentElement;
        public TextSizeFitter chanceText;
        public TextSizeFitter effectText;
        private TemperData temperData;
        private bool _tempering;

        public bool IsTempering() => _tempering;

        private bool HaveRequirements(Player player) =>
            player != null && TemperMan.GetRequirements(selectedItemElement._item.GetRarity()).All(requirement => requirement.isValid);

        public bool CanTemper() => temperData != null && !IsTempering() && selectedEnchantmentElement && HaveRequirements(Player.m_localPlayer);

        public void SetSelectedItem(ItemElement element)
        {
            selectedItemElement = element;
            temperData = element && selectedEnchantmentElement ? new TemperData(element._item, selectedEnchantmentElement._effect.EffectType) : null;
            UpdateInfo();
        }

        public void OnStartTemper()
        {
            if (CanTemper())
            {
                _tempering = true;
                OnTemper();
            }
        }

        public void OnTemper()
        {
            _tempering = false;
            if (temperData == null || !selectedEnchantmentElement || !HaveRequirements(Player.m_localPlayer))
            {
                return;
            }
            temperData.Roll();
            if (temperData.success)
            {
                selectedItemElement._item.SaveMagicItem(temperData.GetUpdatedMagicItem());
            }
            UpdateInfo();
        }

        private void UpdateInfo()
        {
            string chance = temperData == null ? "" : (temperData.probability * 100).ToString("0") + "%";
            chanceText?.SetText(chance);
            string effect = temperData == null ? "" : temperData.GetTooltip();
            effectText?.SetText(effect);
        }
    }

    public class ItemElement : MonoBehaviour
    {
        public static readonly List<ItemElement> elements = new();
        public ItemDrop.ItemData _item;
        public int index;
        public Button button;

        public void SetItem(ItemDrop.ItemData item)
        {
            _item = item;
            if (!elements.Contains(this))
            {
                elements.Add(this);
            }
        }
    }

    public class EnchantmentElement : MonoBehaviour
    {
        public MagicItemEffect _effect;
    }
}
