/*
 * While m_lastDataRevision is still uint.MaxValue, a prefix on Door.UpdateState copies the ZDO's
 * saved state into the animator's state integer, so loaded doors start as saved.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Door), "UpdateState")]
internal static class LoadedDoorSounds
{
  private static readonly int State = Animator.StringToHash("state");

  private static void Prefix(ZNetView ___m_nview, Animator ___m_animator, uint ___m_lastDataRevision)
  {
    if (___m_lastDataRevision != uint.MaxValue || !___m_nview.IsValid() || !___m_animator)
      return;

    ___m_animator.SetInteger(State, ___m_nview.GetZDO().GetInt(ZDOVars.s_state));
  }
}
