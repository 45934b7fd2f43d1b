// Stand-in for the game (assembly_valheim): a status effect.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [System.Flags]
    public enum StatusAttribute
    {
        None = 0,
        SailingPower = 1
    }

    public StatusAttribute m_attributes;
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public GameObject[] m_startEffectInstances;
    public EffectList m_startEffects = new EffectList();
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }

    public virtual void Setup(Character character)
    {
        // Unlike the game, which also shows m_startMessage to the character, this stub only stores
        // the character and creates the start effects.
        m_character = character;
        TriggerStartEffects();
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void SetAttacker(Character attacker)
    {
    }

    public void TriggerStartEffects()
    {
        m_startEffectInstances = m_startEffects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void Stop()
    {
        // This drops only the references, so the spawned start effects stay in the scene and no
        // stop message shows. The game removes those effects when the status ends.
        m_startEffectInstances = null;
    }

    public void OnDestroy()
    {
    }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? ((int)(m_ttl - m_time)).ToString() : "";
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }

    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
    }

    public virtual void ModifyStagger(float baseValue, ref float use)
    {
    }

    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
    }

    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyNoise(float baseNoise, ref float noise)
    {
    }

    public virtual void ModifyStealth(float baseStealth, ref float stealth)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
    }
}
