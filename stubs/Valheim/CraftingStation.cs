// Stand-in for the game (assembly_valheim): a crafting station.
using UnityEngine;

/// <summary>
/// Unlike the game, GetExtensions finds no extensions; it only resets the timer.
/// </summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public Collider m_effectAreaCollider;
    private float m_updateExtensionTimer;

    private void Update() => m_updateExtensionTimer += Time.deltaTime;

    public void GetExtensions()
    {
        if (m_updateExtensionTimer >= 2f)
        {
            m_updateExtensionTimer = 0f;
        }
    }
}
