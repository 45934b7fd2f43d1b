/*
 * Records each player death together with what caused it, and once a day posts or logs two
 * leaderboards built from those records. Initialize finds the connector plugin's database and
 * handler members by reflection and patches the game so that death messages reach ReceiveDeath.
 * ReceiveDeath puts the attributed cause in shared static state that StoreDeath reads,
 * synchronously, when the connector writes the record. Tick starts Check on a worker thread at
 * most once a minute. Check then sends each leaderboard, keeping a small JSON state file per world
 * and report kind so a window is neither sent twice nor sent half-recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Static state is filled once by Initialize; Tick stays a no-op while logger is null, so nothing
/// runs unless the add-on is enabled and the connector plugin is present.
/// </summary>
internal static class DeathLeaderboard
{
    private static ManualLogSource logger;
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
    private static PropertyInfo documentField;
    private static PropertyInfo bsonDate;
    private static PropertyInfo bsonText;
    private static MethodInfo rawCollection;
    private static MethodInfo toDocument;
    private static MethodInfo rawInsert;
    private static MethodInfo rawFindAll;
    private static ConstructorInfo stringValue;
    private static object objectId;
    /// <summary>
    /// Cause of the death being recorded right now; set only while ReceiveDeath calls the
    /// connector's handler, so StoreDeath can see it on the same thread.
    /// </summary>
    private static DeathAttribution.Source currentSource;
    private static HashSet<string> joinedPlayers;
    /// <summary>
    /// Last character object recorded as dead for each connection, so a repeated death message for
    /// the same character is counted once; a respawned character has a new ID and counts again.
    /// </summary>
    private static readonly Dictionary<ZRpc, ZDOID> recordedCharacters = new();
    private static readonly int deathMessage = "OnDeath".GetStableHashCode();
    private static TimeZoneInfo reportZone;
    private static int reportHour;
    private static DeathReport.Text wording;
    /// <summary>
    /// Set on the game thread and cleared on the worker thread, which is why it is volatile; it
    /// stops a second check from starting while one is still running.
    /// </summary>
    private static volatile bool running;
    private static DateTime nextCheckUtc;
    /// <summary>
    /// These flags make the startup log and preview, for each report kind, appear only once per
    /// process.
    /// </summary>
    private static bool announced;
    private static bool killersAnnounced;

    /// <summary>
    /// Persisted per world and report kind. PendingUtc and PendingContent are written before a post
    /// and cleared afterwards, so a leftover pending value means the outcome of a post is unknown.
    /// </summary>
    private sealed class DeliveryState
    {
        /// <summary>
        /// Start of recording; a window that begins before this is never reported, because it would
        /// be incomplete.
        /// </summary>
        public DateTime RecordingSinceUtc;
        /// <summary>
        /// End of the last window that was reported or deliberately skipped; windows ending at or
        /// before it are done.
        /// </summary>
        public DateTime CompletedUtc;
        public DateTime PendingUtc;
        public string PendingContent;
        /// <summary>
        /// Earliest time a refused or rate-limited post may be tried again.
        /// </summary>
        public DateTime RetryAfterUtc;
    }

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        // Both early returns leave logger null, which keeps Tick inactive.
        if (!Plugin.DailyDeathLeaderboard.Value)
        {
            return;
        }
        if (!PluginIds.TryGet("nwesterhausen.DiscordConnector", out var source))
        {
            return;
        }
        logger = log;
        Assembly discordAssembly = source.Instance.GetType().Assembly;

        database = AccessTools.Field(source.Instance.GetType(), "StaticDatabase");
        configuration = AccessTools.Field(source.Instance.GetType(), "StaticConfig");
        deaths = AccessTools.Field(discordAssembly.GetType("DiscordConnector.Records.Database"), "DeathCollection");
        Type record = discordAssembly.GetType("DiscordConnector.Records.SimpleStat", true);
        recordDate = AccessTools.Property(record, "Date");
        recordName = AccessTools.Property(record, "Name");
        recordPlayer = AccessTools.Property(record, "PlayerId");
        // FindAll and Insert are looked up only when the collection field exists; Require below
        // then reports exactly which member is missing.
        findAll = deaths == null ? null : AccessTools.Method(deaths.FieldType, "FindAll");
        insertDeathRecord = deaths == null ? null : AccessTools.Method(deaths.FieldType, "Insert", new[] { record });
        createDeathRecord = AccessTools.Constructor(record, new[] { typeof(string), typeof(string), typeof(float), typeof(float), typeof(float) });
        Type handlersType = discordAssembly.GetType("DiscordConnector.Handlers", true);
        recordDeath = AccessTools.Method(handlersType, "Death");
        joinedPlayers = (HashSet<string>)AccessTools.Field(handlersType, "joinedPlayers")?.GetValue(null);
        // Every member is checked before any of them is used, so a changed connector fails here
        // with one named member rather than later with a null reference.
        Require("DiscordConnector death-record API",
            ("StaticDatabase", database), ("StaticConfig", configuration), ("Database.DeathCollection", deaths),
            ("DeathCollection.FindAll", findAll), ("SimpleStat.Date", recordDate), ("SimpleStat.Name", recordName),
            ("SimpleStat.PlayerId", recordPlayer), ("Handlers.Death", recordDeath), ("Handlers.joinedPlayers", joinedPlayers),
            ("DeathCollection.Insert", insertDeathRecord), ("SimpleStat constructor", createDeathRecord));

        Type documentType = discordAssembly.GetType("LiteDB.BsonDocument", true);
        Type bsonType = discordAssembly.GetType("LiteDB.BsonValue", true);
        Type idType = discordAssembly.GetType("LiteDB.BsonAutoId", true);
        // The untyped LiteDB members below hang off the connector's database object. They are
        // needed because the cause fields are not part of the connector's record type.
        databaseEngine = AccessTools.Field(database.FieldType, "db");
        collectionName = AccessTools.Property(deaths.FieldType, "Name");
        databaseMapper = databaseEngine == null ? null : AccessTools.Property(databaseEngine.FieldType, "Mapper");
        // Picks the non-generic GetCollection(string, BsonAutoId) overload. It returns a
        // collection of raw BsonDocuments, so extra fields can be written and read.
        rawCollection = databaseEngine?.FieldType.GetMethods()
            .SingleOrDefault(method => method.Name == "GetCollection"
                && !method.IsGenericMethod && method.GetParameters().Length == 2
                && method.GetParameters()[0].ParameterType == typeof(string));
        Require("DiscordConnector death database",
            ("Database.db", databaseEngine), ("DeathCollection.Name", collectionName), ("LiteDatabase.Mapper", databaseMapper),
            ("LiteDatabase.GetCollection(string, BsonAutoId)", rawCollection));
        toDocument = AccessTools.Method(databaseMapper.PropertyType, "ToDocument",
            new[] { typeof(Type), typeof(object) });
        // The BsonDocument string indexer is exposed by reflection as a property named Item; it
        // reads and writes fields by name.
        documentField = documentType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
            .SingleOrDefault(property => property.Name == "Item" && property.GetIndexParameters()[0].ParameterType == typeof(string));
        bsonDate = AccessTools.Property(bsonType, "AsDateTime");
        bsonText = AccessTools.Property(bsonType, "AsString");
        stringValue = AccessTools.Constructor(bsonType, new[] { typeof(string) });
        rawInsert = AccessTools.Method(rawCollection.ReturnType, "Insert", new[] { documentType });
        rawFindAll = AccessTools.Method(rawCollection.ReturnType, "FindAll");
        // The enum value is parsed by name because BsonAutoId is a type from the connector's
        // assembly, not one referenced here.
        objectId = Enum.Parse(idType, "ObjectId");
        Require("DiscordConnector raw death-record API",
            ("BsonMapper.ToDocument", toDocument), ("BsonDocument[string]", documentField), ("BsonValue.AsDateTime", bsonDate),
            ("BsonValue.AsString", bsonText), ("BsonValue(string)", stringValue), ("raw collection Insert(BsonDocument)", rawInsert),
            ("raw collection FindAll", rawFindAll));

        reportZone = DeathReport.ResolveZone(Plugin.DeathReportTimeZone.Value);
        reportHour = Plugin.DeathLeaderboardHour.Value;
        wording = new DeathReport.Text
        {
            PlayerTitle = Plugin.DeathReportPlayerTitle.Value, CauseTitle = Plugin.DeathReportCauseTitle.Value,
            OtherPlayers = Plugin.DeathReportOtherPlayers.Value, OtherCauses = Plugin.DeathReportOtherCauses.Value,
            NoDeaths = Plugin.DeathReportNoDeaths.Value, TotalDeaths = Plugin.DeathReportTotalDeaths.Value,
            MissingName = Plugin.DeathReportMissingName.Value, UnknownCause = Plugin.DeathReportUnknownCause.Value
        };

        // The connector's own death hook is removed and replaced by the transpiled call below, so
        // each death is recorded only through ReceiveDeath.
        Type nativeRpc = discordAssembly.GetType("DiscordConnector.Patches.ZNetPatches+DeathRpc", true);
        harmony.Unpatch(AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC"),
            AccessTools.DeclaredMethod(nativeRpc, "Prefix") ?? throw new MissingMethodException(nativeRpc.FullName, "Prefix"));
        harmony.Patch(
            AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC"),
            transpiler: new HarmonyMethod(typeof(DeathLeaderboard), nameof(ObserveDeathMessage)));
        // Intercepts the connector's record insert so that deaths written while a cause is known
        // also carry that cause.
        harmony.Patch(AccessTools.Method(deaths.DeclaringType, "InsertSimpleStatRecord",
            new[] { deaths.FieldType, typeof(string), typeof(string), typeof(Vector3) }),
            prefix: new HarmonyMethod(typeof(DeathLeaderboard), nameof(StoreDeath)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Disconnect)),
            postfix: new HarmonyMethod(typeof(DeathLeaderboard), nameof(ForgetPeer)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), "Shutdown"), prefix: new HarmonyMethod(typeof(DeathLeaderboard), nameof(ClearDeaths)));

        logger.LogInfo($"Daily player and killer leaderboards initialized: {reportHour:00}:00 {reportZone.Id}, preceding 24 hours.");
    }

    /// <summary>
    /// Throws on the first null entry, naming the API group and the member.
    /// </summary>
    private static void Require(string api, params (string Member, object Value)[] members)
    {
        foreach ((string member, object value) in members)
        {
            if (value == null)
            {
                throw new InvalidOperationException($"{api} changed: {member} is missing.");
            }
        }
    }

    /// <summary>
    /// After the single call to RoutedRPCData.Deserialize, it inserts a call ReceiveDeath(rpc,
    /// data). Argument 1 is the ZRpc parameter, because argument 0 of the instance method is the
    /// routed RPC object. The RoutedRPCData local is found by its type, and Single throws if there
    /// is not exactly one such local. Because the iterator runs to the end during patching, a count
    /// other than one aborts the patch instead of silently doing nothing.
    /// </summary>
    private static IEnumerable<CodeInstruction> ObserveDeathMessage(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        var data = __originalMethod.GetMethodBody().LocalVariables.Single(local => local.LocalType == typeof(ZRoutedRpc.RoutedRPCData));
        var deserialize = AccessTools.Method(typeof(ZRoutedRpc.RoutedRPCData), nameof(ZRoutedRpc.RoutedRPCData.Deserialize));
        int changes = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (!instruction.Calls(deserialize))
            {
                continue;
            }
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, data.LocalIndex);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(DeathLeaderboard), nameof(ReceiveDeath)));
            changes++;
        }
        if (changes != 1)
        {
            throw new InvalidOperationException("Native death-message routing changed.");
        }
    }

    private static void ReceiveDeath(ZRpc rpc, ZRoutedRpc.RoutedRPCData data)
    {
        // Only the server handles this, and only for the OnDeath message with target peer ID 0.
        if (!ZNet.instance.IsServer() || data.m_methodHash != deathMessage || data.m_targetPeerID != 0)
        {
            return;
        }
        // The connection object identifies the sending peer. The sender ID and the target
        // character must both match that peer, so a client can only report its own character's
        // death.
        ZNetPeer peer = ZNet.instance.GetPeers().Find(candidate => ReferenceEquals(candidate.m_rpc, rpc));
        // Also rejected are a peer that is not ready, a character already recorded on this
        // connection, and a host name absent from the connector's joined-player set.
        if (peer == null || !peer.IsReady() || data.m_senderPeerID != peer.m_uid || peer.m_characterID == ZDOID.None
            || data.m_targetZDO != peer.m_characterID || recordedCharacters.TryGetValue(rpc, out ZDOID recorded) && recorded == data.m_targetZDO
            || !joinedPlayers.Contains(peer.m_socket.GetHostName()))
        {
            return;
        }

        try
        {
            // A bad attribution leaves currentSource null, so the death is still recorded, just
            // without a cause.
            try
            {
                currentSource = DeathAttribution.Read(data.m_parameters);
            }
            catch (Exception error)
            {
                logger.LogWarning("Rejected death attribution: " + error.GetBaseException().Message);
            }
            // The connector's handler ends up in InsertSimpleStatRecord, where StoreDeath reads
            // currentSource; this ordering is why the source is set first.
            recordDeath.Invoke(null, new object[] { peer });
            // Reached only if the handler did not throw, so a failed record can be tried again by
            // a later message for the same character.
            recordedCharacters[rpc] = data.m_targetZDO;
        }
        catch (Exception error)
        {
            logger.LogError("Could not record death: " + error.GetBaseException().Message);
        }
        finally
        {
            // Cleared in every case, so a later insert made by something other than ReceiveDeath
            // never inherits a stale cause.
            currentSource = null;
        }
    }

    /// <summary>
    /// As a Harmony prefix, true lets the original insert run and false skips it. Every insert into
    /// the death collection is handled here and returns false, including one that fails and is only
    /// logged.
    /// </summary>
    private static bool StoreDeath(object collection, string playerName, string playerHostName, Vector3 pos)
    {
        object sharedDatabase = database.GetValue(null);
        // Inserts into other collections, or before the database exists, go through unchanged.
        if (collection == null || sharedDatabase == null || !ReferenceEquals(collection, deaths.GetValue(sharedDatabase)))
        {
            return true;
        }
        try
        {
            object record = createDeathRecord.Invoke(new object[] { playerName, playerHostName, pos.x, pos.y, pos.z });
            if (currentSource == null)
            {
                // With no cause known, the typed insert writes the same record that the original
                // method would.
                insertDeathRecord.Invoke(collection, new[] { record });
                return false;
            }
            object engine = databaseEngine.GetValue(sharedDatabase);
            // The record is mapped to a BsonDocument with the database's own mapper so its fields
            // match typed records. The two cause fields are then added and the document is
            // inserted into the same collection by name.
            object document = toDocument.Invoke(databaseMapper.GetValue(engine), new[] { record.GetType(), record });
            documentField.SetValue(document, stringValue.Invoke(new object[] { currentSource.Key }), new object[] { "DeathSourceKey" });
            documentField.SetValue(document, stringValue.Invoke(new object[] { PlainName(currentSource.Name) }), new object[] { "DeathSourceName" });
            rawInsert.Invoke(RawDeaths(), new[] { document });
        }
        catch (Exception error)
        {
            logger.LogError($"Could not record the death of {playerName}: {error.GetBaseException().Message}");
        }
        return false;
    }

    /// <summary>
    /// Opens the death collection by name as raw documents, so typed and cause-carrying records are
    /// read from one collection.
    /// </summary>
    private static object RawDeaths()
    {
        object sharedDatabase = database.GetValue(null);
        return rawCollection.Invoke(databaseEngine.GetValue(sharedDatabase),
            new[] { collectionName.GetValue(deaths.GetValue(sharedDatabase)), objectId });
    }

    /// <summary>
    /// Dropping the connection's entry keeps the dictionary from holding disconnected peers.
    /// </summary>
    private static void ForgetPeer(ZNetPeer peer)
    {
        if (peer != null)
        {
            recordedCharacters.Remove(peer.m_rpc);
        }
    }

    private static void ClearDeaths()
    {
        recordedCharacters.Clear();
    }

    internal static void Tick()
    {
        // Runs only on a dedicated server, at most once per minute, and never while an earlier
        // check is still running.
        if (logger == null || running || ZNet.instance == null || !ZNet.instance.IsDedicated() || DateTime.UtcNow < nextCheckUtc)
        {
            return;
        }
        nextCheckUtc = DateTime.UtcNow.AddMinutes(1);
        // One file per world keeps each world's delivery state apart. Preview uses a separate
        // file, so previews never mark a real report as done.
        string directory = Path.Combine(Paths.BepInExRootPath, "death-leaderboard");
        string path = Path.Combine(directory,
            ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + (Plugin.DeathLeaderboardDryRun.Value ? "-preview.dat" : ".dat"));
        bool preview = Plugin.DeathLeaderboardDryRun.Value;
        running = true;
        Task.Run(async () =>
        {
            try
            {
                // A failed player report is logged and delays the next check to five minutes, but
                // the killer report still runs.
                try { await Check(path, preview); }
                catch (Exception error)
                {
                    logger.LogError("Player death leaderboard failed: " + error.GetBaseException().Message);
                    nextCheckUtc = DateTime.UtcNow.AddMinutes(5);
                }
                // The killer file name comes from the same world name. For a world ID 42 this
                // gives 42.dat and 42-killers.dat, or 42-preview.dat and 42-killers-preview.dat in
                // preview.
                await Check(Path.Combine(directory, Path.GetFileName(path).Replace(preview ? "-preview.dat" : ".dat", "")
                    + (preview ? "-killers-preview.dat" : "-killers.dat")), preview, true);
            }
            catch (Exception error)
            {
                logger.LogError("Death leaderboard failed: " + error.GetBaseException().Message);
                nextCheckUtc = DateTime.UtcNow.AddMinutes(5);
            }
            finally
            {
                running = false;
            }
        });
    }

    /// <summary>
    /// Works out the latest report deadline, skips it if it is done, incomplete or still waiting,
    /// and otherwise composes the report and logs or posts it. The state file is updated at every
    /// outcome.
    /// </summary>
    private static async Task Check(string path, bool preview, bool killers = false)
    {
        object cfg = configuration.GetValue(null);
        // Without both connector settings, deaths are not stored, and every report would wrongly
        // say no one died.
        if (!(bool)Read(cfg, "CollectStatsEnabled") || !(bool)Read(cfg, "StatsDeathEnabled"))
        {
            throw new InvalidOperationException("Enable DiscordConnector player statistics and death statistics before reporting.");
        }
        object collection = killers ? RawDeaths() : deaths.GetValue(database.GetValue(null));
        if (collection == null)
        {
            throw new InvalidOperationException("DiscordConnector death database is not initialized.");
        }

        DateTime now = DateTime.UtcNow;
        // A missing file starts a new state that records from now on. A file that is unreadable or
        // has no start time stops reporting instead of being reset.
        DeliveryState state = File.Exists(path)
            ? JsonConvert.DeserializeObject<DeliveryState>(File.ReadAllText(path))
            : new DeliveryState { RecordingSinceUtc = now };
        if (state == null || state.RecordingSinceUtc == default)
        {
            throw new InvalidDataException("Invalid death leaderboard state; restore its backup before reporting.");
        }
        if (!File.Exists(path))
        {
            // Saved at once so the recording start survives a restart; otherwise every restart
            // would push the first report back.
            Save(path, state);
        }
        DateTime end = LatestDeadline(now);
        if (!(killers ? killersAnnounced : announced))
        {
            // Composing once at startup proves the records can be read; a record with no player ID
            // throws here.
            string report = killers ? ComposeKillers(collection, end) : Compose(collection, end);
            logger.LogInfo((killers ? "Killer" : "Player death") + " leaderboard database readable; first full report after " + state.RecordingSinceUtc.AddHours(24).ToString("O") + ".");
            if (preview && report != null)
            {
                logger.LogInfo((killers ? "Killer" : "Player death") + " leaderboard preview (not delivered):\n" + report);
            }
            if (killers)
            {
                killersAnnounced = true;
            }
            else
            {
                announced = true;
            }
        }
        // A pending value means a post was in progress when the server stopped. That window is
        // marked done instead of being posted again.
        if (state.PendingUtc != default)
        {
            SkipUncertain(path, state, "was interrupted by a server stop");
        }
        // A window is skipped if it is already done, began before recording started, or falls
        // inside the retry wait. For example, with recording from 10:30 and a 09:00 deadline, the
        // window ending the next morning at 09:00 began before 10:30 and is skipped. The first
        // window reported is the one after that.
        if (end <= state.CompletedUtc || PreviousDeadline(end) < state.RecordingSinceUtc || now < state.RetryAfterUtc)
        {
            return;
        }

        string content = killers ? ComposeKillers(collection, end) : Compose(collection, end);
        if (preview)
        {
            logger.LogInfo((killers ? "Killer" : "Player death") + " leaderboard preview (not delivered):\n" + content);
        }
        else
        {
            // The URL must be an https Discord webhook with a numeric ID and a token path;
            // anything else throws and is retried by Tick later.
            if (!Uri.TryCreate((string)Read(Read(cfg, "PrimaryWebhook"), "Url"), UriKind.Absolute, out Uri webhook)
                || webhook.Scheme != "https" || (webhook.Host != "discord.com" && webhook.Host != "discordapp.com")
                || !Regex.IsMatch(webhook.AbsolutePath, "^/api(?:/v[0-9]+)?/webhooks/[0-9]+/[A-Za-z0-9_-]+$"))
            {
                throw new InvalidOperationException("Configure a valid DiscordConnector primary Discord webhook before reporting.");
            }
            UriBuilder target = new(webhook) { Query = "wait=true" };
            // The pending state is saved before the request, so a crash during the post leaves a
            // record that the post was in progress.
            state.PendingUtc = end;
            state.PendingContent = content;
            Save(path, state);
            using HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            using StringContent body = new(JsonConvert.SerializeObject(new { content, allowed_mentions = new { parse = Array.Empty<string>() } }),
                Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                response = await client.PostAsync(target.Uri, body);
            }
            catch (Exception error)
            {
                if (NotSent(error))
                {
                    Retry(path, state, now.AddMinutes(15), "Discord could not be reached (" + error.GetType().Name + ")");
                    return;
                }
                // A failure after the request may have started might still have created the
                // message, so it is skipped rather than sent again.
                SkipUncertain(path, state, "got no answer from Discord (" + error.GetType().Name + ")");
                return;
            }
            using (response)
            {
                int status = (int)response.StatusCode;
                if (status == 429)
                {
                    // On a rate limit, the post is retried after the wait that RetryAfterSeconds
                    // computes.
                    double wait = RetryAfterSeconds(response, await response.Content.ReadAsStringAsync());
                    Retry(path, state, now.AddSeconds(wait), "Discord rate limited the report");
                    return;
                }
                // A server error may still have stored the message, so it is treated like an
                // unanswered post.
                if (status >= 500)
                {
                    SkipUncertain(path, state, "failed with HTTP " + status + " from Discord");
                    return;
                }
                // Other refusals mean nothing was posted, so the report is retried in 15 minutes.
                if (!response.IsSuccessStatusCode)
                {
                    Retry(path, state, now.AddMinutes(15), "Discord refused it with HTTP " + status + "; check the webhook");
                    return;
                }
            }
        }
        // Reached after a successful post, or straight away in preview, so preview also advances
        // through windows one by one.
        state.CompletedUtc = end;
        state.PendingUtc = default;
        state.PendingContent = null;
        Save(path, state);
        logger.LogInfo((killers ? "Killer" : "Player death") + " leaderboard " + (preview ? "previewed" : "delivered") + " for " + end.ToString("O"));
    }

    /// <summary>
    /// Clears the pending state so the next check composes and sends this window again, once
    /// retryAfterUtc has passed.
    /// </summary>
    private static void Retry(string path, DeliveryState state, DateTime retryAfterUtc, string reason)
    {
        state.PendingUtc = default;
        state.PendingContent = null;
        state.RetryAfterUtc = retryAfterUtc;
        Save(path, state);
        logger.LogWarning("Death leaderboard not delivered: " + reason + ". Retrying after " + retryAfterUtc.ToString("O") + ".");
    }

    private static void SkipUncertain(string path, DeliveryState state, string reason)
    {
        // The text is logged so an operator can post it by hand if the message never arrived.
        logger.LogWarning("Death leaderboard delivery for " + state.PendingUtc.ToString("O") + " " + reason
            + "; it will not be resent, to avoid a duplicate. If Discord does not show it, post this text manually:\n" + state.PendingContent);
        // CompletedUtc only moves forward, so skipping an older pending window never reopens a
        // newer one.
        if (state.PendingUtc > state.CompletedUtc)
        {
            state.CompletedUtc = state.PendingUtc;
        }
        state.PendingUtc = default;
        state.PendingContent = null;
        Save(path, state);
    }

    // A transport error may represent a committed Discord message; only a pre-request failure is safe to retry.
    private static bool NotSent(Exception error)
    {
        for (Exception current = error; current != null; current = current.InnerException)
        {
            if (current is AuthenticationException)
            {
                return true;
            }
            if (current is WebException web && (web.Status == WebExceptionStatus.NameResolutionFailure
                || web.Status == WebExceptionStatus.ProxyNameResolutionFailure || web.Status == WebExceptionStatus.ConnectFailure
                || web.Status == WebExceptionStatus.SecureChannelFailure || web.Status == WebExceptionStatus.TrustFailure))
            {
                return true;
            }
            if (current is SocketException socket && (socket.SocketErrorCode == SocketError.HostNotFound
                || socket.SocketErrorCode == SocketError.TryAgain || socket.SocketErrorCode == SocketError.NoData
                || socket.SocketErrorCode == SocketError.ConnectionRefused || socket.SocketErrorCode == SocketError.NetworkDown
                || socket.SocketErrorCode == SocketError.NetworkUnreachable || socket.SocketErrorCode == SocketError.HostUnreachable))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Takes the larger of the header delay and the JSON retry_after number, then enforces a floor
    /// of 300 seconds. A header of 2 and a body of 1.5 give 300, and a body of 600 gives 600. A
    /// body that is not JSON is ignored.
    /// </summary>
    private static double RetryAfterSeconds(HttpResponseMessage response, string body)
    {
        double wait = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0;
        try
        {
            JToken value = JObject.Parse(body)["retry_after"];
            if (value?.Type == JTokenType.Float || value?.Type == JTokenType.Integer)
            {
                wait = Math.Max(wait, (double)value);
            }
        }
        catch (JsonReaderException)
        {
        }
        return Math.Max(300, wait);
    }

    internal static DateTime LatestDeadline(DateTime utcNow)
    {
        return DeathReport.LatestDeadline(utcNow, reportZone, reportHour);
    }

    private static DateTime PreviousDeadline(DateTime end)
    {
        return DeathReport.PreviousDeadline(end, reportZone, reportHour);
    }

    private static string Compose(object collection, DateTime end)
    {
        // The window is half-open: a death exactly at the deadline counts in the next report, not
        // in both.
        DateTime start = PreviousDeadline(end);
        Dictionary<string, DeathReport.Row> totals = new(StringComparer.Ordinal);
        foreach (object document in (System.Collections.IEnumerable)findAll.Invoke(collection, null))
        {
            DateTime date = ((DateTime)recordDate.GetValue(document)).ToUniversalTime();
            if (date < start || date >= end)
            {
                continue;
            }
            string playerId = (string)recordPlayer.GetValue(document);
            if (string.IsNullOrEmpty(playerId))
            {
                // One record without a player ID fails the whole report instead of being counted
                // under a blank key.
                throw new InvalidDataException("Death record has no player identity.");
            }
            Count(totals, playerId, (string)recordName.GetValue(document), date);
        }
        return DeathReport.Format(totals.Values, false, wording);
    }

    private static string ComposeKillers(object collection, DateTime end)
    {
        DateTime start = PreviousDeadline(end);
        Dictionary<string, DeathReport.Row> totals = new(StringComparer.Ordinal);
        foreach (object document in (System.Collections.IEnumerable)rawFindAll.Invoke(collection, null))
        {
            // Raw documents are read field by field, and Date is converted to UTC to compare with
            // the window just as typed records are.
            DateTime date = ((DateTime)bsonDate.GetValue(documentField.GetValue(document, new object[] { "Date" }))).ToUniversalTime();
            if (date < start || date >= end)
            {
                continue;
            }
            string key = (string)bsonText.GetValue(documentField.GetValue(document, new object[] { "DeathSourceKey" }));
            string name = (string)bsonText.GetValue(documentField.GetValue(document, new object[] { "DeathSourceName" }));
            // A missing or blank key or name, as in deaths stored without a cause, is counted
            // under the key "unknown".
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(name))
            {
                key = "unknown";
                name = "Unknown";
            }
            Count(totals, key, name, date);
        }
        return DeathReport.Format(totals.Values, true, wording);
    }

    /// <summary>
    /// Rows are grouped by key, with ordinal comparison. Each row shows the name from its latest
    /// death; the &gt;= lets a later-enumerated record win a tie. If Ann died at 10:00 and the same
    /// player as Anna at 12:00, the row counts 2 with the name Anna.
    /// </summary>
    private static void Count(Dictionary<string, DeathReport.Row> totals, string key, string name, DateTime date)
    {
        if (!totals.TryGetValue(key, out DeathReport.Row row))
        {
            totals[key] = row = new DeathReport.Row { Key = key };
        }
        row.Count++;
        if (date >= row.LatestUtc)
        {
            row.LatestUtc = date;
            row.Name = name;
        }
    }

    private static string PlainName(string name)
    {
        return DeathReport.Name(name, "Player");
    }

    /// <summary>
    /// Throws when a connector setting is missing or null, so Check never treats an absent setting
    /// as false or empty.
    /// </summary>
    private static object Read(object instance, string name)
    {
        object value = AccessTools.Property(instance.GetType(), name)?.GetValue(instance);
        if (value == null)
        {
            throw new MissingMemberException("DiscordConnector setting unavailable: " + name);
        }
        return value;
    }

    /// <summary>
    /// The directory is created first because the state file may be the first file written there.
    /// </summary>
    private static void Save(string path, DeliveryState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        WholeFile.Replace(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(state, Formatting.Indented)), true);
    }
}
