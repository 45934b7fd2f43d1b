// Stand-in for the game (assembly_valheim): the settings kept on this machine.
using System.Collections.Generic;

public static class PlatformPrefs
{
    private static Dictionary<string, object> s_values = new Dictionary<string, object>();

    public static bool HasKey(string key)
    {
        return s_values.ContainsKey(key);
    }

    public static int GetInt(string key, int defaultValue = 0)
    {
        return s_values.TryGetValue(key, out object value) && value is int number ? number : defaultValue;
    }

    public static void SetInt(string key, int value)
    {
        s_values[key] = value;
    }

    public static string GetString(string key, string defaultValue = "")
    {
        return s_values.TryGetValue(key, out object value) && value is string text ? text : defaultValue;
    }

    public static void SetString(string key, string value)
    {
        s_values[key] = value;
    }

    /// <summary>
    /// Empty here, so values live only in memory; the game writes them to storage.
    /// </summary>
    public static void Save()
    {
    }
}
