// Stand-in for the game (assembly_valheim): a burning fire.
using UnityEngine;

public class Fire : MonoBehaviour
{
    public void Awake()
    {
    }

    public void Dot()
    {
    }

    public void DoDamage(IDestructible toHit)
    {
    }

    public void HitTerrain()
    {
    }
}
