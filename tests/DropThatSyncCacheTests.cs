using System.Collections.Generic;
using DropThat.Drop.CharacterDropSystem.Models;
using DropThat.Drop.CharacterDropSystem.Sync;
using ThatCore.Network;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DropThatSyncCacheTests
    {
        [Fact]
        public void UnchangedTablesArePackedOnce()
        {
            _ = StartedPlugin.Plugin;
            var tables = new Dictionary<string, List<CharacterDropDropTemplate>> { ["Troll"] = new() { new CharacterDropDropTemplate { PrefabName = "TrollHide" } } };
            byte[] first = Serializer.SerializeAndCompress(new CharacterDropConfigMessage { Templates = tables });
            // A second joining player gets the same packed bytes while the tables are the same.
            Assert.Same(first, Serializer.SerializeAndCompress(new CharacterDropConfigMessage { Templates = tables }));
            // New tables are packed again.
            var changed = new Dictionary<string, List<CharacterDropDropTemplate>> { ["Boar"] = new() };
            byte[] second = Serializer.SerializeAndCompress(new CharacterDropConfigMessage { Templates = changed });
            Assert.NotSame(first, second);
            Assert.NotEqual(first, second);
            // Anything else is packed each time.
            Assert.NotSame(Serializer.SerializeAndCompress("text"), Serializer.SerializeAndCompress("text"));
        }
    }
}
