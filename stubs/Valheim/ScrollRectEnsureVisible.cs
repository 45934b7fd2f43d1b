// Stand-in for the game (assembly_valheim): scrolls a list so that the selected element shows.
using UnityEngine;

public class ScrollRectEnsureVisible : MonoBehaviour
{
    public Component m_centered;

    public void CenterOnItem(Component item) => m_centered = item;
}
