// Stand-in for the game (assembly_valheim): a status effect that changes a character's stats.
using UnityEngine;

public class SE_Stats : StatusEffect
{
    /// <summary>
    /// This stub never applies the up-front or over-time amounts, unlike the game, which adds them
    /// at setup and over the effect's time.
    /// </summary>
    public float m_healthUpFront;
    public float m_staminaUpFront;
    public float m_eitrUpFront;
    public float m_healthOverTime;
    public float m_staminaOverTime;
    public float m_eitrOverTime;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_jumpStaminaUseModifier;
    public GameObject m_pheromoneTarget;
    public bool m_pheromoneFlee;
    public int m_pheromoneMaxInstanceOverride;
    public float m_pheromoneSpawnChanceOverride;
    public float m_pheromoneLevelUpMultiplier = 1f;
    public int m_pheromoneSpawnMinLevel;
    public float m_speedModifier;

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_jumpStaminaUseModifier;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }
}
