// Stand-in for the game (assembly_valheim): a point a grappling hook holds on to.
using UnityEngine;

public class GrapplingPoint : MonoBehaviour
{
    public static Character m_localGrappler;
}
