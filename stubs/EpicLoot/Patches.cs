// Stand-in for the EpicLoot plug-in: its patches on the game's inventory, hotkey bar and containers.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace EpicLoot
{
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    public static class HotkeyBar_UpdateIcons_Patch
    {
        public static void Postfix(HotkeyBar __instance)
        {
            var elements = (System.Collections.IList)AccessTools.Field(typeof(HotkeyBar), "m_elements").GetValue(__instance);
            foreach (var item in (List<ItemDrop.ItemData>)AccessTools.Field(typeof(HotkeyBar), "m_items").GetValue(__instance))
            {
                UpdateIcons(elements[item.m_gridPos.x], item);
            }
        }

        public static void UpdateIcons(object element, ItemDrop.ItemData itemData)
        {
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load))]
    public static class Inventory_Load_Patch
    {
        public static void Postfix(Inventory __instance)
        {
            foreach (var item in __instance.GetAllItems())
            {
                item.InitializeCustomData();
            }
        }
    }

    public static class InventoryPromptHost
    {
        public static bool IsOpen;
    }

    public static class Container_Interact_Patch
    {
        public static void Prefix(Container __instance)
        {
        }
    }

    public static class Container_GetHoverText_Patch
    {
        public static void Prefix(Container __instance)
        {
        }
    }

    public static class Container_GetInventory_Patch
    {
        public static void Prefix(Container __instance)
        {
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    public static class Container_Load_Patch
    {
        public static void Postfix(Container __instance)
        {
            foreach (var item in __instance.GetInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>())
            {
                item.InitializeCustomData();
            }
        }
    }

    public static class Container_OnDestroyed_Patch
    {
        public static void Prefix(Container __instance)
        {
        }
    }

    public static class Container_RPC_TakeAllRespons_Patch
    {
        public static void Prefix(Container __instance)
        {
        }
    }

    public static class ContainerCapacity
    {
        public static void AddItems(Container container, List<ItemDrop.ItemData> items, int startIndex)
        {
            for (int i = startIndex; i < items.Count; i++)
            {
                container.GetInventory().AddItem(items[i]);
            }
        }
    }

    public static class API
    {
        private static string _changeReason;

        public static event Action<ItemDrop.ItemData, string> OnMagicItemChanged;

        public static void ApplyMagicItemBackground(GameObject slotRoot, ItemDrop.ItemData item, bool inventoryGrid)
        {
            var marker = slotRoot.transform.Find("setItem")?.GetComponent<Image>();
            if (marker != null)
            {
                marker.enabled = item != null && item.IsSetItem();
            }
        }

        public static void RaiseMagicItemChanged(ItemDrop.ItemData item, string reason) => OnMagicItemChanged?.Invoke(item, _changeReason ?? reason);

        public static void WithChangeReason(string reason, Action action)
        {
            var previous = _changeReason;
            _changeReason = reason;
            try
            {
                action();
            }
            finally
            {
                _changeReason = previous;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    public static class CharacterDrop_OnDeath_Patch
    {
        // A creature whose corpse took its drops rolls its loot from the corpse instead.
        public static void Postfix(CharacterDrop __instance)
        {
            if (!__instance.m_dropsEnabled)
            {
                return;
            }
            var character = __instance.GetComponent<Character>();
            EpicLootDropsHelper.OnCharacterDeath(EpicLoot.GetCharacterCleanName(character), character.GetLevel(), character.transform.position);
        }
    }

    // The corpse keeps the dead creature's name and level, for its loot roll.
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    public static class Ragdoll_Setup_Patch
    {
        private static readonly Dictionary<Ragdoll, CharacterDrop> Drops = new();

        public static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            Drops[__instance] = characterDrop;
            var view = __instance.GetComponent<ZNetView>();
            var character = characterDrop ? characterDrop.GetComponent<Character>() : null;
            if (view && view.IsValid() && character)
            {
                view.GetZDO().Set("characterName", EpicLoot.GetCharacterCleanName(character));
                view.GetZDO().Set("level", character.GetLevel());
            }
        }
    }

    // The corpse rolls the creature's loot when it spawns its drops.
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
    public static class Ragdoll_SpawnLoot_Patch
    {
        public static void Postfix(Ragdoll __instance)
        {
            var view = __instance.GetComponent<ZNetView>();
            var name = view && view.IsValid() ? view.GetZDO().GetString("characterName") : "";
            if (name.Length > 0)
            {
                EpicLootDropsHelper.OnCharacterDeath(name, view.GetZDO().GetInt("level", 1), __instance.GetAverageBodyPosition());
            }
        }
    }

    public static class MagicItemData
    {
        private static ItemDrop.ItemData _adding;

        public static bool HasMagicData(ItemDrop.ItemData item) => item.IsMagic();

        public static string RawOf(ItemDrop.ItemData item) => MagicItemComponent.For(item).Value;

        public static bool StacksWith(ItemDrop.ItemData existing, ItemDrop.ItemData item) => RawOf(existing) == RawOf(item);
    }
}

namespace EpicLoot.LootBeams
{
    public class LootBeam : MonoBehaviour
    {
        /// <summary>
        /// Start does nothing in this stub, so no beam ever appears; in EpicLoot a loot beam is a
        /// light shown over a dropped magic item.
        /// </summary>
        public void Start()
        {
        }
    }
}

namespace EpicLoot.Compatibility
{
    public static class ItemFavorites
    {
        public static bool IsProtected(ItemDrop.ItemData item) => false;
    }
}

namespace EpicLoot.Config
{
    public static class ELConfig
    {
        // EpicLoot binds its settings in its own plug-in's configuration file.
        private static readonly ConfigFile Settings = BepInEx.Bootstrap.Chainloader.PluginInfos["randyknapp.mods.epicloot"].Instance.Config;
        public static ConfigEntry<bool> ShowEnchantSelectionChance = Settings.Bind("Enchanting", "Show Enchant Selection Chance", true, "Shows the chance of each enchant.");
        public static ConfigEntry<float> SetItemDropChance = Settings.Bind("Loot", "Set Item Drop Chance", 0.15f, "Chance that a legendary roll is a set item.");
        public static ConfigEntry<float> GlobalDropRateModifier = Settings.Bind("Loot", "Global Drop Rate Modifier", 1f, "Scales every magic drop chance.");
        public static ConfigEntry<bool> EliteRunestoneDrops = Settings.Bind("Loot", "Elite Runestone Drops", true, "Elite creatures drop runestones.");
        public static ConfigEntry<float> EliteRunestoneDropChance = Settings.Bind("Loot", "Elite Runestone Drop Chance", 0.1f, "Chance of an elite runestone drop.");
        public static ConfigEntry<KeyCode> SpiritAnimalKey = Settings.Bind("Abilities", "Spirit Animal Key", KeyCode.G, "Binds the spirit animal.");
        public static ConfigEntry<KeyCode> SpiritAnimalGamepadButton = Settings.Bind("Abilities", "Spirit Animal Gamepad Button", KeyCode.None, "Binds the spirit animal.");
    }

    public static class EliteRunestoneTables
    {
        // EpicLoot's own elite tables: each elite loot object drops a runestone of its tier.
        private static readonly string[] Tiers = { "Magic", "Rare", "Epic", "Legendary", "Mythic" };

        private static string TableName(string tier) => "EliteRunestone" + tier;

        public static void AddTables()
        {
            foreach (var tier in Tiers)
            {
                LootRoller.LootTables[TableName(tier)] = new List<LootTable>
                {
                    LootTable.Simple(TableName(tier), new[] { new[] { 0f, 1 - ELConfig.EliteRunestoneDropChance.Value }, new[] { 1f, ELConfig.EliteRunestoneDropChance.Value } },
                        new[] { new LootDrop { Item = "Runestone" + tier } })
                };
            }
        }

        public static void Refresh()
        {
            foreach (var tier in Tiers)
            {
                LootRoller.LootTables.Remove(TableName(tier));
            }
            if (ELConfig.EliteRunestoneDrops.Value)
            {
                AddTables();
            }
        }
    }
}

namespace EpicLoot.General
{
    public static class CoinPurse
    {
        private const string Key = "EpicLoot.CoinPurse";

        public static int GetTotalCoins(Player player) => player.m_customData.TryGetValue(Key, out var stored) && int.TryParse(stored, out int coins) ? coins : 0;

        public static void Refund(Player player, int amount) => player.m_customData[Key] = (GetTotalCoins(player) + amount).ToString();

        public static bool Spend(Player player, int amount)
        {
            if (GetTotalCoins(player) < amount)
            {
                return false;
            }
            Refund(player, -amount);
            return true;
        }
    }
}

namespace EpicLoot.Data
{
    public class ItemInfo
    {
    }
}

namespace EpicLoot.Transformation
{
    public class HexenForm : MonoBehaviour
    {
        private static class Player_SetControls_Patch
        {
        }

        public static float? DebugScale;
        private Player _player;
        private ItemDrop.ItemData _blast;
        private ItemDrop.ItemData _bolt;
        private ItemDrop.ItemData _dodgeLeft;
        private ItemDrop.ItemData _dodgeRight;
        private ItemDrop.ItemData _dodgeUp;
        private ItemDrop.ItemData _dodgeDown;

        public bool Active { get; private set; }

        public bool Flying { get; private set; }

        private bool CanTakeOff => Active && _player.GetStamina() > 0;

        public static bool TryGet(Character character, out HexenForm form)
        {
            form = character is Player ? character.GetComponent<HexenForm>() : null;
            return form != null;
        }

        // The form's own attacks: a blast, a bolt and a dodge each way.
        public void Awake()
        {
            _player = GetComponent<Player>();
            _blast = new ItemDrop.ItemData { m_shared = { m_name = "$item_hexen_blast", m_skillType = Skills.SkillType.ElementalMagic } };
            _bolt = new ItemDrop.ItemData { m_shared = { m_name = "$item_hexen_bolt", m_skillType = Skills.SkillType.ElementalMagic } };
            _dodgeLeft = new ItemDrop.ItemData { m_shared = { m_name = "$item_hexen_dodge", m_skillType = Skills.SkillType.Dodge } };
            _dodgeRight = new ItemDrop.ItemData { m_shared = { m_name = "$item_hexen_dodge", m_skillType = Skills.SkillType.Dodge } };
            _dodgeUp = new ItemDrop.ItemData { m_shared = { m_name = "$item_hexen_dodge", m_skillType = Skills.SkillType.Dodge } };
            _dodgeDown = new ItemDrop.ItemData { m_shared = { m_name = "$item_hexen_dodge", m_skillType = Skills.SkillType.Dodge } };
        }

        // The form is on while its wanted scale is above 0.
        public void Refresh()
        {
            Active = WantedScale() > 0f;
            Apply();
        }

        private void Apply()
        {
            Flying &= Active;
            transform.localScale = Vector3.one * (Active ? WantedScale() : 1f);
        }

        // The form's body size, or 0 where the player has no Hexen effect.
        private float WantedScale() => DebugScale ?? (_player != null && _player.HasActiveMagicEffect(MagicEffectType.Hexen) ? 0.5f : 0f);

        private void Dodge(Vector3 direction) => _player.UseStamina(10);
    }
}

namespace EpicLoot.Compendium
{
    public class MagicPages : MonoBehaviour
    {
        public class SearchBar
        {
            public TMP_InputField Input;
        }

        public static MagicPages instance;
        public MagicTextInfo MagicEffectsPage;
        public MagicTextElement TitleElement;
        public MagicTextList MagicPagesTextArea;
        public SearchBar Search = new();
        public float MinWidth = 400;

        public void Awake() => instance = this;

        public void Update()
        {
        }

        public void Reset()
        {
            MagicPagesTextArea?.Clear();
        }

        public void OnSearch(string text)
        {
            foreach (var element in MagicPagesTextArea.Elements)
            {
                element.Title.SetActive(string.IsNullOrEmpty(text) || element.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    public class MagicTextInfo : TextsDialog.TextInfo
    {
        public MagicTextInfo(string topic, bool magicPage) : base(topic, "")
        {
        }

        public virtual void Build(MagicPages pages)
        {
        }
    }

    public class MagicTextList : MonoBehaviour
    {
        public readonly List<(MagicTextElement Title, string Text)> Elements = new();
        private VerticalLayoutGroup _layout;

        public void Add(string title, string[] lines)
        {
            var element = new MagicTextElement(_layout != null ? _layout.transform : transform);
            element.Set(title);
            Elements.Add((element, title + "\n" + string.Join("\n", lines)));
        }

        public void Clear()
        {
            foreach (var element in Elements)
            {
                Destroy(element.Title._obj);
            }
            Elements.Clear();
        }

        public void ResizeOverlay()
        {
        }
    }

    public class MagicTextElement
    {
        internal readonly GameObject _obj;
        private readonly TextMeshProUGUI _text;

        public MagicTextElement(Transform parent)
        {
            _obj = new GameObject("MagicText", typeof(RectTransform));
            _obj.transform.SetParent(parent, false);
            _text = _obj.AddComponent<TextMeshProUGUI>();
        }

        internal void Set(string text) => _text.text = text;

        public void SetFontSize(int size) => _text.fontSize = size;

        public void SetSize(float width, float height) => ((RectTransform)_obj.transform).sizeDelta = new Vector2(width, height);

        public void SetParent(Transform parent) => _obj.transform.SetParent(parent, false);

        public void SetAlignment(TextAnchor alignment)
        {
        }

        public void SetActive(bool active) => _obj.SetActive(active);
    }
}

namespace EpicLoot.Biomes
{
    public static class BiomeDataManager
    {
        private static readonly Dictionary<string, Heightmap.Biome> _byName = new();

        public static Heightmap.Biome GetFirstBiomeForBossKey(string bossKey) => Heightmap.Biome.Meadows;

        public static string GetName(Heightmap.Biome biome) => biome.ToString();
    }
}

namespace EpicLoot.Multiplayer_Player_Patch
{
    public static class WatchMultiplayerMagicEffects_Player_Patch
    {
        // Publishes the local player's luck total in their networked data, where other clients read it.
        public static void UpdateRichesAndLuck(Player player)
        {
            if (player != Player.m_localPlayer || player.m_nview == null || !player.m_nview.IsValid()) return;
            player.m_nview.GetZDO().Set("el-luk", (int)player.GetTotalActiveMagicEffectValue(MagicEffectType.Luck));
        }
    }
}

namespace Common
{
    // EpicLoot's own items, given as its assets are built; once added in batch, each object database that wakes holds them.
    public static class ItemBatchLoader
    {
        public static readonly List<GameObject> Items = new();
        private static readonly List<GameObject> Added = new();

        public static void BatchAddItems() => Added.AddRange(Items);

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        public static class ObjectDB_Awake_Patch
        {
            public static void Prefix(ObjectDB __instance) => __instance.m_items.AddRange(Added.FindAll(item => !__instance.m_items.Contains(item)));
        }
    }
}
