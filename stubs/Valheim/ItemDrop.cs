// Stand-in for the game (assembly_valheim): an item lying in the world, and its data.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// ItemData holds one item's state over shared per-type data, and its stats grow linearly with
/// quality: a max durability of 100 with 50 per level gives 200 at quality 3. Save writes a compact
/// package whose flag byte marks optional fields; Load reads them back in the same order, returns
/// the prefab hash, and reads the world-level byte only for version 107 or 109 and above. The
/// ItemDrop component registers itself in a shared list, stores its item both as named ZDO keys and
/// as that package, and, while owned, merges nearby drops of the same name and quality up to the
/// stack limit and removes unattended ones after an hour.
/// </summary>
public class ItemDrop : MonoBehaviour, Interactable
{
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Shoulder,
            Utility,
            Tool,
            AmmoNonEquipable,
            TwoHandedWeaponLeft,
            Trinket
        }

        public enum AiTarget
        {
            Enemy
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_dlc = "";
            public string m_setName = "";
            public ItemType m_itemType = ItemType.Material;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_upgradeChance;
            public float m_breakChance;
            public float m_equipDuration = 1f;
            public float m_movementModifier;
            public float m_food;
            public float m_foodRegen;
            public bool m_tamedOnly;
            public Skills.SkillType m_skillType;
            public Skills.SkillType m_placementDurabilitySkill;
            public float m_placementDurabilityMax;
            public string m_ammoType = "";
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public AiTarget m_aiTargetType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;
        public GameObject m_lastProjectile;

        public ItemData Clone()
        {
            ItemData clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public bool IsEquipable()
        {
            return m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable
                && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.AmmoNonEquipable;
        }

        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeapon
                || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            return m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        }

        public Piece GetSelectedPiece()
        {
            return m_shared.m_buildPieces && m_shared.m_buildPieces.m_pieces.Count > 0 ? m_shared.m_buildPieces.m_pieces[0].GetComponent<Piece>() : null;
        }

        public bool IsSameType(ItemData other)
        {
            return other != null && m_shared.m_name == other.m_shared.m_name;
        }

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            damages.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damages;
        }

        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            return GetBlockPower(m_quality, skillFactor);
        }

        public float GetBlockPower(int quality, float skillFactor)
        {
            return GetBaseBlockPower(quality) * (1f + skillFactor * 0.5f);
        }

        public string GetBlockPowerTooltip(int quality)
        {
            return GetBaseBlockPower(quality).ToString("0");
        }

        public float GetDeflectionForce()
        {
            return GetDeflectionForce(m_quality);
        }

        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        }

        public float GetWeaponLoadingTime()
        {
            return m_shared.m_attack.m_reloadTime;
        }

        public float GetDrawStaminaDrain()
        {
            return m_shared.m_attack.m_drawStaminaDrain;
        }

        public float GetDrawEitrDrain()
        {
            return m_shared.m_attack.m_drawEitrDrain;
        }

        public Player GetPlayerWithEquippedItem()
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player.IsItemEquiped(this))
                {
                    return player;
                }
            }
            return null;
        }

        public string GetStatusEffectTooltip(int quality, float skillLevel)
        {
            StatusEffect effect = m_shared.m_attackStatusEffect ?? m_shared.m_consumeStatusEffect ?? m_shared.m_equipStatusEffect;
            return effect ? effect.m_tooltip : "";
        }

        public string GetEquipStatusEffectTooltip(int quality, float skillLevel)
        {
            return m_shared.m_equipStatusEffect ? m_shared.m_equipStatusEffect.m_tooltip : "";
        }

        public string GetSetStatusEffectTooltip(int quality, float skillLevel)
        {
            return m_shared.m_setStatusEffect ? m_shared.m_setStatusEffect.m_tooltip : "";
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool summary)
        {
            StringBuilder text = new StringBuilder(item.m_shared.m_description);
            text.Append("\n$item_weight: " + item.GetWeight(stackOverride).ToString("0.0"));
            if (item.m_shared.m_useDurability)
            {
                text.Append("\n$item_durability: " + item.m_durability.ToString("0") + "/" + item.GetMaxDurability(qualityLevel).ToString("0"));
            }
            if (item.IsWeapon() || item.m_shared.m_itemType == ItemType.Tool || item.m_shared.m_itemType == ItemType.Ammo)
            {
                HitData.DamageTypes damage = item.GetDamage(qualityLevel, worldLevel);
                // Each value with the range a hit at the local player's skill rolls in.
                float min = 0f, max = 0f;
                Skills skills = Player.m_localPlayer ? Player.m_localPlayer.GetSkills() : null;
                if (skills)
                {
                    skills.GetRandomSkillRange(out min, out max, item.m_shared.m_skillType);
                }
                foreach ((string type, float value) in new[] { ("damage", damage.m_damage), ("blunt", damage.m_blunt), ("slash", damage.m_slash), ("pierce", damage.m_pierce),
                    ("fire", damage.m_fire), ("frost", damage.m_frost), ("lightning", damage.m_lightning), ("poison", damage.m_poison), ("spirit", damage.m_spirit) })
                {
                    if (value > 0f)
                    {
                        text.Append("\n$inventory_" + type + ": <color=orange>" + value.ToString("0") + "</color>"
                            + (skills ? " <color=yellow>(" + Mathf.RoundToInt(value * min) + "-" + Mathf.RoundToInt(value * max) + ") </color>" : ""));
                    }
                }
            }
            if (item.m_shared.m_blockPower > 0f)
            {
                float skill = Player.m_localPlayer ? Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType) : 0f;
                text.Append("\n$item_blockarmor: " + item.GetBlockPower(qualityLevel, skill / 100f).ToString("0"));
                text.Append("\n$item_blockforce: " + item.GetDeflectionForce(qualityLevel).ToString("0"));
                text.Append("\n$item_parrybonus: " + item.m_shared.m_timedBlockBonus + "x");
            }
            string status = item.GetStatusEffectTooltip(qualityLevel, 0f);
            if (status.Length > 0)
            {
                text.Append("\n\n" + status);
            }
            return text.ToString();
        }

        // The stack, the grid position and whether it is equipped; then a byte of flags for the
        // fields that follow (2 picked up, 4 quality, 8 variant, 16 durability, 32 crafter,
        // 64 prefab, 128 custom data); then the world level.
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_stack);
            pkg.Write((byte)m_gridPos.x);
            pkg.Write((byte)m_gridPos.y);
            pkg.Write((byte)(m_equipped ? 1 : 0));
            int flags = (m_pickedUp ? 2 : 0) | 4 | 8 | 16 | (m_crafterID != 0L || !string.IsNullOrEmpty(m_crafterName) ? 32 : 0)
                | (m_dropPrefab ? 64 : 0) | (m_customData.Count > 0 ? 128 : 0);
            pkg.Write((byte)flags);
            pkg.Write((ushort)m_quality);
            pkg.Write((ushort)m_variant);
            pkg.Write(m_durability);
            if ((flags & 32) != 0)
            {
                pkg.Write(m_crafterID);
                pkg.Write(m_crafterName);
            }
            if ((flags & 64) != 0)
            {
                pkg.Write(m_dropPrefab.name.GetStableHashCode());
            }
            if ((flags & 128) != 0)
            {
                pkg.Write(m_customData.Count);
                foreach (KeyValuePair<string, string> entry in m_customData)
                {
                    pkg.Write(entry.Key);
                    pkg.Write(entry.Value);
                }
            }
            pkg.Write((byte)m_worldLevel);
        }

        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
            item.m_equipped = pkg.ReadByte() != 0;
            int flags = pkg.ReadByte();
            item.m_pickedUp = (flags & 2) != 0;
            item.m_quality = (flags & 4) != 0 ? pkg.ReadUShort() : 1;
            item.m_variant = (flags & 8) != 0 ? pkg.ReadUShort() : 0;
            if ((flags & 16) != 0)
            {
                item.m_durability = pkg.ReadSingle();
            }
            item.m_crafterID = (flags & 32) != 0 ? pkg.ReadLong() : 0L;
            item.m_crafterName = (flags & 32) != 0 ? pkg.ReadString() : "";
            int prefabHash = (flags & 64) != 0 ? pkg.ReadInt() : 0;
            item.m_customData = new Dictionary<string, string>();
            for (int entries = (flags & 128) != 0 ? pkg.ReadNumItems() : 0; entries > 0; entries--)
            {
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
            }
            item.m_worldLevel = (int)version >= 109 || (int)version == 107 ? pkg.ReadByte() : 0;
            return prefabHash;
        }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoDestroy = true;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private float m_lastOwnerRequest;
    private float m_ownerRetryTimeout;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_itemData.m_dropPrefab = gameObject;
        s_instances.Add(this);
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
            if (m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L)
            {
                m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            }
            Load();
        }
    }

    private void Start()
    {
        Save();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void SlowUpdate()
    {
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            TimedDestruction();
            AutoStackItems();
        }
    }

    private double GetTimeSinceSpawned()
    {
        return TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime)).TotalSeconds;
    }

    private bool IsInsideBase()
    {
        return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.PlayerBase) != null;
    }

    public bool InTar()
    {
        if (!m_body)
        {
            return false;
        }
        Vector3 center = m_body.worldCenterOfMass;
        return center.y < Floating.GetLiquidLevel(center, 1f, LiquidType.Tar);
    }

    public bool IsPiece()
    {
        return GetComponent<Piece>() != null;
    }

    public void TimedDestruction()
    {
        if (!m_autoDestroy || GetTimeSinceSpawned() < 3600.0)
        {
            return;
        }
        if (IsInsideBase() || Player.IsPlayerInRange(transform.position, 25f) || InTar() || IsPiece())
        {
            return;
        }
        m_nview.Destroy();
    }

    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize)
        {
            return;
        }
        foreach (ItemDrop other in s_instances.ToArray())
        {
            if (other == this || !other.m_nview.IsOwner() || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name
                || other.m_itemData.m_quality != m_itemData.m_quality || Vector3.Distance(transform.position, other.transform.position) > 4f)
            {
                continue;
            }
            int moved = Mathf.Min(other.m_itemData.m_stack, m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack);
            m_itemData.m_stack += moved;
            other.m_itemData.m_stack -= moved;
            if (other.m_itemData.m_stack <= 0)
            {
                other.m_nview.Destroy();
            }
            else
            {
                other.Save();
            }
        }
        Save();
    }

    public void Save()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
        {
            SaveToZDO(m_itemData, m_nview.GetZDO());
            ZPackage package = new ZPackage();
            m_itemData.Save(package);
            m_nview.GetZDO().Set(ZDOVars.s_itemData, package.GetArray());
        }
    }

    public void Load()
    {
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        return m_nview && m_nview.IsValid();
    }

    public bool RemoveOne()
    {
        if (!CanPickup())
        {
            return false;
        }
        if (m_itemData.m_stack <= 1)
        {
            m_nview.Destroy();
            return true;
        }
        m_itemData.m_stack--;
        Save();
        return true;
    }

    public void RequestOwn()
    {
        if (!m_nview.IsOwner() && Time.time - m_lastOwnerRequest >= m_ownerRetryTimeout)
        {
            m_lastOwnerRequest = Time.time;
            m_ownerRetryTimeout = Mathf.Min(m_ownerRetryTimeout * 2f + 0.2f, 30f);
            m_nview.InvokeRPC("RPC_RequestOwn");
        }
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().SetOwner(uid);
        }
    }

    public void Pickup(Humanoid character)
    {
        if (m_nview.IsValid() && CanPickup())
        {
            m_nview.Destroy();
        }
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanPickup())
        {
            return false;
        }
        character.Pickup(gameObject);
        return true;
    }

    public static void OnCreateNew(ItemDrop item, bool pickedUp)
    {
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.m_itemData.m_pickedUp = pickedUp;
        item.Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        string prefix = index < 0 ? "" : index + "_";
        zdo.Set(prefix + "durability", itemData.m_durability);
        zdo.Set(prefix + "stack", itemData.m_stack);
        zdo.Set(prefix + "quality", itemData.m_quality);
        zdo.Set(prefix + "variant", itemData.m_variant);
        zdo.Set(prefix + "crafterID", itemData.m_crafterID);
        zdo.Set(prefix + "crafterName", itemData.m_crafterName);
        zdo.Set(prefix + "worldLevel", itemData.m_worldLevel);
        zdo.Set(prefix + "pickedUp", itemData.m_pickedUp);
        zdo.Set(prefix + "dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> entry in itemData.m_customData)
        {
            zdo.Set(prefix + "data_" + i, entry.Key);
            zdo.Set(prefix + "data__" + i++, entry.Value);
        }
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        string prefix = index < 0 ? "" : index + "_";
        itemData.m_durability = zdo.GetFloat(prefix + "durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt(prefix + "stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt(prefix + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(prefix + "variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(prefix + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(prefix + "crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(prefix + "worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool(prefix + "pickedUp", itemData.m_pickedUp);
        int count = zdo.GetInt(prefix + "dataCount");
        for (int i = 0; i < count; i++)
        {
            itemData.m_customData[zdo.GetString(prefix + "data_" + i)] = zdo.GetString(prefix + "data__" + i);
        }
    }
}
