// Stand-in for the game (assembly_valheim): a growing vine.
using UnityEngine;

public class Vine : MonoBehaviour
{
    public int m_maxBerriesWithinBlocker = 1;
    private int m_branches;

    public void Awake()
    {
        m_branches = 0;
    }

    private void Grow()
    {
        transform.Translate(Vector3.up, Space.Self);
        m_branches++;
    }

    private void CheckBerryBlocker()
    {
        Pickable pickable = GetComponent<Pickable>();
        if (pickable)
        {
            pickable.SetPicked(m_branches > m_maxBerriesWithinBlocker);
        }
    }
}
