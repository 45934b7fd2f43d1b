// Stand-in for the game (assembly_valheim): the audio manager.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    private List<ZSFX> m_loopingSfx = new List<ZSFX>();

    public void RegisterLoopingSound(ZSFX sfx)
    {
        m_loopingSfx.Add(sfx);
    }

    public bool RequestPlaySound(ZSFX sfx)
    {
        return true;
    }
}
