// Stand-in for the game (assembly_valheim): the key bindings page.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class KeyboardMouseSettings : MonoBehaviour
    {
        public List<KeySetting> m_keys = new();
        public Button m_bottomLeftKeyButton;
        private int m_keyRows;

        private void Awake() => SetupKeys();

        private void SetupKeys() => m_keyRows = m_keys.Count;
    }
}
