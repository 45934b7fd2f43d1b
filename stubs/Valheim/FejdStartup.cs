// Stand-in for the game (assembly_valheim): the start menu.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_characterSelectScreen;
    public TMP_Text m_csName;
    public Button m_csStartButton;
    public TMP_Text m_connectionFailedError;
    public GameObject m_connectionFailedPanel;
    public GameObject m_playerPrefab;
    private GameObject m_playerInstance;

    public static string ServerPassword { get; private set; }

    public void Awake()
    {
        instance = this;
        UpdateCharacterList();
    }

    private void OnDestroy() => instance = null;

    private void UpdateCharacterList() => SetupCharacterPreview();

    private void SetupCharacterPreview()
    {
        if (m_playerInstance) Destroy(m_playerInstance);
        m_playerInstance = m_playerPrefab ? Instantiate(m_playerPrefab, transform.position, transform.rotation) : null;
    }

    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;
        if (m_connectionFailedPanel) m_connectionFailedPanel.SetActive(true);
        // Builds the key from the status name, so a status named X gives "$error_x", and leaves it
        // unlocalized; the game picks each message per status.
        if (m_connectionFailedError) m_connectionFailedError.text = "$error_" + status.ToString().ToLowerInvariant();
    }
}
