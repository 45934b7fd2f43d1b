// Stand-in for the game (assembly_valheim): a fishing float.
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 4f;
    public float m_pullStaminaUse = 10f;
    public float m_pullStaminaUseMaxSkillMultiplier = 0.2f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
}
