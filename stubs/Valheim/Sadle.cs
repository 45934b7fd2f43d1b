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

    public void FixedUpdate()
    {
        UpdateRiding(0.02f);
    }

    public void UpdateRiding(float dt)
    {
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        m_controlDir = rideDir;
        m_speed = (Speed)rideSpeed;
    }

    public bool UseStamina(float v)
    {
        return true;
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
