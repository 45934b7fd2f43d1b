/*
 * Records player deaths in DiscordConnector's LiteDB death collection, tagged with what killed the
 * player, and posts two daily rankings to the primary Discord webhook: deaths per player and
 * deaths per killer. Initialize binds the plugin's members by reflection and installs the patches.
 * A death message routed to the server is matched to its sender's peer and passed to
 * DiscordConnector's death handler. While that call runs, the parsed killer sits in currentSource,
 * and StoreDeath writes it into the stored record. Tick, which does nothing until Initialize has
 * set logger, starts a background task that checks the daily deadline and keeps a per-world state
 * file so that no report is posted twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>Posts one DiscordConnector-style player death leaderboard and killer leaderboard per Warsaw day.</summary>
    internal static class DeathLeaderboard
    {
        private static BepInEx.Logging.ManualLogSource logger;
        private static FieldInfo database;
        private static FieldInfo configuration;
        private static FieldInfo deaths;
        private static PropertyInfo recordDate;
        private static PropertyInfo recordName;
        private static PropertyInfo recordPlayer;
        private static MethodInfo findAll;
        private static MethodInfo recordDeath;
        private static MethodInfo insertDeathRecord;
        private static ConstructorInfo createDeathRecord;
        private static FieldInfo databaseEngine;
        private static PropertyInfo collectionName;
        private static PropertyInfo databaseMapper;
        private static MethodInfo rawCollection;
        private static MethodInfo toDocument;
        private static PropertyInfo documentField;
        private static PropertyInfo bsonDate;
        private static PropertyInfo bsonText;
        private static MethodInfo rawInsert;
        private static MethodInfo rawFindAll;
        private static ConstructorInfo stringValue;
        /// <summary>
        /// Auto-id mode value passed when opening the untyped collection; parsed from the LiteDB
        /// BsonAutoId enum at startup.
        /// </summary>
        private static object objectId;
        /// <summary>
        /// Killer parsed for the death now being handled. ReceiveDeath sets it around the handler
        /// call and StoreDeath reads it; it is null at all other times.
        /// </summary>
        private static DeathAttribution.Source currentSource;
        /// <summary>
        /// Per connection, the character whose death was last recorded, so that a repeated death
        /// message for the same character is counted only once.
        /// </summary>
        private static readonly Dictionary<ZRpc, ZDOID> recordedCharacters = new Dictionary<ZRpc, ZDOID>();
        /// <summary>
        /// DiscordConnector's own set of host names that have joined; a death counts only for a
        /// player in this set.
        /// </summary>
        private static HashSet<string> joinedPlayers;
        private static readonly int deathMessage = StringExtensionMethods.GetStableHashCode("OnDeath");
        private static TimeZoneInfo warsaw;
        /// <summary>
        /// Set while a background check is running so that Tick cannot start a second one; volatile
        /// because the task clears it from another thread.
        /// </summary>
        private static volatile bool running;
        /// <summary>
        /// Earliest time of the next check: one minute after each start, or five minutes after a
        /// failure.
        /// </summary>
        private static DateTime nextCheckUtc;
        /// <summary>
        /// Each of these two flags makes the first-run database notice log only once per process
        /// for its board.
        /// </summary>
        private static bool announced;
        private static bool killersAnnounced;

        /// <summary>
        /// Returns early when the feature is off or DiscordConnector is missing; logger then stays
        /// null, which keeps Tick idle. The attribution patches are installed in either case.
        /// </summary>
        internal static void Initialize(Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            DeathAttribution.Initialize(harmony);
            if (!Plugin.DailyDeathLeaderboard.Value) return;
            if (!PluginIds.TryGet("nwesterhausen.DiscordConnector", out var discordConnector)) return;
            logger = log;
            var assembly = discordConnector.Instance.GetType().Assembly;
            database = AccessTools.Field(discordConnector.Instance.GetType(), "StaticDatabase");
            configuration = AccessTools.Field(discordConnector.Instance.GetType(), "StaticConfig");
            deaths = AccessTools.Field(assembly.GetType("DiscordConnector.Records.Database"), "DeathCollection");
            var stat = assembly.GetType("DiscordConnector.Records.SimpleStat", true);
            recordDate = AccessTools.Property(stat, "Date");
            recordName = AccessTools.Property(stat, "Name");
            recordPlayer = AccessTools.Property(stat, "PlayerId");
            // Members that depend on an earlier lookup stay null if that lookup failed, so the
            // Require call reports a missing member instead of throwing a null-reference
            // exception.
            findAll = deaths == null ? null : AccessTools.Method(deaths.FieldType, "FindAll");
            insertDeathRecord = deaths == null
                ? null
                : AccessTools.Method(deaths.FieldType, "Insert", new[] { stat });
            createDeathRecord = AccessTools.Constructor(stat, new[] { typeof(string), typeof(string), typeof(float), typeof(float), typeof(float) }, false);
            var handlers = assembly.GetType("DiscordConnector.Handlers", true);
            recordDeath = AccessTools.Method(handlers, "Death");
            // The plugin's live set is read once, so later changes to its contents are seen
            // through this same reference.
            joinedPlayers = (HashSet<string>)AccessTools.Field(handlers, "joinedPlayers")?.GetValue(null);
            // Any member still null stops initialization with an InvalidOperationException that
            // names it, rather than failing later during a death or a report.
            Require(
                "DiscordConnector death-record API",
                ("StaticDatabase", database),
                ("StaticConfig", configuration),
                ("Database.DeathCollection", deaths),
                ("DeathCollection.FindAll", findAll),
                ("SimpleStat.Date", recordDate),
                ("SimpleStat.Name", recordName),
                ("SimpleStat.PlayerId", recordPlayer),
                ("Handlers.Death", recordDeath),
                ("Handlers.joinedPlayers", joinedPlayers),
                ("DeathCollection.Insert", insertDeathRecord),
                ("SimpleStat constructor", createDeathRecord));

            // The typed SimpleStat record has no place for the killer, so a second, untyped BSON
            // view of the same collection is bound to store and read the extra fields.
            var bsonDocument = assembly.GetType("LiteDB.BsonDocument", true);
            var bsonValue = assembly.GetType("LiteDB.BsonValue", true);
            var bsonAutoId = assembly.GetType("LiteDB.BsonAutoId", true);
            databaseEngine = AccessTools.Field(database.FieldType, "db");
            collectionName = AccessTools.Property(deaths.FieldType, "Name");
            databaseMapper = databaseEngine == null ? null : AccessTools.Property(databaseEngine.FieldType, "Mapper");
            // Selects the non-generic GetCollection(string, autoId) overload. SingleOrDefault
            // throws if more than one overload matches.
            rawCollection = databaseEngine == null ? null : databaseEngine.FieldType.GetMethods()
                .SingleOrDefault(method => method.Name == "GetCollection"
                    && !method.IsGenericMethod
                    && method.GetParameters().Length == 2
                    && method.GetParameters()[0].ParameterType == typeof(string));
            Require(
                "DiscordConnector death database",
                ("Database.db", databaseEngine),
                ("DeathCollection.Name", collectionName),
                ("LiteDatabase.Mapper", databaseMapper),
                ("LiteDatabase.GetCollection(string, BsonAutoId)", rawCollection));
            toDocument = AccessTools.Method(databaseMapper.PropertyType, "ToDocument", new[] { typeof(Type), typeof(object) });
            // BsonDocument's string indexer; it is used both to set and to read named fields.
            documentField = bsonDocument.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SingleOrDefault(property => property.Name == "Item" && property.GetIndexParameters()[0].ParameterType == typeof(string));
            bsonDate = AccessTools.Property(bsonValue, "AsDateTime");
            bsonText = AccessTools.Property(bsonValue, "AsString");
            stringValue = AccessTools.Constructor(bsonValue, new[] { typeof(string) });
            rawInsert = AccessTools.Method(rawCollection.ReturnType, "Insert", new[] { bsonDocument });
            rawFindAll = AccessTools.Method(rawCollection.ReturnType, "FindAll");
            objectId = Enum.Parse(bsonAutoId, "ObjectId");
            Require(
                "DiscordConnector raw death-record API",
                ("BsonMapper.ToDocument", toDocument),
                ("BsonDocument[string]", documentField),
                ("BsonValue.AsDateTime", bsonDate),
                ("BsonValue.AsString", bsonText),
                ("BsonValue(string)", stringValue),
                ("raw collection Insert(BsonDocument)", rawInsert),
                ("raw collection FindAll", rawFindAll));

            // Tries the IANA zone ID first and falls back to the Windows ID when the host does not
            // know the IANA one.
            try { warsaw = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw"); }
            catch (TimeZoneNotFoundException) { warsaw = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time"); }
            // When a peer's host name is already in joinedPlayers, the prefix skips
            // DiscordConnector's join handler, so later spawns do not count as new joins.
            harmony.Patch(AccessTools.Method(handlers, "Join"), prefix: new HarmonyMethod(typeof(DeathLeaderboard), nameof(FirstSpawnOnly)));
            // Inserts a hook into routed-RPC handling so that server-bound death messages can be
            // seen right after they are deserialized.
            harmony.Patch(AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC"), transpiler: new HarmonyMethod(typeof(DeathLeaderboard), nameof(ObserveDeathMessage)));
            // The StoreDeath prefix takes over DiscordConnector's generic stat insert, but only
            // for the death collection.
            harmony.Patch(
                AccessTools.Method(deaths.DeclaringType, "InsertSimpleStatRecord", new[] { deaths.FieldType, typeof(string), typeof(string), typeof(Vector3) }),
                new HarmonyMethod(typeof(DeathLeaderboard), nameof(StoreDeath)));
            // Per-connection dedupe entries are dropped on disconnect and all of them on shutdown,
            // so no stale ZRpc keys remain.
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Disconnect)), postfix: new HarmonyMethod(typeof(DeathLeaderboard), nameof(ForgetPeer)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), prefix: new HarmonyMethod(typeof(DeathLeaderboard), nameof(ClearDeaths)));
            logger.LogInfo($"Daily player and killer leaderboards initialized: {Plugin.DeathLeaderboardHour.Value:00}:00 Europe/Warsaw, preceding 24 hours.");
        }

        /// <summary>
        /// Throws for the first member whose value is null and names both the API and that member.
        /// </summary>
        private static void Require(string api, params (string Name, object Value)[] members)
        {
            foreach (var member in members) if (member.Value == null) throw new InvalidOperationException(api + " changed: " + member.Name + " is missing.");
        }

        private static bool FirstSpawnOnly(ZNetPeer peer) => peer == null || !joinedPlayers.Contains(peer.m_socket.GetHostName());

        /// <summary>
        /// After each call to RoutedRPCData.Deserialize, the transpiler adds a call to
        /// ReceiveDeath(rpc, data). Ldarg_1 is the patched method's first declared parameter,
        /// because argument 0 is the instance.
        /// </summary>
        private static IEnumerable<CodeInstruction> ObserveDeathMessage(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Single throws unless the method has exactly one local of type RoutedRPCData.
            var data = __originalMethod.GetMethodBody().LocalVariables.Single(local => local.LocalType == typeof(ZRoutedRpc.RoutedRPCData));
            var deserialize = AccessTools.Method(typeof(ZRoutedRpc.RoutedRPCData), nameof(ZRoutedRpc.RoutedRPCData.Deserialize));
            int changes = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(deserialize))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Ldloc, data.LocalIndex);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DeathLeaderboard), nameof(ReceiveDeath)));
                    changes++;
                }
            }
            // Patching fails unless exactly one Deserialize call was found, so a changed method
            // body is never patched in a guessed place.
            if (changes != 1) throw new InvalidOperationException("Native death-message routing changed.");
        }

        private static void ReceiveDeath(ZRpc rpc, ZRoutedRpc.RoutedRPCData data)
        {
            // Only server-side OnDeath messages whose target peer ID is 0 pass.
            if (!ZNet.instance.IsServer() || data.m_methodHash != deathMessage || data.m_targetPeerID != 0) return;
            var peer = ZNet.instance.GetPeers().Find(candidate => ReferenceEquals(candidate.m_rpc, rpc));
            // A message is ignored unless it comes from a ready peer about that peer's own current
            // character, is not a repeat for that character on this connection, and belongs to a
            // player who has joined.
            if (peer == null || !peer.IsReady() || data.m_senderPeerID != peer.m_uid || peer.m_characterID == ZDOID.None
                || data.m_targetZDO != peer.m_characterID || (recordedCharacters.TryGetValue(rpc, out var recorded) && recorded == data.m_targetZDO)
                || !joinedPlayers.Contains(peer.m_socket.GetHostName())) return;
            try
            {
                // If the attribution cannot be parsed, a warning is logged and the death is still
                // recorded, with no killer fields.
                try { currentSource = DeathAttribution.Read(data.m_parameters); }
                catch (Exception error) { logger.LogWarning("Rejected death attribution: " + error.GetBaseException().Message); }
                recordDeath.Invoke(null, new object[] { peer });
                // The character is marked only after the handler succeeds, so if the handler
                // throws, a later message for the same death can still be recorded.
                recordedCharacters[rpc] = data.m_targetZDO;
            }
            catch (Exception error) { logger.LogError("Could not record death: " + error.GetBaseException().Message); }
            finally { currentSource = null; }
        }

        /// <summary>
        /// A Harmony prefix: it returns true to let the original insert run, or false after it has
        /// written the record itself.
        /// </summary>
        private static bool StoreDeath(object collection, string playerName, string playerHostName, Vector3 pos)
        {
            // Compares against the collection currently held by the live database, so any other
            // stat collection goes through unchanged.
            if (!ReferenceEquals(collection, deaths.GetValue(database.GetValue(null)))) return true;
            var record = createDeathRecord.Invoke(new object[] { playerName, playerHostName, pos.x, pos.y, pos.z });
            // With no killer known, the typed Insert stores a plain SimpleStat.
            if (currentSource == null) insertDeathRecord.Invoke(collection, new[] { record });
            else
            {
                // With a killer known, the record is mapped to a BsonDocument, the DeathSourceKey
                // and DeathSourceName strings are added, and the document goes through the untyped
                // collection. The name is cleaned by PlainName first.
                var engine = databaseEngine.GetValue(database.GetValue(null));
                var document = toDocument.Invoke(databaseMapper.GetValue(engine), new[] { record.GetType(), record });
                documentField.SetValue(document, stringValue.Invoke(new object[] { currentSource.Key }), new[] { (object)"DeathSourceKey" });
                documentField.SetValue(document, stringValue.Invoke(new object[] { PlainName(currentSource.Name) }), new[] { (object)"DeathSourceName" });
                rawInsert.Invoke(RawDeaths(), new[] { document });
            }
            return false;
        }

        /// <summary>
        /// Opens an untyped collection with the same name as the typed DeathCollection, so both
        /// views read and write the same records.
        /// </summary>
        private static object RawDeaths()
        {
            var currentDatabase = database.GetValue(null);
            return rawCollection.Invoke(databaseEngine.GetValue(currentDatabase), new[] { collectionName.GetValue(deaths.GetValue(currentDatabase)), objectId });
        }

        private static void ForgetPeer(ZNetPeer peer) { if (peer != null) recordedCharacters.Remove(peer.m_rpc); }
        private static void ClearDeaths() => recordedCharacters.Clear();

        /// <summary>
        /// Runs only after a successful Initialize, on a dedicated server, at most once a minute,
        /// and never while a check is still running.
        /// </summary>
        internal static void Tick()
        {
            if (logger == null || running || ZNet.instance == null || !ZNet.instance.IsDedicated() || DateTime.UtcNow < nextCheckUtc) return;
            nextCheckUtc = DateTime.UtcNow.AddMinutes(1);
            var directory = Path.Combine(BepInEx.Paths.BepInExRootPath, "death-leaderboard");
            // The state file is named after the world UID, and previews get their own file so that
            // a dry run never marks a real report as done. For world 42 the files are 42.dat and
            // 42-killers.dat, or 42-preview.dat and 42-killers-preview.dat.
            var path = Path.Combine(directory, ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + (Plugin.DeathLeaderboardDryRun.Value ? "-preview.dat" : ".dat"));
            var preview = Plugin.DeathLeaderboardDryRun.Value;
            running = true;
            // The player board is checked first and then the killer board. A failure of the first
            // does not prevent the second, and either failure delays the next check by five
            // minutes.
            Task.Run(async () =>
            {
                try { await Check(path, preview); }
                catch (Exception error) { logger.LogError("Player death leaderboard failed: " + error.GetBaseException().Message); nextCheckUtc = DateTime.UtcNow.AddMinutes(5); }
                try { await Check(Path.Combine(directory, Path.GetFileName(path).Replace(preview ? "-preview.dat" : ".dat", "") + (preview ? "-killers-preview.dat" : "-killers.dat")), preview, true); }
                catch (Exception error) { logger.LogError("Death leaderboard failed: " + error.GetBaseException().Message); nextCheckUtc = DateTime.UtcNow.AddMinutes(5); }
                finally { running = false; }
            });
        }

        /// <summary>
        /// Works out the newest deadline, posts that day's board at most once and moves the state
        /// file through pending, completed or retry. The killer board reads the untyped collection
        /// because only the raw documents hold the killer fields.
        /// </summary>
        private static async Task Check(string path, bool preview, bool killers = false)
        {
            var settings = configuration.GetValue(null);
            // Reports depend on DiscordConnector collecting death statistics; without them the
            // collection would have nothing new to count.
            if (!(bool)Read(settings, "CollectStatsEnabled") || !(bool)Read(settings, "StatsDeathEnabled")) throw new InvalidOperationException("Enable DiscordConnector player statistics and death statistics before reporting.");
            var collection = killers ? RawDeaths() : deaths.GetValue(database.GetValue(null));
            if (collection == null) throw new InvalidOperationException("DiscordConnector death database is not initialized.");
            var now = DateTime.UtcNow;
            // A missing file starts a new state that records from now. An unreadable or empty file
            // throws, so the schedule is never reset without notice.
            var state = !File.Exists(path) ? new DeliveryState { RecordingSinceUtc = now } : JsonConvert.DeserializeObject<DeliveryState>(File.ReadAllText(path));
            if (state == null || state.RecordingSinceUtc == default(DateTime)) throw new InvalidDataException("Invalid death leaderboard state; restore its backup before reporting.");
            if (!File.Exists(path)) Save(path, state);
            var end = LatestDeadline(now);
            // On the first check for each board, logs that the database can be read and when the
            // first full report will come; in preview mode the current player board is logged as
            // well.
            if (!(killers ? killersAnnounced : announced)) { var report = killers ? null : Compose(collection, end); logger.LogInfo((killers ? "Killer" : "Player death") + " leaderboard database readable; first full report after " + state.RecordingSinceUtc.AddHours(24).ToString("O") + "."); if (preview && report != null) logger.LogInfo("Death leaderboard preview (not delivered):\n" + report); if (killers) killersAnnounced = true; else announced = true; }
            // A pending mark left by an earlier run means a post may have gone out before a stop,
            // so it is counted as done rather than sent again.
            if (state.PendingUtc != default(DateTime)) SkipUncertain(path, state, "was interrupted by a server stop");
            // Nothing is sent if the deadline has already been handled, if its 24-hour window
            // began before recording did, or while a retry delay is running. For example, if
            // recording began at 14:00 and the hour is 20, today's 20:00 board is skipped because
            // its window begins at 20:00 yesterday.
            if (end <= state.CompletedUtc || end.AddHours(-24) < state.RecordingSinceUtc || now < state.RetryAfterUtc) return;
            var content = killers ? ComposeKillers(collection, end) : Compose(collection, end);
            if (preview) logger.LogInfo((killers ? "Killer" : "Player death") + " leaderboard preview (not delivered):\n" + content);
            else
            {
                // The URL must be an HTTPS Discord webhook path on discord.com or discordapp.com;
                // anything else stops the report before the post.
                if (!Uri.TryCreate((string)Read(Read(settings, "PrimaryWebhook"), "Url"), UriKind.Absolute, out var webhook) || webhook.Scheme != Uri.UriSchemeHttps || webhook.Host != "discord.com" && webhook.Host != "discordapp.com" || !Regex.IsMatch(webhook.AbsolutePath, @"^/api(?:/v[0-9]+)?/webhooks/[0-9]+/[A-Za-z0-9_-]+$")) throw new InvalidOperationException("Configure a valid DiscordConnector primary Discord webhook before reporting.");
                // With wait=true, Discord answers only after the message is created, so a success
                // status confirms delivery.
                var url = new UriBuilder(webhook) { Query = "wait=true" };
                // The pending state is saved before sending, so if the process stops mid-post, the
                // next run skips this report instead of posting it twice.
                state.PendingUtc = end;
                state.PendingContent = content;
                Save(path, state);
                // Redirects are not followed and the post times out after 30 seconds. The empty
                // allowed_mentions parse list keeps names in the text from pinging anyone.
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) })
                using (var body = new StringContent(JsonConvert.SerializeObject(new { content, allowed_mentions = new { parse = new string[0] } }), Encoding.UTF8, "application/json"))
                {
                    HttpResponseMessage response;
                    try
                    {
                        response = await client.PostAsync(url.Uri, body);
                    }
                    catch (Exception error)
                    {
                        // If the request surely never reached Discord, it is retried after 15
                        // minutes; any other exception, such as a timeout, may have been
                        // delivered, so it is skipped.
                        if (NotSent(error)) { Retry(path, state, now.AddMinutes(15), "Discord could not be reached (" + error.GetType().Name + ")"); return; }
                        SkipUncertain(path, state, "got no answer from Discord (" + error.GetType().Name + ")");
                        return;
                    }
                    using (response)
                    {
                        var status = (int)response.StatusCode;
                        // On 429, the wait is at least five minutes; see RetryAfterSeconds.
                        if (status == 429) { Retry(path, state, now.AddSeconds(RetryAfterSeconds(response, await response.Content.ReadAsStringAsync())), "Discord rate limited the report"); return; }
                        // A 5xx answer may come after the message was posted, so it is treated as
                        // uncertain and not resent.
                        if (status >= 500) { SkipUncertain(path, state, "failed with HTTP " + status + " from Discord"); return; }
                        // A 4xx answer other than 429 did not post, so the same deadline is
                        // retried after 15 minutes.
                        if (!response.IsSuccessStatusCode) { Retry(path, state, now.AddMinutes(15), "Discord refused it with HTTP " + status + "; check the webhook"); return; }
                    }
                }
            }
            // Preview runs reach this point too, so each deadline is previewed only once.
            state.CompletedUtc = end;
            state.PendingUtc = default(DateTime);
            state.PendingContent = null;
            Save(path, state);
            logger.LogInfo((killers ? "Killer" : "Player death") + " leaderboard " + (preview ? "previewed" : "delivered") + " for " + end.ToString("O"));
        }

        /// <summary>
        /// CompletedUtc stays as it is, so the same deadline is sent again once RetryAfterUtc has
        /// passed.
        /// </summary>
        private static void Retry(string path, DeliveryState state, DateTime retryAfterUtc, string reason)
        {
            state.PendingUtc = default(DateTime); state.PendingContent = null; state.RetryAfterUtc = retryAfterUtc;
            Save(path, state); logger.LogWarning("Death leaderboard not delivered: " + reason + ". Retrying after " + retryAfterUtc.ToString("O") + ".");
        }

        /// <summary>
        /// Logs the pending text so it can be posted by hand, then marks the pending deadline done;
        /// CompletedUtc never moves backward.
        /// </summary>
        private static void SkipUncertain(string path, DeliveryState state, string reason)
        {
            logger.LogWarning("Death leaderboard delivery for " + state.PendingUtc.ToString("O") + " " + reason + "; it will not be resent, to avoid a duplicate. If Discord does not show it, post this text manually:\n" + state.PendingContent);
            if (state.PendingUtc > state.CompletedUtc) state.CompletedUtc = state.PendingUtc;
            state.PendingUtc = default(DateTime); state.PendingContent = null; Save(path, state);
        }

        /// <summary>
        /// Walks the inner-exception chain and returns true only for name-resolution, connection,
        /// TLS and listed socket errors, where no request was delivered.
        /// </summary>
        private static bool NotSent(Exception error) { for (Exception current = error; current != null; current = current.InnerException) { if (current is AuthenticationException || current is WebException web && (web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ProxyNameResolutionFailure || web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.SecureChannelFailure || web.Status == WebExceptionStatus.TrustFailure) || current is SocketException socket && ((int)socket.SocketErrorCode == 11001 || (int)socket.SocketErrorCode == 11002 || (int)socket.SocketErrorCode == 11004 || (int)socket.SocketErrorCode == 10061 || (int)socket.SocketErrorCode == 10050 || (int)socket.SocketErrorCode == 10051 || (int)socket.SocketErrorCode == 10065)) return true; } return false; }
        /// <summary>
        /// Takes the larger of the Retry-After header and the JSON retry_after value, then raises
        /// it to at least 300 seconds; for example, a header of 2 and a body of 1.5 give 300. A
        /// body that cannot be parsed is ignored.
        /// </summary>
        private static double RetryAfterSeconds(HttpResponseMessage response, string body) { var seconds = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0; try { var value = JObject.Parse(body)["retry_after"]; if (value != null && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)) seconds = Math.Max(seconds, (double)value); } catch (JsonReaderException) { } return Math.Max(300, seconds); }

        /// <summary>
        /// Returns the latest daily deadline at or before utcNow, in UTC. With the hour set to 20,
        /// a local time of 19:30 gives yesterday's 20:00, and 20:00 exactly gives today's.
        /// </summary>
        internal static DateTime LatestDeadline(DateTime utcNow)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(utcNow, warsaw);
            var deadline = DateTime.SpecifyKind(local.Date.AddHours(Plugin.DeathLeaderboardHour.Value), DateTimeKind.Unspecified);
            // Before today's hour the deadline has not yet come, so the previous day's deadline is
            // used.
            if (local < deadline) deadline = deadline.AddDays(-1);
            // A deadline that falls in the spring-forward gap does not exist; moving it one hour
            // later makes it valid, so 02:00 becomes 03:00.
            if (warsaw.IsInvalidTime(deadline)) deadline = deadline.AddHours(1);
            return TimeZoneInfo.ConvertTimeToUtc(deadline, warsaw);
        }

        private static string Compose(object collection, DateTime end)
        {
            // The window is half-open, [end - 24h, end), so a death exactly at a deadline counts
            // in the next day's board only.
            var start = end.AddHours(-24);
            var totals = new Dictionary<string, Ranking>(StringComparer.Ordinal);
            foreach (var record in (System.Collections.IEnumerable)findAll.Invoke(collection, null))
            {
                var date = ((DateTime)recordDate.GetValue(record)).ToUniversalTime();
                if (date < start || date >= end) continue;
                var key = (string)recordPlayer.GetValue(record);
                // A record without a player ID stops the whole report rather than being counted
                // under a blank key.
                if (string.IsNullOrEmpty(key)) throw new InvalidDataException("Death record has no player identity.");
                Count(totals, key, (string)recordName.GetValue(record), date);
            }
            return Format("Ranking zgon\u00f3w — ostatnie 24 godziny", totals, "Pozostali gracze: ");
        }

        private static string ComposeKillers(object collection, DateTime end)
        {
            var start = end.AddHours(-24);
            var totals = new Dictionary<string, Ranking>(StringComparer.Ordinal);
            foreach (var record in (System.Collections.IEnumerable)rawFindAll.Invoke(collection, null))
            {
                var date = ((DateTime)bsonDate.GetValue(documentField.GetValue(record, new object[] { "Date" }))).ToUniversalTime();
                if (date < start || date >= end) continue;
                var key = (string)bsonText.GetValue(documentField.GetValue(record, new object[] { "DeathSourceKey" }));
                var name = (string)bsonText.GetValue(documentField.GetValue(record, new object[] { "DeathSourceName" }));
                // Deaths stored without a killer, or with a blank killer, are counted together in
                // one unknown row.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(name)) { key = "unknown"; name = "Unknown"; }
                Count(totals, key, name, date);
            }
            return Format("Co nas zabija — ostatnie 24 godziny", totals, "Pozostałe przyczyny: ");
        }

        /// <summary>
        /// Rows are keyed by identity. The shown name comes from the latest record, and on equal
        /// timestamps the later one wins.
        /// </summary>
        private static void Count(Dictionary<string, Ranking> totals, string key, string name, DateTime date)
        {
            Ranking row;
            if (!totals.TryGetValue(key, out row)) totals.Add(key, row = new Ranking { Key = key });
            row.Count++;
            if (date >= row.LatestUtc) { row.LatestUtc = date; row.Name = PlainName(name); }
        }

        private static string Format(string title, Dictionary<string, Ranking> totals, string omitted)
        {
            // Sorts by count (highest first), then by name, then by key, all ordinal, so the order
            // is fixed for the same data.
            var rows = totals.Values.OrderByDescending(row => row.Count).ThenBy(row => row.Name, StringComparer.Ordinal).ThenBy(row => row.Key, StringComparer.Ordinal).ToList();
            var text = new StringBuilder(title + "\n\n"); if (rows.Count == 0) text.Append("Nikt nie zginął.");
            // Tied counts share a place and the next place skips ahead; counts 5, 5, 3 give places
            // 1, 1, 3.
            int place = 0, previous = -1;
            // Stops adding rows before the text would pass 1850 characters and adds a line with
            // the number of rows left out.
            for (int i = 0; i < rows.Count; i++) { var row = rows[i]; if (row.Count != previous) place = i + 1; previous = row.Count; var line = $"{place}. {row.Name}: {row.Count}\n"; if (text.Length + line.Length > 1850) { text.Append(omitted + (rows.Count - i) + ".\n"); break; } text.Append(line); }
            // The total sums every row, including rows cut from the list.
            text.Append("\nŁącznie zgonów: " + rows.Sum(row => row.Count)); return DiscordSystemMessages.Box(text.ToString());
        }

        /// <summary>
        /// One board row: grouping key, shown name, death count and the time of its latest death.
        /// </summary>
        private sealed class Ranking { public string Key; public string Name; public int Count; public DateTime LatestUtc; }
        /// <summary>
        /// Removes tags, control and format characters, turns backticks into apostrophes and
        /// collapses whitespace. An empty result becomes "Gracz".
        /// </summary>
        private static string PlainName(string name)
        {
            name = DiscordSystemMessages.StripTags(name);
            name = new string(name.Where(character => !char.IsControl(character) && char.GetUnicodeCategory(character) != UnicodeCategory.Format).ToArray()).Replace('`', '\'');
            name = Regex.Replace(name, @"\s+", " ").Trim();
            if (name.Length == 0) return "Gracz";
            // The limit is 60 text elements, not chars, so surrogate pairs and combining marks are
            // never split.
            return new StringInfo(name).LengthInTextElements <= 60 ? name : new StringInfo(name).SubstringByTextElements(0, 60);
        }
        /// <summary>
        /// Reads a public property of a DiscordConnector settings object; a missing property or a
        /// null value throws MissingMemberException.
        /// </summary>
        private static object Read(object instance, string name) { var value = AccessTools.Property(instance.GetType(), name)?.GetValue(instance); if (value == null) throw new MissingMemberException("DiscordConnector setting unavailable: " + name); return value; }
        /// <summary>
        /// Creates the directory if needed and hands the whole JSON text to WholeFile.Replace.
        /// </summary>
        private static void Save(string path, DeliveryState state) { Directory.CreateDirectory(Path.GetDirectoryName(path)); WholeFile.Replace(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(state, Formatting.Indented))); }
        /// <summary>
        /// The state persisted per board: when recording began, the last handled deadline, an
        /// in-flight deadline with its text, and the earliest retry time.
        /// </summary>
        private sealed class DeliveryState { public DateTime RecordingSinceUtc; public DateTime CompletedUtc; public DateTime PendingUtc; public string PendingContent; public DateTime RetryAfterUtc; }
    }
}
