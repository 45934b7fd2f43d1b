// Does what the host does at startup: BepInEx's preloader calls each patcher's Initialize; the
// chainloader reads each plug-in's BepInPlugin and BepInDependency attributes, fills
// Chainloader.PluginInfos and adds each plug-in to one manager GameObject (Unity then calls
// Awake); Unity runs frames. The BepInEx log goes to the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EpicLootProgressionFix.Preloader;
using UnityEngine;

namespace EpicLootProgressionFix.Start
{
    public static class Program
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Loads everything as Start does, then advances five frames.
        /// </summary>
        public static void Main()
        {
            Start();
            for (int frame = 0; frame < 5; frame++)
                Frames.Step();
        }

        /// <summary>
        /// Order matters. The patcher runs before any plug-in, and EpicLoot and Jotunn are
        /// registered before the companions and this plug-in, so hard dependencies on their GUIDs
        /// can be met. Returns null when this plug-in fails its own dependency check.
        /// </summary>
        public static Plugin Start()
        {
            Preload();
            GameObject manager = new GameObject("BepInEx_Manager");
            Load(manager, typeof(EpicLoot.EpicLoot));
            Load(manager, typeof(Jotunn.Main));
            // The companion plug-ins installed beside this one, as BepInEx finds them in its folder.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(file => file))
                foreach (Type type in Companions(file))
                    Load(manager, type);
            return (Plugin)Load(manager, typeof(Plugin));
        }

        public static void Preload()
        {
            DiscordConnectorFileLog.Initialize();
        }

        /// <summary>
        /// Gives the plug-in types in one file whose GUIDs are not yet registered, so EpicLoot and
        /// Jotunn are not added twice. This plug-in's own assembly, and any assembly that does not
        /// reference BepInEx, gives none.
        /// </summary>
        private static Type[] Companions(string file)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(file);
                if (assembly == typeof(Plugin).Assembly || !assembly.GetReferencedAssemblies().Any(reference => reference.Name == "BepInEx"))
                    return Type.EmptyTypes;
                return assembly.GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() != null
                    && !Chainloader.PluginInfos.ContainsKey(type.GetCustomAttribute<BepInPlugin>().GUID)).ToArray();
            }
            catch (Exception exception) when (exception is BadImageFormatException or ReflectionTypeLoadException or FileLoadException)
            {
                // A file that is not a managed assembly, or that fails to load or to list its
                // types, contributes nothing.
                return Type.EmptyTypes;
            }
        }

        /// <summary>
        /// A hard dependency that is missing, or older than its MinimumVersion, stops the load with
        /// an error and returns null; soft dependencies are not checked. Example: a minimum of
        /// 1.2.0 against a registered 1.1.5 is rejected.
        /// </summary>
        private static BaseUnityPlugin Load(GameObject manager, Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                if (dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
                    && (!Chainloader.PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo found)
                        || dependency.MinimumVersion != null && found.Metadata.Version < dependency.MinimumVersion))
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}]: it needs {dependency.DependencyGUID} {dependency.MinimumVersion}");
                    return null;
                }
            PluginInfo info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            // Registered before AddComponent, which runs Awake at once, so the plug-in finds its
            // own entry and later plug-ins find it as a dependency.
            Chainloader.PluginInfos[metadata.GUID] = info;
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info.Instance;
        }
    }
}
