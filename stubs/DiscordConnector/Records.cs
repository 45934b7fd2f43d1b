// Stand-in for the DiscordConnector plug-in: its records database, one LiteDB collection per kind of
// statistic, each record naming the player, their host and where it happened.
using System;
using System.IO;
using LiteDB;
using UnityEngine;

namespace DiscordConnector.Records
{
    public class SimpleStat
    {
        public SimpleStat()
        {
        }

        public SimpleStat(string name, string playerId, float x, float y, float z)
        {
            Name = name;
            PlayerId = playerId;
            Date = DateTime.Now;
            X = x;
            Y = y;
            Z = z;
        }

        public string Name { get; set; }
        public string PlayerId { get; set; }
        public DateTime Date { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public class Database
    {
        public readonly LiteDatabase db;
        /// <summary>
        /// Only the deaths collection is opened in this stub, while the plug-in's database also
        /// opens collections for joins, leaves, shouts and pings.
        /// </summary>
        public ILiteCollection<SimpleStat> DeathCollection;

        public Database(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            db = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Direct });
            DeathCollection = db.GetCollection<SimpleStat>("deaths");
        }

        internal void InsertSimpleStatRecord(ILiteCollection<SimpleStat> collection, string playerName, string playerHostName, Vector3 pos)
        {
            collection.Insert(new SimpleStat(playerName, playerHostName, pos.x, pos.y, pos.z));
        }
    }
}
