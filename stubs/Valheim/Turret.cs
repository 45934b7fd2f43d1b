// Stand-in for the game (assembly_valheim): a turret that fires loaded ammo.
using UnityEngine;

public class Turret : MonoBehaviour
{
    public int m_maxAmmo = 40;
    public int m_ammo;
    public string m_ammoType = "";
    public bool m_targetEnemies = true;

    public int GetAmmo()
    {
        return m_ammo;
    }

    public string GetAmmoType()
    {
        return m_ammoType;
    }

    public bool IsItemAllowed(string itemName)
    {
        return true;
    }

    public string GetHoverText()
    {
        return "$piece_turret ( " + GetAmmo() + " / " + m_maxAmmo + " )";
    }
}
