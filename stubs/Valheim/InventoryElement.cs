// Stand-in for the game (assembly_valheim): one cell of an inventory grid on screen.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public GuiBar m_durability;
    public Image m_queued;
    public bool m_used;

    public Vector2i Position { get; set; }
}
