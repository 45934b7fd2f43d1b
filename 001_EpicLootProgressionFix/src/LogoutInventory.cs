/*
 * Sends the local player's inventory to the server at logout through the server-character plugin's
 * inventory RPC. Initialize binds that plugin's package counter and serverCharacter flag and
 * patches Game.Shutdown. If any lookup fails, the feature is recorded as disabled instead. Send
 * saves the inventory, deflates it and splits it into numbered fragments that share one id.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class LogoutInventory
{
  private const string Feature = "Inventory sent at logout";
  private const string Rpc = "ServerCharacters PlayerInventory";
  /// <summary>
  /// Maximum number of compressed bytes in one fragment.
  /// </summary>
  private const int Fragment = 250000;
  private static AccessTools.FieldRef<long> packages = null!;
  private static AccessTools.FieldRef<bool> serverCharacter = null!;

  internal static void Initialize(IntegrationPatches harmony)
  {
    if (!PluginIds.TryGet("org.bepinex.plugins.servercharacters", out PluginInfo plugin)) return;
    try
    {
      Assembly assembly = plugin.Instance.GetType().Assembly;
      packages = AccessTools.StaticFieldRefAccess<long>(AccessTools.Field(assembly.GetType("ServerCharacters.Shared", true), "packageCounter"));
      serverCharacter = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(assembly.GetType("ServerCharacters.ClientSide", true), "serverCharacter"));
      harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
        prefix: new(typeof(LogoutInventory), nameof(Send)) { priority = Priority.First });
    }
    catch (Exception exception)
    {
      // Records the innermost exception message as the reason the feature is off.
      DisabledFeatures.Set(Feature, exception.GetBaseException().Message);
    }
  }

  private static void Send()
  {
    Player player = Player.m_localPlayer;
    // Sends only from a client with a local player while the plugin's serverCharacter flag is set.
    if (!ZNet.instance || ZNet.instance.IsServer() || !player || !serverCharacter.Invoke()) return;
    ZNetPeer server = ZNet.instance.GetServerPeer();
    if (server?.m_socket is not { } socket || !socket.IsConnected()) return;

    var package = new ZPackage();
    player.GetInventory().Save(package);

    var compressed = new MemoryStream();
    // The DeflateStream must be disposed before ToArray so its final compressed block is written.
    using (var output = new DeflateStream(compressed, CompressionLevel.Optimal))
    {
      var content = package.GetArray();
      output.Write(content, 0, content.Length);
    }

    byte[] bytes = compressed.ToArray();
    // Ceiling division: 600000 bytes give 1 + 599999/250000 = 3 fragments, and an empty array
    // gives 1 fragment with no bytes.
    int count = 1 + (bytes.Length - 1) / Fragment;
    // Increments the plugin's own counter, so this transfer gets a fresh id.
    long identifier = ++packages();
    for (int index = 0; index < count; index++)
    {
      var fragment = new ZPackage();
      fragment.Write(identifier);
      fragment.Write(index);
      fragment.Write(count);
      // Each fragment carries the id, its index and the total count ahead of its slice of bytes.
      fragment.Write(bytes.Skip(Fragment * index).Take(Fragment).ToArray());
      server.m_rpc.Invoke(Rpc, fragment);
    }
    // Flushes so the fragments leave before shutdown can close the connection.
    socket.Flush();
  }
}
