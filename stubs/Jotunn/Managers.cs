// Stand-in for the Jotunn plug-in (Jotunn.Managers, Jotunn.Entities, Jotunn.Configs, Jotunn.Extensions):
// its prefab and localization managers.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnPrefabsRegistered;

        public GameObject GetPrefab(string name) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        // Each mod's translations, by mod GUID.
        private readonly Dictionary<string, CustomLocalization> Localizations = new Dictionary<string, CustomLocalization>();

        public void AddTranslations(Localization localization)
        {
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // Translations by language, then by token.
        private readonly Dictionary<string, Dictionary<string, string>> Map = new Dictionary<string, Dictionary<string, string>>();

        public Dictionary<string, string> GetTranslations(ref string language) =>
            Map.TryGetValue(language, out var translations) ? translations : new Dictionary<string, string>();
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        // The name of the hammer's piece table object.
        public const string Hammer = "_HammerPieceTable";
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
    }
}
