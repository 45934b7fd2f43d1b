// Stand-in for the game (assembly_valheim): the graphics settings page.
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class GraphicsSettings : MonoBehaviour
    {
        public GameObject m_qualityTogglePrefab;
        public RectTransform m_listRoot;
        public VerticalLayoutGroup m_verticalLayoutGroup;
        private readonly List<Toggle> m_dynamicQualityToggles = new();

        public void Initialize()
        {
        }

        /// <summary>
        /// Does nothing here, unlike the game, where OK applies the chosen settings.
        /// </summary>
        public Task OnOkAsync() => Task.CompletedTask;

        public string GetSimulationDistanceText(int level) => level.ToString();
    }
}
