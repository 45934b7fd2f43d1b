// Stand-in for the game (assembly_valheim): the giant creature at sea that sinks when hit.
using UnityEngine;

public class Leviathan : MonoBehaviour
{
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
