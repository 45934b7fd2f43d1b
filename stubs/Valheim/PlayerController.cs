// Stand-in for the game (assembly_valheim): the local player's input.
using UnityEngine;

/// <summary>
/// Turns the local player's button presses into Player controls each physics step.
/// </summary>
public class PlayerController : MonoBehaviour
{
    public Player m_character;
    public bool m_lastJump;

    public void FixedUpdate()
    {
        if (!TakeInput(false))
        {
            return;
        }
        bool jumpHeld = ZInput.GetButton("Jump");
        bool jump = jumpHeld && !m_lastJump;
        m_lastJump = jumpHeld;
        m_character.SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"),
            ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), jump, false, ZInput.GetButton("Run"), false);
    }

    public bool TakeInput(bool look = false)
    {
        return m_character != null && m_character == Player.m_localPlayer;
    }
}
