// Stand-in for the game (assembly_valheim): the sleeping screen.
using TMPro;
using UnityEngine;

public class SleepText : MonoBehaviour
{
    public TMP_Text m_textField;
    public TMP_Text m_dreamField;

    private void OnEnable()
    {
        Invoke(nameof(CollectResources), 5f);
        Invoke(nameof(ShowDreamText), 4f);
        Invoke(nameof(HideZZZ), 2f);
    }

    public void HideZZZ()
    {
        m_textField.CrossFadeAlpha(0f, 1f, true);
    }

    public void ShowDreamText()
    {
        m_dreamField.enabled = true;
        Invoke(nameof(DelayedCrossFadeStart), 1f);
        Invoke(nameof(HideDreamText), 6f);
    }

    public void DelayedCrossFadeStart()
    {
        m_dreamField.CrossFadeAlpha(1f, 1f, true);
    }

    public void HideDreamText()
    {
        m_dreamField.enabled = false;
    }

    public void CollectResources()
    {
    }
}
