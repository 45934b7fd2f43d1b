/*
 * Two value-type records: a coloured ground point, and an integer span paired with a
 * ProtectionChunk.
 */
using BepInEx.Configuration;
using EpicLoot;
using Jotunn.Utils;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal struct ProtectionGroundVertex
    {
        internal Vector3 Position;

        internal Color32 Color;
    }

    /// <summary>
    /// As a struct, each copy is independent, so editing a copy leaves the original unchanged.
    /// </summary>
    internal struct ProtectionDrawRange
    {
        internal ProtectionChunk Chunk;

        internal int Start;

        internal int Count;
    }
}
