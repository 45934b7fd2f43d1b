/*
 * Keeps an entry timer on a proxy ZDO under TimerKey; Start takes ownership and writes
 * DungeonInteriors.Now only when no positive value is stored yet.
 */
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

internal static class DungeonResetTimers
{
    internal const string TimerKey = "valheim.epiclootprogressionfix.dungeon-entry-timer";

    internal static long Read(ZDO proxy) => proxy.GetLong(TimerKey);

    internal static void Start(ZDO proxy)
    {
        if (Read(proxy) > 0L)
            return;
        proxy.SetOwner(ZDOMan.GetSessionID());
        proxy.Set(TimerKey, DungeonInteriors.Now);
    }
}
