// Stand-in for the ComfortMe plug-in: the plates it raises over the build menu's buttons of one comfort group.
using System.Collections.Generic;
using UnityEngine;

namespace ComfortMe
{
    public static class GroupHoverHighlight
    {
        public static readonly Dictionary<BuildUiPieceButton, GameObject> Plates = new Dictionary<BuildUiPieceButton, GameObject>();

        public static void SetLift(BuildUiPieceButton button, bool lifted)
        {
            if (!Plates.TryGetValue(button, out GameObject plate) || !plate)
            {
                plate = new GameObject("ComfortPlate");
                plate.transform.SetParent(button.transform, false);
                Plates[button] = plate;
            }
            plate.SetActive(true);
            plate.transform.localPosition = lifted ? new Vector3(0f, 4f, 0f) : Vector3.zero;
        }

        public static void HideAll()
        {
            foreach (GameObject plate in Plates.Values)
                if (plate)
                    plate.SetActive(false);
        }
    }
}
