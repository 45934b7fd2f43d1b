/*
 * Checks that creating a start menu clears the stored server password, whether the last join used
 * a non-empty or an empty one. The setter is reached through reflection, and the earlier password
 * and menu instance are put back in finally.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class ServerPasswordResetTests
    {
        [Fact]
        public void TheStartMenuForgetsTheLastServerPassword()
        {
            _ = StartedPlugin.Plugin;
            FejdStartup menu = FejdStartup.instance;
            string kept = FejdStartup.ServerPassword;
            try
            {
                foreach (string password in new[] { "secret", "" })
                {
                    // The password the last join used, refused or not.
                    AccessTools.PropertySetter(typeof(FejdStartup), nameof(FejdStartup.ServerPassword)).Invoke(null, new object[] { password });
                    GameObject screen = new GameObject("StartMenu");
                    screen.AddComponent<FejdStartup>();
                    // Null, not the empty string, is expected after the menu starts, for both
                    // inputs.
                    Assert.Null(FejdStartup.ServerPassword);
                    Object.Destroy(screen);
                }
            }
            finally
            {
                AccessTools.PropertySetter(typeof(FejdStartup), nameof(FejdStartup.ServerPassword)).Invoke(null, new object[] { kept });
                FejdStartup.instance = menu;
            }
        }
    }
}
