// Stand-in for the game (assembly_valheim): destroys an object after a time.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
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
        if (!m_nview)
        {
            Object.Destroy(gameObject);
        }
        else if (m_nview.IsValid() && m_nview.IsOwner())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
