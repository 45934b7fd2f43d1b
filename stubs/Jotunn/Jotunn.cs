// Stand-in for the Jotunn plug-in: the plug-in class, its logger, its network compatibility attribute and
// the ConfigurationManagerAttributes it ships.
using System;
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.3";
    }

    /// <summary>
    /// This stub's Logger is empty, unlike Jotunn's Logger, which has static log methods such as
    /// LogInfo and LogWarning.
    /// </summary>
    public static class Logger
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2
    }

    public enum VersionStrictness
    {
        Patch = 3
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
