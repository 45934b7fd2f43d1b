// Stand-in for the game (assembly_valheim): a catapult.
using UnityEngine;

public class Catapult : MonoBehaviour
{
    public bool OnLoadPointUse(Humanoid user, ItemDrop.ItemData item)
    {
        return item != null;
    }
}
