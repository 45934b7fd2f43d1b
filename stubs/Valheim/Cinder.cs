// Stand-in for the game (assembly_valheim): a burning cinder.
using UnityEngine;

public class Cinder : MonoBehaviour
{
    public void Awake()
    {
    }

    public bool CanBurn(Collider collider)
    {
        return collider != null;
    }

    public void OnHit()
    {
    }
}
