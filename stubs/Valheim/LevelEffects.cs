// Stand-in for the game (assembly_valheim): the look of a creature at each star level.
using System.Collections.Generic;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
}
