// Stand-in for the EpicLoot plug-in: the enchanting table and its UI.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using EpicLoot;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    /// <summary>
    /// Table feature levels are held in one static map keyed by table ZDO and feature, and a
    /// missing entry reads as 0. Upgrade requests wait in a static pending list, each with its own
    /// callback. A server settles its own request at once and succeeds only when the stored level
    /// is one below the target, so level 3 needs level 2. A table's Update fails any request older
    /// than 20 seconds. InventoryManagement counts and removes items across the player's inventory
    /// first, then any container within 20 metres, and it gives items straight into the player's
    /// list. Each panel's main button starts a one-second countdown before the panel's action runs.
    /// Convert checks only the carried inventory, but it removes costs from nearby storage too.
    /// </summary>
    public enum EnchantingFeature
    {
        Sacrifice,
        Convert,
        Enchant,
        Augment,
        Disenchant,
        Rune,
        ExtractionTier,
        RuneExtractionPower
    }

    public interface IListElement
    {
        ItemDrop.ItemData GetItem();

        int GetMax();
    }

    public class InventoryItemListElement : IListElement
    {
        public ItemDrop.ItemData Item;

        public ItemDrop.ItemData GetItem() => Item;

        public int GetMax() => Item?.m_stack ?? 0;
    }

    public class ConversionRecipeUnity : IListElement
    {
        public InventoryItemListElement Product;
        public List<InventoryItemListElement> Cost = new();

        public ItemDrop.ItemData GetItem() => Product?.Item;

        public int GetMax() => Product?.GetMax() ?? 0;
    }

    public class EnchantingFeatureUpgradeRequest
    {
        public ZDOID TableZDO;
        public EnchantingFeature Feature;
        public int ToLevel;
    }

    public class InventoryManagement
    {
        public static InventoryManagement Instance = new();

        private static Inventory Inventory => Player.m_localPlayer.GetInventory();

        public List<ItemDrop.ItemData> GetAllItems() => Inventory.GetAllItems();

        public bool HasItem(ItemDrop.ItemData item) => CountItem(item.m_shared.m_name) >= item.m_stack;

        public int CountItem(ItemDrop.ItemData item) => CountItem(item.m_shared.m_name);

        // Containers this close to the player lend their items to the table's costs.
        public const float StorageRange = 20f;

        // The player's own items first, then those in nearby storage.
        private static IEnumerable<List<ItemDrop.ItemData>> Stores()
        {
            yield return Inventory.GetAllItems();
            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (Vector3.Distance(container.transform.position, Player.m_localPlayer.transform.position) <= StorageRange && container.GetInventory() != null)
                {
                    yield return container.GetInventory().GetAllItems();
                }
            }
        }

        public int CountItem(string itemName) => Stores().SelectMany(items => items).Where(item => item.m_shared.m_name == itemName).Sum(item => item.m_stack);

        public int RemoveItem(string itemName, int amount)
        {
            int removed = 0;
            foreach (var items in Stores().ToList())
            {
                foreach (var item in items.Where(item => item.m_shared.m_name == itemName).ToList())
                {
                    int take = Math.Min(amount - removed, item.m_stack);
                    item.m_stack -= take;
                    removed += take;
                    if (item.m_stack <= 0)
                    {
                        items.Remove(item);
                    }
                }
            }
            return removed;
        }

        public void RemoveItem(ItemDrop.ItemData item) => RemoveItem(item.m_shared.m_name, item.m_stack);

        public bool GiveItem(ItemDrop.ItemData item)
        {
            GetAllItems().Add(item);
            return true;
        }
    }

    public static class StashCatalog
    {
        public static bool IsStashable(ItemDrop.ItemData item) => item != null && item.m_shared.m_maxStackSize > 1;
    }

    public class EnchantingTableStash
    {
        public readonly List<ItemDrop.ItemData> Items = new();

        public void DepositAll()
        {
            var items = InventoryManagement.Instance.GetAllItems();
            Items.AddRange(items.Where(StashCatalog.IsStashable));
            items.RemoveAll(StashCatalog.IsStashable);
        }

        private void RPC_StashChangeResult(long sender, bool success)
        {
        }
    }

    public static class EnchantingTableUpgrades
    {
        public static readonly Dictionary<(EnchantingFeature, int), List<InventoryItemListElement>> Costs = new();

        public static int GetFeatureMaxLevel(EnchantingFeature feature) => 5;

        public static string GetFeatureName(EnchantingFeature feature) => "$mod_epicloot_feature_" + feature.ToString().ToLowerInvariant();

        public static List<InventoryItemListElement> GetUpgradeCost(EnchantingFeature feature, int level) =>
            Costs.TryGetValue((feature, level), out var cost) ? cost : new List<InventoryItemListElement>();
    }

    public class EnchantingTable : MonoBehaviour
    {
        public class PendingUpgrade
        {
            public EnchantingFeatureUpgradeRequest Request;
            public Player Requester;
            public float SentTime;
            public Action<bool> Callback;
        }

        private const float UpgradeRequestTimeout = 20f;
        private static readonly List<PendingUpgrade> _upgradeRequests = new();
        public static readonly Dictionary<(ZDOID, EnchantingFeature), int> _levels = new();
        public Action<EnchantingFeature, int> OnFeatureLevelChanged;
        public float UseDistance = 2;
        private ZNetView _nview;

        private ZDOID TableZDO => (_nview ??= GetComponent<ZNetView>())?.GetZDO()?.m_uid ?? ZDOID.None;

        private void Awake() => _nview = GetComponent<ZNetView>();

        public static int GetDefaultFeatureLevel(EnchantingFeature feature) => feature == EnchantingFeature.Sacrifice ? 1 : 0;

        public void Update() => ExpireUpgradeRequests();

        public void Refresh()
        {
        }

        public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) <= UseDistance;

        public bool IsFeatureAvailable(EnchantingFeature feature) => GetFeatureLevel(feature) >= 0;

        public bool IsFeatureUnlocked(EnchantingFeature feature) => GetFeatureLevel(feature) > 0;

        public int GetFeatureLevel(EnchantingFeature feature) => ReadFeatureLevel(TableZDO, feature);

        public bool IsFeatureMaxLevel(EnchantingFeature feature) => GetFeatureLevel(feature) >= 5;

        public Tuple<float, float> GetFeatureCurrentValue(EnchantingFeature feature) => Tuple.Create(GetFeatureLevel(feature) * 10f, 100f);

        private static int ReadFeatureLevel(ZDOID tableZDO, EnchantingFeature feature) => _levels.TryGetValue((tableZDO, feature), out int level) ? level : 0;

        public void RequestTableUpgrade(EnchantingFeature feature, int toLevel, Action<bool> responseCallback)
        {
            var request = new EnchantingFeatureUpgradeRequest { TableZDO = TableZDO, Feature = feature, ToLevel = toLevel };
            _upgradeRequests.Add(new PendingUpgrade { Request = request, Requester = Player.m_localPlayer, SentTime = Time.time, Callback = responseCallback });
            // A server answers its own request at once; otherwise the reply arrives later through RPC_TableUpgradeResponse.
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                RPC_TableUpgradeRequest(0, request.TableZDO, (int)feature, toLevel);
            }
        }

        private void RPC_TableUpgradeRequest(long sender, ZDOID tableZDO, int featureI, int toLevel)
        {
            bool success = ReadFeatureLevel(tableZDO, (EnchantingFeature)featureI) == toLevel - 1;
            if (success)
            {
                _levels[(tableZDO, (EnchantingFeature)featureI)] = toLevel;
            }
            RPC_TableUpgradeResponse(sender, tableZDO, featureI, toLevel, success);
        }

        private void RPC_TableUpgradeResponse(long sender, ZDOID tableZDO, int featureI, int toLevel, bool success)
        {
            var pending = _upgradeRequests.FirstOrDefault(entry => entry.Request.TableZDO == tableZDO && entry.Request.Feature == (EnchantingFeature)featureI && entry.Request.ToLevel == toLevel);
            if (pending != null)
            {
                SettleUpgradeRequest(pending.Request, success);
            }
            if (success)
            {
                OnFeatureLevelChanged?.Invoke((EnchantingFeature)featureI, toLevel);
            }
        }

        private static void SettleUpgradeRequest(EnchantingFeatureUpgradeRequest request, bool success)
        {
            var pending = _upgradeRequests.FirstOrDefault(entry => entry.Request == request);
            if (pending != null)
            {
                _upgradeRequests.Remove(pending);
                pending.Callback?.Invoke(success);
            }
        }

        private static void ExpireUpgradeRequests()
        {
            foreach (var pending in _upgradeRequests.Where(entry => Time.time - entry.SentTime > UpgradeRequestTimeout).ToList())
            {
                SettleUpgradeRequest(pending.Request, false);
            }
        }
    }

    public class MultiSelectItemList : MonoBehaviour
    {
        public MultiSelectItemListElement ElementPrefab;
        public RectTransform ListContainer;
        public Toggle SelectAllToggle;
        public bool Multiselect;
        private readonly List<MultiSelectItemListElement> _elements = new();

        public void SetItems(IEnumerable<IListElement> items)
        {
            _elements.ForEach(element => Destroy(element.gameObject));
            _elements.Clear();
            foreach (var item in items)
            {
                var element = ElementPrefab != null ? Instantiate(ElementPrefab, ListContainer) : new GameObject("Element").AddComponent<MultiSelectItemListElement>();
                element.transform.SetParent(ListContainer);
                element.SetItem(item);
                _elements.Add(element);
            }
        }

        // Scrolls the list so the element sits at its top.
        public void CenterOnItem(MultiSelectItemListElement element)
        {
            if (element != null && ListContainer != null)
                ListContainer.anchoredPosition = new Vector2(ListContainer.anchoredPosition.x, -((RectTransform)element.transform).anchoredPosition.y);
        }

        public void DeselectAll()
        {
            foreach (var element in _elements)
            {
                element.SelectQuantity(0, false);
            }
        }

        public List<Tuple<T, int>> GetSelectedItems<T>() where T : IListElement =>
            _elements.Where(element => element.IsSelected() && element.GetListElement() is T).Select(element => Tuple.Create((T)element.GetListElement(), element.GetSelectedQuantity())).ToList();

        public Tuple<T, int> GetSingleSelectedItem<T>() where T : IListElement => GetSelectedItems<T>().FirstOrDefault();
    }

    public class MultiSelectItemListElement : MonoBehaviour
    {
        public Image ItemIcon;
        public TMP_Text ItemName;
        public TMP_Text ItemTotalQuantity;
        public TMP_Text ItemSelectedQuantity;
        public Button QuantityUpButton;
        public Button QuantityDownButton;
        public UITooltip Tooltip;
        public UITooltip ItemHoverTooltip;
        public bool ReadOnly;
        public bool CheckPlayerInventory;
        private IListElement _item;
        private int _selectedQuantity;
        private bool _locked;

        public IListElement GetListElement() => _item;

        public void SetItem(IListElement item)
        {
            _item = item;
            _selectedQuantity = 0;
            // The row names its item, and its tooltip describes it.
            var shown = item?.GetItem();
            if (shown != null && ItemName != null)
            {
                ItemName.text = global::Localization.instance.Localize(shown.GetDecoratedName() ?? shown.m_shared.m_name);
            }
            if (Tooltip != null && shown != null)
            {
                EpicLoot.CraftingV2.EnchantingUIController.SetItemTooltip(shown, Tooltip);
            }
            Refresh();
        }

        public void Refresh()
        {
            var item = _item?.GetItem();
            if (item != null && ItemTotalQuantity != null)
            {
                ItemTotalQuantity.text = GetStorageCount().ToString();
            }
        }

        private int GetStorageCount() => CheckPlayerInventory ? InventoryManagement.Instance.CountItem(_item.GetItem()) : _item.GetItem().m_stack;

        public bool IsSelected() => _selectedQuantity > 0;

        public int GetSelectedQuantity() => _selectedQuantity;

        public void SelectQuantity(int quantity, bool playSound)
        {
            _selectedQuantity = Math.Max(0, quantity);
            Refresh();
        }

        public void OnClicked()
        {
            if (!_locked && !ReadOnly)
            {
                SelectQuantity(IsSelected() ? 0 : 1, true);
            }
        }
    }

    public class CraftSuccessDialog : MonoBehaviour
    {
        public static CraftSuccessDialog Create(Transform parent)
        {
            var dialog = new GameObject("CraftSuccessDialog").AddComponent<CraftSuccessDialog>();
            dialog.transform.SetParent(parent);
            return dialog;
        }

        public void Show(ItemDrop.ItemData item) => gameObject.SetActive(true);

        public void Close() => gameObject.SetActive(false);
    }

    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance;
        public GameObject Root;
        public EnchantingTableUIPanelBase[] Panels = new EnchantingTableUIPanelBase[0];
        public EnchantingTable SourceTable;
        public TabHandler TabHandler;

        public void Awake() => instance = this;

        public void Setup(EnchantingTable source)
        {
            SourceTable = source;
            Root?.SetActive(true);
        }

        public void Update()
        {
            // The close inputs close the table, as does losing its table.
            if (Root != null && Root.activeSelf && (SourceTable == null || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab)))
            {
                Hide();
            }
        }

        public void Hide()
        {
            Root?.SetActive(false);
            SourceTable = null;
        }
    }

    public abstract class EnchantingTableUIPanelBase : MonoBehaviour
    {
        public MultiSelectItemList AvailableItems;
        public Button MainButton;
        protected bool _inProgress;
        protected float _countdown;
        private bool _locked;

        public virtual void Update()
        {
            if (!_inProgress)
            {
                return;
            }
            _countdown -= Time.deltaTime;
            if (_countdown <= 0)
            {
                _inProgress = false;
                DoMainAction();
            }
        }

        public virtual void OnMainButtonClicked()
        {
            _inProgress = true;
            _countdown = 1;
        }

        public virtual void Cancel() => _inProgress = false;

        public virtual void Lock() => _locked = true;

        public virtual void Unlock() => _locked = false;

        public virtual void Refresh()
        {
        }

        public virtual void DoMainAction()
        {
        }
    }

    public class EnchantUI : EnchantingTableUIPanelBase
    {
        public TMP_Text EnchantInfo;
        public Scrollbar EnchantInfoScrollbar;
        private ItemRarity _rarity;

        public void Awake()
        {
        }

        public void OnRarityChanged()
        {
        }

        public void RefreshAvailableItems() => AvailableItems?.SetItems(EpicLoot.CraftingV2.EnchantingUIController.GetEnchantableItems());

        // Enchants the selected item at the chosen rarity.
        public override void DoMainAction()
        {
            var selected = AvailableItems?.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
            selected?.SaveMagicItem(new MagicItem { Rarity = _rarity });
            Cancel();
            RefreshAvailableItems();
        }
    }

    public class AugmentUI : EnchantingTableUIPanelBase
    {
        public TMP_Text AvailableEffectsHeader;
        public TMP_Text AvailableEffectsText;
        public Scrollbar AvailableEffectsScrollbar;
        private int _augmentIndex;

        public void Awake()
        {
        }

        // Lists the effects the selected effect may be replaced with.
        public void OnAugmentIndexChanged()
        {
            var selected = AvailableItems?.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
            if (selected != null && AvailableEffectsText != null)
            {
                AvailableEffectsText.text = EpicLoot.CraftingV2.EnchantingUIController.GetAvailableAugmentEffects(selected, _augmentIndex);
            }
        }

        // Replaces the selected effect with the first of its augment choices.
        public override void DoMainAction()
        {
            var selected = AvailableItems?.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
            var magicItem = selected?.GetMagicItem();
            if (magicItem != null && _augmentIndex >= 0 && _augmentIndex < magicItem.Effects.Count)
            {
                var choice = LootRoller.RollAugmentEffects(selected, magicItem, _augmentIndex).FirstOrDefault();
                if (choice != null)
                {
                    magicItem.Effects[_augmentIndex] = choice;
                    selected.SaveMagicItem(magicItem);
                }
            }
            Cancel();
        }
    }

    public class RuneUI : EnchantingTableUIPanelBase
    {
        public MultiSelectItemList AvailableRunes;
        public TMP_Text Warning;
        public TMP_Dropdown EnchantmentDropdown;
        private string _mode = "Extract";

        // The mode's name: Extract, ExtractSet, Etch or EtchSet.
        public void SelectMode(object mode) => _mode = mode?.ToString();

        private void ExtractModeSelected()
        {
        }

        private void AbortMainAction(string message, bool refresh, ItemDrop.ItemData item)
        {
            Warning?.SetText(message);
            Cancel();
        }

        private ItemDrop.ItemData SelectedRune => AvailableRunes?.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();

        private bool ExtractSelectedEnchantment(ItemDrop.ItemData item) => item != null;

        private bool ExtractSelectedSet(ItemDrop.ItemData item) => item != null;

        // The selected rune's enchantment takes the place of the item's chosen one; the rune is used up.
        private bool EtchSelectedRune(ItemDrop.ItemData item)
        {
            var rune = SelectedRune;
            if (item == null || rune == null) return false;
            item.SaveMagicItem(EpicLoot.CraftingV2.EnchantingUIController.BuildRuneEtchResult(item, rune, EnchantmentDropdown ? EnchantmentDropdown.value : 0));
            Player.m_localPlayer.GetInventory().RemoveItem(rune, 1);
            return true;
        }

        // The item joins the selected set rune's set; the rune is used up.
        private bool EtchSelectedSetRune(ItemDrop.ItemData item)
        {
            var rune = SelectedRune;
            if (item == null || rune == null) return false;
            item.SaveMagicItem(EpicLoot.CraftingV2.EnchantingUIController.BuildSetEtchResult(item, rune));
            Player.m_localPlayer.GetInventory().RemoveItem(rune, 1);
            return true;
        }

        // Runs the selected mode's action on the selected item.
        public override void DoMainAction()
        {
            var selected = AvailableItems?.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
            bool done = _mode switch
            {
                "ExtractSet" => ExtractSelectedSet(selected),
                "Etch" => EtchSelectedRune(selected),
                "EtchSet" => EtchSelectedSetRune(selected),
                _ => ExtractSelectedEnchantment(selected)
            };
            if (!done)
            {
                AbortMainAction("Select an item.", true, selected);
                return;
            }
            Cancel();
        }
    }

    public class ConvertUI : EnchantingTableUIPanelBase
    {
        private EpicLoot.CraftingV2.MaterialConversionType _mode;

        public void OnEnable() => RefreshAvailableItems();

        public override void Cancel() => base.Cancel();

        public void RefreshAvailableItems()
        {
        }

        public static List<InventoryItemListElement> GetConversionCost(List<Tuple<ConversionRecipeUnity, int>> selectedRecipes) =>
            selectedRecipes.SelectMany(entry => entry.Item1.Cost.Select(cost => new InventoryItemListElement { Item = Times(cost.Item, entry.Item2) })).ToList();

        // One recipe's cost item, for the selected number of conversions.
        private static ItemDrop.ItemData Times(ItemDrop.ItemData cost, int quantity)
        {
            var item = cost.Clone();
            item.m_stack = cost.m_stack * quantity;
            return item;
        }

        // Each selected recipe, as many times as selected: refused unless the player carries all of its materials.
        public override void DoMainAction()
        {
            var inventory = InventoryManagement.Instance;
            var selected = AvailableItems.GetSelectedItems<ConversionRecipeUnity>();
            var costs = GetConversionCost(selected);
            var carried = Player.m_localPlayer.GetInventory();
            if (costs.GroupBy(cost => cost.Item.m_shared.m_name).Any(cost => carried.CountItems(cost.Key) < cost.Sum(item => item.Item.m_stack)))
            {
                Cancel();
                return;
            }
            foreach (var cost in costs)
            {
                inventory.RemoveItem(cost.Item);
            }
            foreach (var recipe in selected)
            {
                inventory.GiveItem(Times(recipe.Item1.Product.Item, recipe.Item2));
            }
            Cancel();
        }
    }

    public class DisenchantUI : EnchantingTableUIPanelBase
    {
        public void RefreshAvailableItems() => AvailableItems?.SetItems(EpicLoot.CraftingV2.EnchantingUIController.GetDisenchantItems());

        public override void DoMainAction()
        {
            var selected = AvailableItems.GetSingleSelectedItem<InventoryItemListElement>();
            if (selected != null)
            {
                InventoryManagement.Instance.RemoveItem(selected.Item1.GetItem());
            }
            Cancel();
            RefreshAvailableItems();
        }
    }

    public class SacrificeUI : EnchantingTableUIPanelBase
    {
        private TMP_Dropdown _sacrificeCategory;

        public void Awake() => CreateSacrificeCategoryPanel();

        // One option a sacrifice category, in the order of the enchanting controller's options.
        private void CreateSacrificeCategoryPanel()
        {
            _sacrificeCategory = gameObject.AddComponent<TMP_Dropdown>();
            foreach (var category in Enum.GetNames(typeof(EpicLoot.CraftingV2.SacrificeCategory)))
            {
                _sacrificeCategory.options.Add(new TMP_Dropdown.OptionData { text = category });
            }
        }

        private void RefreshAvailableItems() => AvailableItems?.SetItems(EpicLoot.CraftingV2.EnchantingUIController.GetSacrificeItems());

        public override void DoMainAction()
        {
            foreach (var selected in AvailableItems.GetSelectedItems<InventoryItemListElement>())
            {
                InventoryManagement.Instance.RemoveItem(selected.Item1.GetItem());
            }
            Cancel();
            RefreshAvailableItems();
        }
    }

    public class UpgradeTableUI : EnchantingTableUIPanelBase
    {
        private int _selectedFeature = -1;

        public override void DoMainAction() => Cancel();

        private void Refund()
        {
        }
    }

    public class ScrollWheelHandler : MonoBehaviour
    {
    }
}
