// Stand-in for BepInEx (BepInEx.ThreadingHelper): one component that runs coroutines for code
// that has none of its own.
using UnityEngine;

namespace BepInEx
{
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper instance;

        public static ThreadingHelper Instance =>
            instance != null ? instance : instance = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
    }
}
