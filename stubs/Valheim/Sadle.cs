// Stand-in for the game (assembly_valheim): a saddle on a tamed creature.
using UnityEngine;

public class Sadle : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Walk,
        Run,
        Turn
    }

    public Speed m_speed;
    public Vector3 m_controlDir;
    public Transform m_attachPoint;
    public Character m_character;
    public long m_user;
    public Sprite m_mountIcon;
    public float m_maxStamina = 100f;
    private float m_stamina = 100f;

    public void FixedUpdate()
    {
        UpdateRiding(0.02f);
    }

    /// <summary>
    /// Empty in this stub; in the game this step steers the mount and drains or regains its
    /// stamina.
    /// </summary>
    public void UpdateRiding(float dt)
    {
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        m_controlDir = rideDir;
        m_speed = (Speed)rideSpeed;
    }

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    // The rider's keys become the mount's speed and heading.
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_controlDir = lookDir;
        m_speed = block || moveDir.z <= 0f ? Speed.Stop : run ? Speed.Run : Speed.Walk;
    }

    public Character GetCharacter()
    {
        return m_character;
    }

    public bool HaveValidUser()
    {
        return m_user != 0L;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return !repeat && m_character != null;
    }
}
