// Stand-in for the game (assembly_valheim): the list of achievements and their unlocking.
using System.Collections.Generic;
using UnityEngine;

public class Achievements : MonoBehaviour
{
    public List<Achievement> m_achievements = new List<Achievement>();

    public void AchievementEvent(Achievement ach, bool synchronize)
    {
    }
}
