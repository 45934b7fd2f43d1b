// Stand-in for the game (assembly_valheim): a one-off terrain change, such as a hoe or pickaxe stroke.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_halfOffset;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new();
}
