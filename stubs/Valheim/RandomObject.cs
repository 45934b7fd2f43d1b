// Stand-in for the game (assembly_valheim): shows one of its children, picked at random.
using UnityEngine;

public class RandomObject : MonoBehaviour
{
    public void Randomize(Vector3 pos, Location loc, DungeonGenerator dg)
    {
        int chosen = Random.Range(0, transform.childCount);
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(i == chosen);
        }
    }

    public void Reset()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(true);
        }
    }
}
