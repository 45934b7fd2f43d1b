// Stand-in for the Drop That plug-in: the plug-in, the table of configured character drops, their
// level conditions, and the config messages it packs for joining players.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using Newtonsoft.Json;

namespace DropThat
{
    [BepInPlugin("asharppen.valheim.drop_that", "Drop That", "3.1.7")]
    public class DropThatPlugin : BaseUnityPlugin
    {
    }
}

namespace DropThat.Drop.CharacterDropSystem.Conditions
{
    public interface IDropCondition
    {
    }

    public class ConditionLevelMin : IDropCondition
    {
        public int MinLevel { get; set; }
    }

    public class ConditionLevelMax : IDropCondition
    {
        public int MaxLevel { get; set; }
    }
}

namespace DropThat.Drop.CharacterDropSystem.Models
{
    using DropThat.Drop.CharacterDropSystem.Conditions;

    public class CharacterDropDropTemplate
    {
        public string PrefabName { get; set; }
        public List<IDropCondition> Conditions { get; set; } = new();
    }

    public class DropConfigInfo
    {
        public CharacterDropDropTemplate DropTemplate { get; set; }
    }
}

namespace DropThat.Drop.CharacterDropSystem.Managers
{
    using DropThat.Drop.CharacterDropSystem.Models;

    public static class CharacterDropSessionManager
    {
        /// <summary>The configured drop behind each drop that Drop That put on a creature.</summary>
        public static ConditionalWeakTable<CharacterDrop.Drop, DropConfigInfo> DropInstanceTable { get; } = new();
    }
}

namespace DropThat.Drop.CharacterDropSystem.Sync
{
    using DropThat.Drop.CharacterDropSystem.Models;

    public class CharacterDropConfigMessage
    {
        public Dictionary<string, List<CharacterDropDropTemplate>> Templates { get; set; } = new();
    }
}

namespace DropThat.Drop.DropTableSystem.Sync
{
    public class DropTableConfigMessage
    {
        public Dictionary<string, List<string>> Templates { get; set; } = new();
    }
}

namespace ThatCore.Network
{
    public static class Serializer
    {
        /// <summary>Writes the message as JSON and compresses it.</summary>
        public static byte[] SerializeAndCompress(object obj)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
            using MemoryStream output = new();
            using (GZipStream zip = new(output, CompressionLevel.Fastest))
                zip.Write(json, 0, json.Length);
            return output.ToArray();
        }
    }
}
