// Stand-in for the game (assembly_valheim): a turret that fires loaded ammo.
using UnityEngine;

public class Turret : MonoBehaviour
{
    public int m_maxAmmo = 40;
    public int m_ammo;
    public string m_ammoType = "";
    public bool m_targetEnemies = true;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsItemAllowed(item.m_dropPrefab.name) || m_ammo >= m_maxAmmo || !user.GetInventory().RemoveItem(item, 1))
        {
            return false;
        }
        m_ammoType = item.m_dropPrefab.name;
        m_ammo++;
        return true;
    }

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
        // Every item counts as allowed in this stub, whereas the game accepts only the turret's
        // listed ammo types.
        return true;
    }

    public string GetHoverText()
    {
        return "$piece_turret ( " + GetAmmo() + " / " + m_maxAmmo + " )";
    }
}
