/*
 * Unity component holding a long Player value and a Reported flag.
 */
using UnityEngine;

namespace EpicLootProgressionFix;

internal sealed class CorpseRotDeathCredit : MonoBehaviour {
  internal long Player;
  internal bool Reported;
}
