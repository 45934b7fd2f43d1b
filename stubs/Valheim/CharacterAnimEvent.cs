// Stand-in for the game (assembly_valheim): a character's animation events.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }

    /// <summary>
    /// Empty in this stub; the game passes root motion to the character.
    /// </summary>
    public void OnAnimatorMove()
    {
    }

    public void Speed(float speedScale)
    {
    }

    public void OnAttackTrigger()
    {
    }

    public void Hit()
    {
    }

    public void Jump()
    {
    }

    public void Land()
    {
    }

    public void TakeOff()
    {
    }

    public void Stop()
    {
    }

    public void TrailOn()
    {
    }

    public void TrailOff()
    {
    }

    public void Chain()
    {
    }

    public void ResetChain()
    {
    }
}
