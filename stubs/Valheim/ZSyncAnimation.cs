// Stand-in for the game (assembly_valheim): animator parameters shared over the network.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    private int[] m_boolHashes = new int[0];
    private int[] m_floatHashes = new int[0];
    private int[] m_intHashes = new int[0];

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetBool(string name, bool value)
    {
        if (m_animator) m_animator.SetBool(name, value);
    }
}
