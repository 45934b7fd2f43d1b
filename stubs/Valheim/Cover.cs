// Stand-in for the game (assembly_valheim): roof and wall cover at a point.
using UnityEngine;

public class Cover
{
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        coverPercentage = 0f;
        underRoof = false;
    }
}
