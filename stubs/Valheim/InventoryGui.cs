// Stand-in for the game (assembly_valheim): the inventory and crafting screen.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// While the animator's visible flag is set and a local player exists, Update closes the screen on
/// the inventory or Escape button unless a craft is running, then redraws the container and player
/// grids, advances crafting and refreshes the drag icon. Both grids report selections and
/// right-clicks here: a first selection picks up a whole stack, and the next moves it to the chosen
/// cell and always ends the drag. m_craftTimer is -1 when idle; OnCraftPressed sets it to 0, and
/// after m_craftDuration seconds DoCrafting checks requirements, upgrades, converts or adds items,
/// consumes resources and rolls a bonus once per crafted count.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData)
        {
            Recipe = recipe;
            ItemData = itemData;
        }

        public Recipe Recipe { get; }

        public ItemDrop.ItemData ItemData { get; }
    }

    public static InventoryGui instance;
    public RectTransform m_container;
    public Button m_takeAllButton;
    public Button m_craftCancelButton;
    public TMP_Text m_recipeName;
    public Toggle m_pvp;
    public InventoryGrid m_playerGrid;
    public UIGroupHandler m_inventoryGroup;
    public UIGroupHandler m_splitDialog;
    public InventoryGrid m_containerGrid;
    public EffectList m_moveItemEffects = new EffectList();
    public float m_craftDuration = 2f;
    public float m_craftBonusChance = 0.25f;
    public int m_craftBonusAmount = 1;
    public float m_craftDurationSkillMaxDecrease = 0.5f;
    public int m_multiCraftAmount = 1;
    private bool m_multiCrafting;
    private bool m_craftTab = true;
    private Animator m_animator;
    private int m_activeGroup = 1;
    private Container m_currentContainer;
    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1f;
    public GameObject m_dragItemPrefab;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>();
        if (m_craftCancelButton)
        {
            m_craftCancelButton.onClick.AddListener(OnCraftCancelPressed);
        }
        if (m_playerGrid)
        {
            m_playerGrid.m_onSelected = OnSelectedItem;
            m_playerGrid.m_onRightClick = OnRightClickItem;
        }
        if (m_containerGrid)
        {
            m_containerGrid.m_onSelected = OnSelectedItem;
            m_containerGrid.m_onRightClick = OnRightClickItem;
        }
    }

    private void OnDestroy()
    {
        instance = null;
    }

    public static bool IsVisible()
    {
        return instance && instance.m_animator && instance.m_animator.GetBool("visible");
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        SetActiveGroup(activeGroup, false);
        if (m_animator)
        {
            m_animator.SetBool("visible", true);
        }
    }

    public void Hide()
    {
        CloseContainer();
        m_craftTimer = -1f;
        if (m_animator)
        {
            m_animator.SetBool("visible", false);
        }
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    private void CloseContainer()
    {
        m_currentContainer = null;
    }

    private void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = index;
    }

    public bool InCraftTab()
    {
        return m_craftTab;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || !player)
        {
            return;
        }
        if (m_craftTimer < 0f && (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape)))
        {
            Hide();
            return;
        }
        if (m_currentContainer)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateRecipe(player, Time.deltaTime);
        UpdateItemDrag();
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            m_availableRecipes.Add(new RecipeDataPair(recipe, null));
        }
    }

    private void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    public void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe != null && m_recipeName)
        {
            m_recipeName.text = Localization.instance.Localize(m_selectedRecipe.Recipe.m_item.m_itemData.m_shared.m_name);
        }
        if (m_craftTimer < 0f)
        {
            return;
        }
        m_craftTimer += dt;
        if (m_craftTimer >= m_craftDuration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    public void OnCraftPressed()
    {
        if (m_selectedRecipe != null)
        {
            m_craftRecipe = m_selectedRecipe.Recipe;
            m_craftUpgradeItem = m_selectedRecipe.ItemData;
            m_craftTimer = 0f;
        }
    }

    private void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
    }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null)
        {
            return;
        }
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int count = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, count) && !player.NoCostCheat())
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        string name = m_craftRecipe.m_item.gameObject.name;
        int amount = m_craftRecipe.GetAmount(quality, out int need, out ItemDrop.ItemData singleReqItem, count);
        bool cheated = inventory.ItemCheated(m_craftRecipe.m_resources, quality, true);
        long crafterID = player.GetPlayerID();
        string crafterName = player.GetPlayerName();
        if (m_craftUpgradeItem != null)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            Piece.Requirement idol = station && station.m_upgrader ? System.Array.Find(m_craftRecipe.m_resources, resource => resource.m_upgraderResource) : null;
            // At an upgrade station the item rises only when the player's roll falls below the
            // upgrader idol's upgrade chance; a failed attempt still pays its cost below.
            if (idol == null || player.GetItemUpgradeChance() < idol.m_resItem.m_itemData.m_shared.m_upgradeChance)
            {
                Vector2i position = m_craftUpgradeItem.m_gridPos;
                inventory.RemoveItem(m_craftUpgradeItem);
                inventory.AddItem(name, 1, quality, m_craftUpgradeItem.m_variant, crafterID, crafterName, position, cheated, m_craftUpgradeItem.m_pickedUp, true);
                Game.instance?.IncrementPlayerStat(PlayerStatType.Upgrades);
            }
        }
        else if (singleReqItem != null)
        {
            inventory.RemoveItem(singleReqItem.m_shared.m_name, need, singleReqItem.m_quality, true);
            inventory.AddItem(name, amount, singleReqItem.m_quality, 0, crafterID, crafterName, new Vector2i(-1, -1), cheated, true, true);
        }
        else
        {
            inventory.AddItem(name, amount, quality, 0, crafterID, crafterName, new Vector2i(-1, -1), cheated, true, true);
        }
        if (!player.NoCostCheat())
        {
            player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, count);
        }
        int bonus = 0;
        for (int i = 0; i < count; i++)
        {
            if (Random.value < m_craftBonusChance)
            {
                int extra = amount / count - m_craftRecipe.m_amount + m_craftBonusAmount;
                bonus += extra;
            }
        }
        if (bonus > 0)
        {
            inventory.AddItem(name, bonus, quality, 0, crafterID, crafterName, new Vector2i(-1, -1), cheated, true, true);
        }
        player.RaiseSkill(Skills.SkillType.Crafting, count);
    }

    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                item.m_durability = item.GetMaxDurability();
                return;
            }
        }
    }

    private void OnTakeAll()
    {
        if (m_currentContainer)
        {
            Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
        }
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null)
        {
            m_dragItem = item;
            m_dragInventory = grid.GetInventory();
            m_dragAmount = item != null ? item.m_stack : 1;
            SetupDragItem(item);
            return;
        }
        if (grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y))
        {
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
        }
        m_dragItem = null;
        m_dragInventory = null;
        SetupDragItem(null);
    }

    private void SetupDragItem(ItemDrop.ItemData item)
    {
        if (m_dragGo)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        if (item != null && m_dragItemPrefab)
        {
            m_dragGo = Instantiate(m_dragItemPrefab, transform);
        }
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer && grid.GetInventory() == Player.m_localPlayer.GetInventory())
        {
            Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
        }
    }

    private void UpdateItemDrag()
    {
        if (m_dragGo)
        {
            m_dragGo.SetActive(m_dragItem != null);
            if (m_dragItem != null)
            {
                m_dragGo.transform.Find("icon").GetComponent<Image>().sprite = m_dragItem.GetIcon();
                m_dragGo.transform.Find("amount").GetComponent<TMP_Text>().text = m_dragAmount > 1 ? m_dragAmount.ToString() : "";
            }
        }
    }

    public void MoveToLowerInventoryGrid(Vector2i previousGridPosition)
    {
        if (IsContainerOpen())
        {
            m_containerGrid.SetGamepadSelection(previousGridPosition);
        }
    }

    public void MoveToUpperInventoryGrid(Vector2i previousGridPosition)
    {
        m_playerGrid.SetGamepadSelection(previousGridPosition);
    }
}
