// Stand-in for the game (assembly_valheim): a bar on screen.
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private float m_width = 100f;

    public void SetValue(float value)
    {
        if (m_bar)
        {
            m_bar.sizeDelta = new Vector2(m_width * value, m_bar.sizeDelta.y);
        }
    }
}
