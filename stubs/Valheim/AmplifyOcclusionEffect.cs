// Stand-in for the game (assembly_valheim): the ambient occlusion image effect.
using UnityEngine;

public class AmplifyOcclusionEffect : MonoBehaviour
{
    private void OnEnable()
    {
    }
}
