// Stand-in for the game (assembly_valheim): the shared popup dialog.
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    public GameObject m_popupUIParent;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_popupUIParent && instance.m_popupUIParent.activeInHierarchy;
}
