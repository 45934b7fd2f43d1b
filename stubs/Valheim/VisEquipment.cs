// Stand-in for the game (assembly_valheim): the visible equipment of a character.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int quality = 1)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab) return null;
        GameObject item = Instantiate(prefab, joint, false);
        item.transform.localPosition = Vector3.zero;
        return item;
    }
}
