// Stand-in for the game (assembly_valheim): a shield generator.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public Switch m_addFuelSwitch;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;

    public static bool CheckProjectile(Projectile projectile)
    {
        return true;
    }
}
