using UnityEngine;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>Builds screen parts as a game screen holds them.</summary>
    internal static class Ui
    {
        // A child with a RectTransform and the given component.
        internal static T Child<T>(GameObject parent, string name) where T : Component
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform);
            return child.AddComponent<T>();
        }
    }
}
