// Stand-in for the game (assembly_valheim): a tooltip on screen.
using TMPro;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    private static UITooltip m_current;
    private static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// The anchor and fixed position are ignored in this stub, unlike the game, which places the
    /// tooltip window by them.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        if (m_current == this && m_tooltip)
        {
            UpdateTextElements();
        }
    }

    public void OnHoverStart(GameObject go)
    {
        if (!m_tooltipPrefab || string.IsNullOrEmpty(m_text) && string.IsNullOrEmpty(m_topic))
        {
            HideTooltip();
            return;
        }
        // Hovering the same tooltip again builds its window afresh; another tooltip's open window is reused for the new text.
        if (m_current == this)
        {
            HideTooltip();
        }
        m_current = this;
        if (!m_tooltip)
        {
            m_tooltip = Instantiate(m_tooltipPrefab, transform.root);
        }
        UpdateTextElements();
    }

    private void LateUpdate()
    {
        if (m_current == this && !gameObject.activeInHierarchy)
        {
            HideTooltip();
        }
    }

    private void UpdateTextElements()
    {
        TMP_Text[] texts = m_tooltip.GetComponentsInChildren<TMP_Text>(true);
        if (texts.Length > 0)
        {
            texts[0].text = Localization.instance.Localize(m_topic);
        }
        if (texts.Length > 1)
        {
            texts[1].text = Localization.instance.Localize(m_text);
        }
    }

    public static void HideTooltip()
    {
        if (m_tooltip)
        {
            Destroy(m_tooltip);
        }
        m_tooltip = null;
        m_current = null;
    }
}
