// Stand-in for the Better Beehives plug-in: its settings and the queen bee a full hive gives with
// its honey.
using BepInEx;
using BepInEx.Configuration;
using BetterBeehives.Data;
using HarmonyLib;
using UnityEngine;

namespace BetterBeehives
{
    [BepInPlugin("modauthor_d.betterbeehives", "Better Beehives", "1.0.0")]
    public class BetterBeehivesPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            ConfigManager.BeehivePrefabs = Config.Bind("General", "Beehive Prefabs", "Beehive", "Pieces that count as beehives, comma separated.");
            new Harmony("modauthor_d.betterbeehives").PatchAll(typeof(BetterBeehivesPlugin).Assembly);
        }
    }
}

namespace BetterBeehives.Data
{
    public static class ConfigManager
    {
        public static ConfigEntry<string> BeehivePrefabs;
    }

    public static class Helper
    {
        public const string QueenBee = "QueenBee";

        /// <summary>A hive emptied when full gives a queen bee.</summary>
        public static bool ShouldAddQueenBee(Beehive beehive, int honeyLevel) => beehive && honeyLevel >= beehive.m_maxHoney;

        [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        public static class ExtractQueenBee
        {
            public static void Prefix(Beehive __instance, out int __state) => __state = __instance.GetHoneyLevel();

            public static void Postfix(Beehive __instance, int __state)
            {
                GameObject queen = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(QueenBee) : null;
                if (queen && ShouldAddQueenBee(__instance, __state))
                    Object.Instantiate(queen, __instance.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }
}
