// Stand-in for the LogoutTweaks plug-in: a save keeps the player's status effects and how long each
// has run in the player's custom data, and the next load gives them back.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace LogoutTweaks
{
    [BepInPlugin("com.orianaventure.mod.LogoutTweaks", "LogoutTweaks", "1.0.0")]
    public class LogoutTweaksPlugin : BaseUnityPlugin
    {
        public const string DataKey = "VV_LogoutData";

        public void Awake()
        {
            new Harmony("com.orianaventure.mod.LogoutTweaks").PatchAll(typeof(LogoutTweaksPlugin).Assembly);
        }

        // Each effect that has not run out, as its name hash and its elapsed time, joined by semicolons: "hash:time;hash:time".
        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        public static class Player_Save_Patch
        {
            public static void Prefix(Player __instance)
            {
                List<StatusEffect> effects = __instance.GetSEMan().GetStatusEffects().Where(effect => !effect.IsDone()).ToList();
                if (effects.Count == 0)
                {
                    __instance.m_customData.Remove(DataKey);
                    return;
                }
                __instance.m_customData[DataKey] = string.Join(";", effects.Select(effect =>
                    effect.NameHash().ToString(CultureInfo.InvariantCulture) + ":" + effect.m_time.ToString("R", CultureInfo.InvariantCulture)));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        public static class Player_Load_Patch
        {
            public static void Postfix(Player __instance)
            {
                if (!__instance.m_customData.TryGetValue(DataKey, out string data)) return;
                __instance.m_customData.Remove(DataKey);
                foreach (string entry in data.Split(';'))
                {
                    string[] parts = entry.Split(':');
                    if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hash)
                        || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float time)) continue;
                    StatusEffect effect = __instance.GetSEMan().AddStatusEffect(hash, true);
                    if (effect != null) effect.m_time = time;
                }
            }
        }
    }
}
