// Stand-in for the game (assembly_valheim): rested.
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        m_ttl = m_baseTTL + (CalculateComfortLevel(character as Player) - 1) * m_TTLPerComfortLevel;
        base.Setup(character);
    }

    public static int CalculateComfortLevel(Player player)
    {
        // Unlike the game, this stub counts no comfort pieces nearby.
        return player != null ? System.Math.Max(1, player.m_comfortLevel) : 1;
    }
}
