// Stand-in for the game (assembly_valheim): a character's speech.
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Normal = 1,
        Shout
    }
}
