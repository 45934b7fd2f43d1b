/*
 * Stores one dungeon entry time per networked object. Start writes only when no positive time is
 * stored yet, and takes ownership before setting it.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
internal static class DungeonResetTimers {
    internal const string TimerKey = "valheim.epiclootprogressionfix.dungeon-entry-timer";
    private static readonly int TimerHash = TimerKey.GetStableHashCode();

    internal static long Read(ZDO proxy) => proxy.GetLong(TimerHash, 0L);

    internal static void Start(ZDO proxy, long at) {
      if (Read(proxy) > 0L) return;
      proxy.SetOwner(ZDOMan.GetSessionID());
      proxy.Set(TimerKey, at);
    }
  }
}
