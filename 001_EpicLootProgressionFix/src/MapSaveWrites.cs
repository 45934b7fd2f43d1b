/*
 * Writes the map's exploration flags in bulk, straight to the package's BinaryWriter. In
 * GetMapData, the transpiler removes the game's flag-writing code between the texture size write
 * and the pins. In its place it pushes the package and both exploration arrays and calls
 * WriteExploration. The output stays one byte per flag, as BinaryWriter.Write(bool) produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Minimap), nameof(Minimap.GetMapData))]
internal static class MapSaveWrites {
  static readonly AccessTools.FieldRef<ZPackage, BinaryWriter> Writer =
    AccessTools.FieldRefAccess<ZPackage, BinaryWriter>("m_writer");

  static void WriteExploration(ZPackage package, BitArray explored, BitArray exploredOthers) {
    var buffer = new byte[8192];
    WriteFlags(Writer(package), explored, explored.Length, buffer);
    // Both arrays are written with explored's length, so exploredOthers must be at least that
    // long. The 8192-byte buffer is shared by both calls.
    WriteFlags(Writer(package), exploredOthers, explored.Length, buffer);
  }

  static void WriteFlags(BinaryWriter writer, BitArray flags, int count, byte[] buffer) {
    if (flags.Length < count) throw new ArgumentOutOfRangeException(nameof(count));
    // CopyTo packs flag i into bit i % 8 of byte i / 8, so 20 flags need 3 bytes.
    var bytes = new byte[(flags.Length + 7) / 8];
    flags.CopyTo(bytes, 0);
    for (var start = 0; start < count; start += buffer.Length) {
      var length = Math.Min(buffer.Length, count - start);
      for (var offset = 0; offset < length; offset++) {
        var index = start + offset;
        // Each flag becomes a 0 or 1 byte. Example: flag 10 is bit 2 of byte 1. 20000 flags go out
        // in chunks of 8192, 8192 and 3616.
        buffer[offset] = (byte)((bytes[index >> 3] >> (index & 7)) & 1);
      }
      writer.Write(buffer, 0, length);
    }
  }

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
    var list = instructions.ToList();
    var size = list.FindIndex(instruction => instruction.LoadsField(AccessTools.Field(typeof(Minimap), "m_textureSize")));
    var pinCount = list.FindIndex(instruction => instruction.LoadsField(AccessTools.Field(typeof(Minimap), "m_pins")));
    var start = size + 2;
    var end = pinCount - 1;
    var writeBoolean = AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(bool) });
    // The patch expects a local load two instructions before the texture size load and Write(int)
    // just after it. The region it replaces must hold exactly two Write(bool) calls.
    if (size < 2 || end <= start || !list[size - 2].IsLdloc(null) ||
        !list[size + 1].Calls(AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(int) })) ||
        list.Skip(start).Take(end - start).Count(instruction => instruction.Calls(writeBoolean)) != 2) {
      throw new InvalidOperationException("The game's map exploration serialization changed.");
    }
    var package = new CodeInstruction(list[size - 2].opcode, list[size - 2].operand);
    package.labels.AddRange(list[start].labels);
    list.RemoveRange(start, end - start);
    list.InsertRange(start, new[] {
      package,
      new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
      new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, AccessTools.Field(typeof(Minimap), "m_explored")),
      new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
      new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, AccessTools.Field(typeof(Minimap), "m_exploredOthers")),
      new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(MapSaveWrites), nameof(WriteExploration)))
    });
    return list;
  }
}
