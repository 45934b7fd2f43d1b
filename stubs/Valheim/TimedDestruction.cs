// Stand-in for the game (assembly_valheim): destroys an object after a time.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    public void Awake()
    {
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger()
    {
        Invoke("DestroyNow", m_timeout);
    }

    public void Trigger(float timeout)
    {
        Invoke("DestroyNow", timeout);
    }

    public void DestroyNow()
    {
    }
}
