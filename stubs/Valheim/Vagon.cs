// Stand-in for the game (assembly_valheim): a cart that a player pulls.
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour
{
    private static List<Vagon> m_instances = new List<Vagon>();
    public Container m_container;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_playerExtraPullMass;
    public float m_detachDistance = 2f;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public ZSFX[] m_wheelLoops = new ZSFX[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1.5f;
    public float m_maxPitchVel = 10f;
    public float m_maxVol = 1f;
    public float m_maxVolVel = 10f;
    public float m_audioChangeSpeed = 2f;
    private ConfigurableJoint m_attachJoin;
    private GameObject m_attachedObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        Detach();
        m_instances.Remove(this);
    }

    public void Update()
    {
        if (m_attachedObject && Vector3.Distance(m_attachedObject.transform.position, transform.position + m_attachOffset) > m_detachDistance * 2f)
        {
            Detach();
        }
        UpdateAudio(Time.deltaTime);
    }

    public bool InUse()
    {
        return m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0 || m_attachedObject;
    }

    public bool IsAttached(Character character)
    {
        return m_attachedObject && m_attachedObject == character.gameObject;
    }

    private bool CanAttach(GameObject go)
    {
        return !InUse() && Vector3.Distance(go.transform.position, transform.position + m_attachOffset) < m_detachDistance;
    }

    public void AttachTo(GameObject go)
    {
        m_attachedObject = go;
        // m_spring and m_springDamping never reach the joint in this stub, while the game's cart
        // builds its pull joint from them.
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
        go.GetComponent<Character>()?.SetExtraMass(m_playerExtraPullMass);
    }

    private void Detach()
    {
        if (m_attachJoin)
        {
            Destroy(m_attachJoin);
        }
        m_attachJoin = null;
        m_attachedObject = null;
    }

    /// <summary>
    /// dt and the pitch and volume fields are unused in this stub, while the game sets each loop's
    /// pitch and volume from wheel speed.
    /// </summary>
    public void UpdateAudio(float dt)
    {
        float speed = 0f;
        foreach (Rigidbody wheel in m_wheels)
        {
            speed += wheel.angularVelocity.magnitude;
        }
        speed = m_wheels.Length > 0 ? speed / m_wheels.Length : 0f;
        bool moving = speed > 0.1f && m_maxVol > 0f;
        foreach (ZSFX loop in m_wheelLoops)
        {
            loop.gameObject.SetActive(moving);
        }
    }
}
