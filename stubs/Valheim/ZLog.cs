// Stand-in for the game (assembly_valheim): the game log.
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);

    public static void DevLog(object o) => Debug.Log(o);

    public static void LogWarning(object o) => Debug.LogWarning(o);
}
