// Stand-in for the Jalsalin plug-in: the home a player binds in each world, kept one a line
// ("world:x:y:z") in its home file, and the refusal a server sends a client it turns away.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Jalsalin
{
    [BepInPlugin("ezomic.valheim.jalsalin", "Jalsalin", "1.4.2")]
    public class JalsalinPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            new Harmony("ezomic.valheim.jalsalin").PatchAll(typeof(JalsalinPlugin).Assembly);
        }
    }

    public static class Home
    {
        public static string HomePath => Path.Combine(Paths.ConfigPath, "jalsalin-home.txt");

        // Binds the world's home to a point, replacing the one bound before.
        public static void Bind(string world, Vector3 point)
        {
            Dictionary<string, string> homes = Read();
            homes[world] = string.Join(":", new[] { point.x, point.y, point.z }.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(HomePath));
            File.WriteAllLines(HomePath, homes.Select(home => home.Key + ":" + home.Value));
        }

        public static bool TryGetHome(string world, out Vector3 point)
        {
            point = Vector3.zero;
            if (!Read().TryGetValue(world, out string text)) return false;
            string[] parts = text.Split(':');
            point = new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
            return true;
        }

        private static Dictionary<string, string> Read()
        {
            Dictionary<string, string> homes = new Dictionary<string, string>();
            if (!File.Exists(HomePath)) return homes;
            foreach (string line in File.ReadAllLines(HomePath))
            {
                int split = line.IndexOf(':');
                if (split > 0) homes[line.Substring(0, split)] = line.Substring(split + 1);
            }
            return homes;
        }
    }

    // A client registers for the server's refusal on its connection; a refusal is a kick.
    public static class Doorman
    {
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        public static class Register
        {
            public static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer() && peer.m_server) peer.m_rpc.Register<string>("Jalsalin Refused", OnRefused);
            }
        }

        public static void OnRefused(ZRpc rpc, string why)
        {
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorKicked);
        }
    }
}
