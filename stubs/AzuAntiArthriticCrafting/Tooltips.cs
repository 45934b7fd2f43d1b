// Stand-in for the AzuAntiArthriticCrafting plug-in: the recipe hover tooltip and the tutorial
// overlay.
using UnityEngine;
using UnityEngine.UI;

namespace AzuAntiArthriticCrafting.Handlers
{
    public class RecipeHoverTooltip : MonoBehaviour
    {
        public static RecipeHoverTooltip m_current;
        public static GameObject m_tooltip;

        // Builds the tooltip for the hovered recipe and makes this panel the current one.
        public void OnHoverStart(GameObject hovered)
        {
            m_current = this;
            if (m_tooltip == null)
                m_tooltip = new GameObject("RecipeTooltip");
            m_tooltip.SetActive(true);
            m_tooltip.transform.position = hovered.transform.position;
        }

        public void LateUpdate()
        {
        }
    }
}

public class TutorialOverlay : MonoBehaviour
{
    public bool tutorialActive;
    public Image overlayImage;

    public void Update()
    {
        if (tutorialActive && overlayImage != null)
            overlayImage.enabled = true;
    }
}
