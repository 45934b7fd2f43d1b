// Stand-in for the game (assembly_valheim): a character's status effects.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// nview is ignored in this stub, unlike the game, which keeps it to sync status effects and
    /// receive them over RPC.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(effect => effect.NameHash() == nameHash);
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value)
    {
        return m_statusEffects.Exists(effect => (effect.m_attributes & value) != 0);
    }

    public bool HaveStatusEffectCategory(string cat)
    {
        return cat.Length > 0 && m_statusEffects.Exists(effect => effect.m_category == cat);
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect added = statusEffect.Clone();
        m_statusEffects.Add(added);
        added.Setup(m_character);
        added.SetLevel(itemLevel, skillLevel);
        return added;
    }

    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect prefab = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab == null ? null : AddStatusEffect(prefab, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect != null && RemoveStatusEffect(effect, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!m_statusEffects.Remove(se))
        {
            return false;
        }
        se.Stop();
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                RemoveStatusEffect(effect);
            }
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyEitrRegen(ref eitrMultiplier);
        }
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyFallDamage(baseDamage, ref damage);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.OnDamaged(hit, attacker);
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySpeed(speed, ref speed, m_character, dir);
        }
    }

    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        effects.AddRange(m_statusEffects.FindAll(effect => effect.m_icon != null));
    }

    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyTimedBlockBonus(ref timedBlockBonus);
        }
    }

    public void ModifyStagger(float baseValue, ref float use)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStagger(baseValue, ref use);
        }
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyJump(jump, ref jump);
        }
    }

    /// <summary>
    /// minZero is ignored here and in the stamina methods below; the game clamps the result to zero
    /// when it is set.
    /// </summary>
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        }
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyHomeItemStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyNoise(float baseNoise, ref float noise)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyNoise(baseNoise, ref noise);
        }
    }

    public void ModifyStealth(float baseStealth, ref float stealth)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStealth(baseStealth, ref stealth);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyAttack(skill, ref hitData);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySkillLevel(skill, ref level);
        }
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyRaiseSkill(skill, ref multiplier);
        }
    }
}
