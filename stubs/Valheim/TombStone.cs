// Stand-in for the game (assembly_valheim): the grave that holds a dead player's items.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public float m_spawnUpVel = 4f;
    private Container m_container;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        InvokeRepeating("PositionCheck", 0f, 15f);
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set("owner", ownerUID);
        m_nview.GetZDO().Set("ownerName", ownerName);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body)
        {
            body.linearVelocity = new Vector3(0f, m_spawnUpVel, 0f);
        }
    }

    public long GetOwner()
    {
        return m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner") : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName") : "";
    }

    public bool IsOwner()
    {
        return Player.m_localPlayer && GetOwner() == Player.m_localPlayer.GetPlayerID();
    }

    public bool EasyFitInInventory(Player player)
    {
        Inventory inventory = player.GetInventory();
        return inventory.GetEmptySlots() >= m_container.GetInventory().NrOfItems()
            && inventory.GetTotalWeight() + m_container.GetInventory().GetTotalWeight() <= player.GetMaxCarryWeight();
    }

    private void PositionCheck()
    {
        if (m_nview.IsOwner() && transform.position.y < -1000f)
        {
            transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
        }
    }
}
