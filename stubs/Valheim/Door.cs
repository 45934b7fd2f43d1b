// Stand-in for the game (assembly_valheim): a door.
using UnityEngine;

/// <summary>
/// Interact flips the saved state itself, and the animator follows only that local call, whereas
/// the game's door also picks up state changes made elsewhere.
/// </summary>
public class Door : MonoBehaviour
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    private ZNetView m_nview;
    private Animator m_animator;
    private uint m_lastDataRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
        UpdateState();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!user.GetInventory().RemoveItem(item))
        {
            return false;
        }
        return Interact(user, false, false);
    }

    private void UpdateState()
    {
        if (!m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastDataRevision)
        {
            return;
        }
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
        SetState(m_nview.GetZDO().GetInt(ZDOVars.s_state));
    }

    private void SetState(int state)
    {
        if (m_animator.GetInteger(Animator.StringToHash("state")) == state)
        {
            return;
        }
        (state == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
        m_animator.SetInteger(Animator.StringToHash("state"), state);
    }
}
