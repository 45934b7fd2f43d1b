// Stand-in for the game (assembly_valheim): the settings screen while it is open.
using UnityEngine;

namespace Valheim.SettingsGui
{
    public class Settings : MonoBehaviour
    {
        public static Settings instance;

        private void Awake() => instance = this;

        private void OnDestroy() => instance = null;
    }
}
