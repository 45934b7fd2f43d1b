// Stand-in for the game (assembly_valheim): keeps an object's transform and body in step with its networked data.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_isKinematicBody;
    private bool m_wasOwner;
    private int m_lastUpdateFrame = -1;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_body) m_isKinematicBody = m_body.isKinematic;
    }

    public void OnEnable()
    {
    }

    public void OnDisable()
    {
        if (m_body) m_body.isKinematic = m_isKinematicBody;
    }

    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        else ClientSync(Time.fixedDeltaTime);
    }

    public void OwnerSync()
    {
        m_wasOwner = true;
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        if (m_syncBodyVelocity && m_body) zdo.Set(ZDOVars.s_bodyVelHash, m_body.linearVelocity);
    }

    public void ClientSync(float dt)
    {
        m_wasOwner = false;
        m_lastUpdateFrame = Time.frameCount;
        ZDO zdo = m_nview.GetZDO();
        // Snaps straight to the ZDO's values, where the game moves the object toward them smoothly
        // and also applies synced body velocity.
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
    }

    public void SyncNow()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) OwnerSync();
    }
}
