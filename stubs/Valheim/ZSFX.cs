// Stand-in for the game (assembly_valheim): a sound effect on an object.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_loop;
    public float m_fadeOutDuration;
    public bool m_ignoreConcurrencyDistance;
    public float m_concurrencyDistance = 10f;
    public int m_hash;
    private AudioSource m_audioSource;
    private bool m_fadingOut;
    private float m_volumeModifier = 1f;
    private float m_pitchModifier = 1f;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        m_hash = GetInstanceID();
    }

    public bool IsLooping() => m_loop;

    public bool IsPlaying() => m_audioSource && m_audioSource.isPlaying && !m_fadingOut;

    public float GetConcurrencyDistance() => m_concurrencyDistance;

    /// <summary>
    /// Only sets a flag, without lowering the volume over m_fadeOutDuration or stopping the sound
    /// as the game does.
    /// </summary>
    public void FadeOut() => m_fadingOut = true;

    public void SetVolumeModifier(float v) => m_volumeModifier = v;

    public float GetVolumeModifier() => m_volumeModifier;

    public void SetPitchModifier(float p) => m_pitchModifier = p;

    public float GetPitchModifier() => m_pitchModifier;
}
