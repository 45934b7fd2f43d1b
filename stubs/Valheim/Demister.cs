// Stand-in for the game (assembly_valheim): a mist clearing area.
using UnityEngine;

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    public void OnEnable()
    {
    }
}
