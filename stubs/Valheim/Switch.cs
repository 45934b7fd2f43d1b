// Stand-in for the game (assembly_valheim): a switch that calls back when used.
using UnityEngine;

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return !hold && m_onUse != null && m_onUse(this, character, null);
    }

    public string GetHoverText()
    {
        return m_onHover != null ? m_onHover() : "";
    }
}
