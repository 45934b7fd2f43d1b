// Stand-in for the game (assembly_valheim): a character that holds items.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_shoulderItem;
    private ItemDrop.ItemData m_utilityItem;
    private ItemDrop.ItemData m_trinketItem;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public float m_attackDrawTime;
    public float m_blockTimer = 9999f;
    public ItemDrop m_unarmedWeapon;

    // Every humanoid carries a bag and listens to its changes.
    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public virtual void OnInventoryChanged()
    {
    }

    public virtual void Start()
    {
    }

    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        // Returns whichever hand holds an item, weapon or not, and never falls back to
        // m_unarmedWeapon; the game returns only weapons and uses the unarmed weapon when the
        // hands hold none.
        return m_rightItem ?? m_leftItem;
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem ?? GetCurrentWeapon();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem || item == m_legItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    }

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Armor and accessories go to their own slot, anything else to the right hand.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            // Shields land in the right hand here and the slot's previous item is left marked as
            // equipped, unlike the game, which puts shields in the left hand and unequips the old
            // item.
            default: m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == m_rightItem)
        {
            m_rightItem = null;
        }
        if (item == m_leftItem)
        {
            m_leftItem = null;
        }
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        if (item != null) item.m_equipped = false;
    }

    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
        if (!onlyRightHand)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
        }
        return true;
    }

    public bool EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        float distance = targetCreature != null ? Vector3.Distance(targetCreature.transform.position, transform.position) : 0f;
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory != null ? m_inventory.GetAllItems() : new List<ItemDrop.ItemData>())
        {
            if (item.IsWeapon() && (best == null || item.m_shared.m_aiAttackRange >= distance))
            {
                best = item;
            }
        }
        if (best != null && best != m_rightItem)
        {
            EquipItem(best);
        }
        return GetCurrentWeapon() != null;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // Only checks its arguments: nothing is removed and nothing is spawned, unlike the game,
        // which takes the amount out of the inventory and drops it in the world.
        return item != null && amount > 0;
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || m_inventory == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.AddItem(drop.m_itemData))
        {
            return false;
        }
        if (autoequip && drop.m_itemData.IsEquipable() && !IsItemEquiped(drop.m_itemData))
        {
            EquipItem(drop.m_itemData);
        }
        ZNetScene.instance.Destroy(go);
        return true;
    }

    public virtual void ClearActionQueue()
    {
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack())
        {
            return false;
        }
        m_previousAttack = m_currentAttack;
        m_currentAttack = new Attack();
        return m_currentAttack.Start(this, null, m_zanim, null, weapon, m_previousAttack, 0f, 0f);
    }

    public void OnAttackTrigger()
    {
        m_currentAttack?.OnAttackTrigger();
    }

    public float GetAttackDrawPercentage()
    {
        // The held draw against the weapon's draw time, which skill shortens to a fifth.
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f)
        {
            return 0f;
        }
        float duration = Mathf.Lerp(weapon.m_shared.m_attack.m_drawDurationMin, weapon.m_shared.m_attack.m_drawDurationMin * 0.2f, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    public float GetAttackSpeedFactorMovement()
    {
        // Fixed at 1 here, so attacking never slows movement; the game takes it from the current
        // attack's speed factor.
        return 1f;
    }

    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || !IsBlocking() || !hit.m_blockable)
        {
            return false;
        }
        bool parry = m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parry)
        {
            power *= blocker.m_shared.m_timedBlockBonus;
        }
        HitData.DamageTypes damage = hit.m_damage.Clone();
        damage.ApplyArmor(power);
        float blocked = hit.GetTotalBlockableDamage() - damage.GetTotalBlockableDamage();
        // A block that passes the stagger limit breaks the guard: the hit goes through whole.
        if (!AddStaggerDamage(parry ? 0f : blocked, hit.m_dir, hit))
        {
            hit.BlockDamage(blocked);
        }
        return true;
    }

    public override bool InAttack()
    {
        return m_currentAttack != null && !m_currentAttack.IsDone();
    }

    public void UseIemBlockkMessage()
    {
        Message(MessageHud.MessageType.Center, "$msg_blocked");
    }
}
