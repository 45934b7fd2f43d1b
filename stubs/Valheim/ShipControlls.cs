// Stand-in for the game (assembly_valheim): a ship's rudder.
using UnityEngine;

public class ShipControlls : MonoBehaviour, IDoodadController
{
    public Ship m_ship;
    private long m_user;

    public long GetUser()
    {
        return m_user;
    }

    private void RPC_RequestControl(long sender, long playerID)
    {
        if (m_user == 0)
        {
            m_user = playerID;
        }
    }
}
