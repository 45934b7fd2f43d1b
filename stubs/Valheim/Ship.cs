// Stand-in for the game (assembly_valheim): a ship.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    private static Ship s_currentShip;
    public ShipControlls m_shipControlls;
    public float m_backwardForce = 50f;
    public float m_sailForceFactor = 0.1f;
    public float m_waterLevelOffset;
    public float m_disableLevel = -0.5f;
    public float m_sailSize;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private Speed m_speed;
    private float m_rudderValue;
    private List<Player> m_players = new List<Player>();
    private long m_sailPlayer;
    private ZDOID m_sailCharacter;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    public static Ship GetLocalShip()
    {
        return s_currentShip;
    }

    public bool IsOwner()
    {
        return m_nview.IsValid() && m_nview.IsOwner();
    }

    public bool IsPlayerInBoat(Player player)
    {
        return m_players.Contains(player);
    }

    public bool IsWindControllActive()
    {
        return m_players.Exists(player => player.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.SailingPower));
    }

    public Speed GetSpeedSetting()
    {
        return m_speed;
    }

    public float GetRudderValue()
    {
        return m_rudderValue;
    }

    public void Forward()
    {
        m_speed = m_speed == Speed.Back ? Speed.Stop : m_speed == Speed.Stop ? Speed.Slow : m_speed == Speed.Slow ? Speed.Half : Speed.Full;
    }

    public void Backward()
    {
        m_speed = m_speed == Speed.Full ? Speed.Half : m_speed == Speed.Half ? Speed.Slow : m_speed == Speed.Slow ? Speed.Stop : Speed.Back;
    }

    public void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player && !m_players.Contains(player))
        {
            m_players.Add(player);
            if (player == Player.m_localPlayer)
            {
                s_currentShip = this;
            }
        }
    }

    public void OnTriggerExit(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player && m_players.Remove(player) && player == Player.m_localPlayer)
        {
            s_currentShip = null;
        }
    }

    /// <summary>
    /// This stub only pushes the hull forward or back by the speed setting, while the game's ship
    /// also floats on the water and takes its sail force from the wind.
    /// </summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!IsOwner())
        {
            return;
        }
        UpdateSailSize(fixedDeltaTime);
        Vector3 force = Vector3.zero;
        if (m_speed == Speed.Back)
        {
            force = -transform.forward * m_backwardForce;
        }
        else if (m_speed == Speed.Slow)
        {
            force = transform.forward * m_backwardForce;
        }
        else if (m_speed == Speed.Half || m_speed == Speed.Full)
        {
            force = transform.forward * (m_sailForceFactor * m_sailSize);
        }
        m_body.linearVelocity += force * fixedDeltaTime;
    }

    public void UpdateSailSize(float dt)
    {
        float target = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        if (Mathf.Approximately(m_sailSize, target))
        {
            return;
        }
        m_sailSize = Mathf.MoveTowards(m_sailSize, target, dt);
        Player player = Player.m_localPlayer;
        m_sailPlayer = player.GetPlayerID();
        m_sailCharacter = player.GetZDOID();
    }
}
