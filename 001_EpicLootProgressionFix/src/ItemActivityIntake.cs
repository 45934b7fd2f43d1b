/*
 * Checks item activity events, keeps pending ones in a capped outbox that can be saved to disk,
 * and appends each accepted event once to a per-day JSONL journal keyed by account and event id.
 * Treasure receipts are kept apart from that outbox, deduplicated by world, owner, biome and
 * interval, and the whole receipt file is rewritten after every change until the receipts are
 * acknowledged. A recording-start file ties treasure recording to one world. File work can be
 * posted as actions to one background thread, which runs them in posting order and stores any
 * exceptions for the caller to take.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace EpicLootProgressionFix
{
    internal static class ItemActivityRules
    {
        /// <summary>
        /// Validate rejects any action not in this list, and the match is exact and case-sensitive.
        /// </summary>
        internal static readonly string[] Actions = new[] { "pickup", "withdraw", "deposit", "grave", "craft", "upgrade", "refine", "purchase", "bounty", "enchant", "begin", "unknown", "gap", "session-start", "session-end", "treasure" };
        internal static readonly string[] TreasureBiomes = new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Ocean", "Mistlands", "AshLands", "DeepNorth" };
        internal const string Treasure = "treasure";
        /// <summary>
        /// An optional minus, 1 to 20 digits, a colon, then 1 to 10 digits: "-12:3" matches, while
        /// "12:" and "12:3:4" do not.
        /// </summary>
        private static readonly Regex ChestId = new Regex("^-?\\d{1,20}:\\d{1,10}$");

        /// <summary>
        /// Null passes through unchanged; Clip("abcdef", 3) gives "abc", and shorter text is
        /// returned as it is.
        /// </summary>
        internal static string Clip(string text, int length)
        {
            return text != null && text.Length > length ? text.Substring(0, length) : text;
        }

        /// <summary>
        /// Throws instead of returning false, so a caller looping over a batch stops at the first
        /// bad event.
        /// </summary>
        internal static void Validate(ItemActivityEvent item)
        {
            DateTime time;
            // Id and Tracking must be 32 hex digits in "N" form, and a null text field counts as
            // length 0. At must parse as a round-trip timestamp with UTC kind: one ending in "Z"
            // passes, but one with an offset parses as Local and is rejected.
            if (item == null || !Guid.TryParseExact(item.Id, "N", out Guid _) || item.World == 0 || item.Character == 0
                || !Actions.Contains(item.Action) || (item.Item?.Length ?? 0) > 80 || item.Count < 0 || item.Quality < 0
                || (item.Tracking != null && !Guid.TryParseExact(item.Tracking, "N", out Guid _))
                || (item.Position?.Length ?? 0) > 40 || (item.Biome?.Length ?? 0) > 20 || (item.Source?.Length ?? 0) > 120
                || (item.Origin?.Length ?? 0) > 160 || (item.Detail?.Length ?? 0) > 400
                || !DateTime.TryParseExact(item.At, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)
                || time.Kind != DateTimeKind.Utc) throw new InvalidDataException("Invalid item activity event.");
            var treasure = item.Treasure;
            // With C# precedence, the first test compares whether the action is "treasure" against
            // whether a Treasure payload exists, so either one without the other fails. When a
            // payload exists, its owner must be 0 or the event's character, the count must be
            // exactly 1, and Item and Tracking must be null.
            if (item.Action == Treasure != (treasure != null) || treasure != null && (treasure.Schema != 1 || treasure.Owner != 0 && treasure.Owner != item.Character
                || !TreasureBiomes.Contains(treasure.Biome) || treasure.Interval < 0
                || treasure.Chest != null && !ChestId.IsMatch(treasure.Chest)
                || string.IsNullOrEmpty(treasure.Recorder) || treasure.Recorder.Length > 20
                || item.Count != 1 || item.Item != null || item.Tracking != null))
                throw new InvalidDataException("Invalid treasure discovery receipt.");
        }

        /// <summary>
        /// Needs a non-null Treasure, so call it only on validated treasure events; world 5, owner
        /// 0, Meadows, interval 3 gives "5:0:Meadows:3".
        /// </summary>
        internal static string TreasureIdentity(ItemActivityEvent item) =>
            item.World + ":" + item.Treasure.Owner + ":" + item.Treasure.Biome + ":" + item.Treasure.Interval;

        internal static void ValidateIdentity(ItemActivityEvent item, long world, long character)
        {
            Validate(item);
            if (item.World != world || item.Character != character) throw new InvalidDataException("Item activity event belongs to another world or character.");
        }
    }

    internal sealed class ItemActivityJournal
    {
        private readonly string directory;
        /// <summary>
        /// Maps a "yyyy-MM-dd" day to the "account:id" keys already in that day's file; Append
        /// keeps only today and yesterday here.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> days = new Dictionary<string, HashSet<string>>();
        internal ItemActivityJournal(string directory) { this.directory = directory; }

        /// <summary>
        /// Loads a day's keys the first time they are asked for. Bytes after the last newline are a
        /// partial record: they are copied to a side file named with a timestamp and a GUID, and
        /// the journal is cut back to its complete lines. With no newline at all, LastIndexOf gives
        /// -1, so complete is 0 and the whole content is moved aside.
        /// </summary>
        private HashSet<string> Day(string day)
        {
            if (days.TryGetValue(day, out HashSet<string> ids)) return ids;
            ids = new HashSet<string>();
            string path = Path.Combine(directory, day + ".jsonl");
            if (File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                int complete = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                if (complete != bytes.Length)
                {
                    File.WriteAllBytes(path + ".incomplete-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                        + "-" + Guid.NewGuid().ToString("N"), bytes);
                    WholeFile.Replace(path, bytes.Take(complete).ToArray(), true);
                }
                foreach (string line in Encoding.UTF8.GetString(bytes, 0, complete).Split('\n'))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var record = JsonConvert.DeserializeObject<ItemActivityRecord>(line);
                    // A malformed complete line throws before the day is cached, so the next call
                    // reads the file again.
                    if (record?.Event == null || record.Version != 1 || string.IsNullOrEmpty(record.Account)) throw new InvalidDataException("Invalid item activity journal record.");
                    ids.Add(record.Account + ":" + record.Event.Id);
                }
            }
            days[day] = ids;
            return ids;
        }

        /// <summary>
        /// Events are filed under the day in now, not their own At time. Checking yesterday's keys
        /// as well stops a retry just after midnight from writing an event twice. Returns how many
        /// events were written, or 0 if every one was a duplicate.
        /// </summary>
        internal int Append(string account, string player, IEnumerable<ItemActivityEvent> items, DateTime now)
        {
            string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string yesterday = now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (string day in days.Keys.Where(day => day != today && day != yesterday).ToList()) days.Remove(day);
            HashSet<string> todayIds = Day(today), yesterdayIds = Day(yesterday), accepted = new HashSet<string>();
            StringBuilder text = new StringBuilder();
            bool treasure = false;
            foreach (ItemActivityEvent item in items)
            {
                // Validation happens before any write, so one bad event leaves the file untouched
                // for the whole batch.
                ItemActivityRules.Validate(item);
                string key = account + ":" + item.Id;
                // The accepted set also drops a repeated id within the same batch.
                if (todayIds.Contains(key) || yesterdayIds.Contains(key) || !accepted.Add(key)) continue;
                treasure |= item.Action == "treasure";
                text.Append(JsonConvert.SerializeObject(new ItemActivityRecord
                {
                    Account = account, Player = player,
                    Received = now.ToString("O", CultureInfo.InvariantCulture), Event = item
                })).Append('\n');
            }
            if (accepted.Count == 0) return 0;
            Directory.CreateDirectory(directory);
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            using (FileStream stream = new FileStream(Path.Combine(directory, today + ".jsonl"), FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) asks the OS to write its buffers to disk, and it only does so when
                // the batch holds a treasure event.
                stream.Flush(treasure);
            }
            // Keys are recorded only after the write returns, so if the write throws, the same
            // batch can be retried.
            todayIds.UnionWith(accepted);
            return accepted.Count;
        }
    }

    /// <summary>
    /// Add refuses new events once Pending reaches Capacity. Changed starts true, so the first
    /// check after loading asks for a save.
    /// </summary>
    internal sealed class ItemActivityOutbox
    {
        internal readonly int Capacity;
        internal List<ItemActivityEvent> Pending { get; private set; }
        internal int Lost { get; private set; }
        internal bool Changed { get; private set; } = true;
        /// <summary>
        /// Set to the path the bad file was moved to, or null when loading succeeded or there was
        /// no file.
        /// </summary>
        internal string Unreadable { get; }
        internal ItemActivityOutbox(string path, int capacity)
        {
            Capacity = capacity;
            Pending = new List<ItemActivityEvent>();
            if (!File.Exists(path)) return;
            try
            {
                // Events loaded from disk are not trimmed to Capacity. Every one is checked before
                // AddRange, so a file is taken in full or not at all.
                List<ItemActivityEvent> items = JsonConvert.DeserializeObject<List<ItemActivityEvent>>(File.ReadAllText(path))
                    ?? throw new InvalidDataException("Empty item activity outbox.");
                foreach (ItemActivityEvent item in items) ItemActivityRules.Validate(item);
                Pending.AddRange(items);
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is JsonException)
            {
                Unreadable = path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                // A file that can't be read is renamed, so Pending starts empty and a later save
                // does not overwrite it.
                File.Move(path, Unreadable);
            }
        }

        internal bool Add(ItemActivityEvent item)
        {
            ItemActivityRules.Validate(item);
            // When full, the newest event is dropped and counted, not the oldest; TakeLost reads
            // that count and resets it to 0.
            if (Pending.Count >= Capacity) { Lost++; return false; }
            Pending.Add(item);
            Changed = true;
            return true;
        }
        internal int TakeLost() { int lost = Lost; Lost = 0; return lost; }
        /// <summary>
        /// Returns a snapshot and clears Changed, so the static Save can write it away from the
        /// instance. Any Add or Acknowledge after that sets Changed again.
        /// </summary>
        internal List<ItemActivityEvent> Copy() { Changed = false; return new List<ItemActivityEvent>(Pending); }
        internal static void Save(string path, List<ItemActivityEvent> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WholeFile.Replace(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(items)), false);
        }
        /// <summary>
        /// Ids that are not pending are ignored, and Changed is set only if something was removed.
        /// </summary>
        internal void Acknowledge(IEnumerable<string> ids)
        {
            HashSet<string> accepted = new HashSet<string>(ids);
            Changed |= Pending.RemoveAll(item => accepted.Contains(item.Id)) > 0;
        }
    }

    internal sealed class TreasureReceipts
    {
        private readonly string path;
        /// <summary>
        /// Set before the write and cleared only if Replace returns, so it stays true after a
        /// failed save.
        /// </summary>
        internal bool Unsaved { get; private set; }
        internal string Unreadable { get; }
        internal List<ItemActivityEvent> Pending { get; } = new List<ItemActivityEvent>();

        internal TreasureReceipts(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            try
            {
                List<ItemActivityEvent> items = JsonConvert.DeserializeObject<List<ItemActivityEvent>>(File.ReadAllText(path))
                    ?? throw new InvalidDataException("Empty treasure receipts.");
                foreach (ItemActivityEvent item in items)
                {
                    // The null-conditional also rejects null entries in the list.
                    if (item?.Action != "treasure") throw new InvalidDataException("Not a treasure receipt.");
                    ItemActivityRules.Validate(item);
                }
                Pending.AddRange(items);
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is JsonException)
            {
                Unreadable = path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                File.Move(path, Unreadable);
            }
        }

        internal bool Add(ItemActivityEvent item)
        {
            ItemActivityRules.Validate(item);
            if (item.Action != "treasure") throw new InvalidDataException("Not a treasure receipt.");
            string identity = ItemActivityRules.TreasureIdentity(item);
            // Duplicates are matched by treasure identity, not by event id, so a second receipt
            // for the same treasure under a new id is refused.
            if (Pending.Any(pending => ItemActivityRules.TreasureIdentity(pending) == identity)) return false;
            Pending.Add(item);
            // If Save throws, the receipt stays in Pending and Unsaved stays true.
            Save();
            return true;
        }
        internal int Acknowledge(IEnumerable<string> ids)
        {
            HashSet<string> accepted = new HashSet<string>(ids);
            int removed = Pending.RemoveAll(item => accepted.Contains(item.Id));
            if (removed > 0) Save();
            return removed;
        }

        internal void Save()
        {
            Unsaved = true;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WholeFile.Replace(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Pending)), true);
            Unsaved = false;
        }
    }

    /// <summary>
    /// The first call creates the file. Later calls for the same world return the stored record,
    /// keeping its original Activated time and recorder, and a different world throws.
    /// </summary>
    internal sealed class TreasureRecordingStart
    {
        internal const string FileName = "treasure-recording.json";
        public int Schema = 1;
        public long World;
        public string WorldName;
        public string Activated;
        public string Recorder;

        internal static TreasureRecordingStart Record(string directory, long world, string worldName, string recorder, DateTime now)
        {
            string path = Path.Combine(directory, FileName);
            if (File.Exists(path))
            {
                // Malformed JSON surfaces as a JsonException, not as InvalidDataException.
                TreasureRecordingStart existing = JsonConvert.DeserializeObject<TreasureRecordingStart>(File.ReadAllText(path));
                if (existing == null || existing.Schema != 1 || existing.World != world || string.IsNullOrEmpty(existing.Activated))
                    throw new InvalidDataException("The treasure recording start belongs to another world or is invalid.");
                return existing;
            }
            TreasureRecordingStart start = new TreasureRecordingStart
            {
                World = world, WorldName = worldName, Recorder = recorder,
                Activated = now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            };
            Directory.CreateDirectory(directory);
            WholeFile.Replace(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(start)), true);
            return start;
        }
    }

    // Preserve the in-session order while keeping queue work away from the Unity frame.
    internal sealed class ItemActivityWriter
    {
        /// <summary>
        /// Bounded queue, drained by one thread, so jobs run one at a time in the order they were
        /// posted.
        /// </summary>
        private readonly BlockingCollection<Action> work;
        private readonly ConcurrentQueue<Exception> errors = new ConcurrentQueue<Exception>();
        internal ItemActivityWriter(int capacity)
        {
            work = new BlockingCollection<Action>(capacity);
            new Thread(() =>
            {
                foreach (Action job in work.GetConsumingEnumerable())
                {
                    // A failing job is recorded and the loop carries on with the next job;
                    // TakeError hands these exceptions to the caller one at a time.
                    try { job(); }
                    catch (Exception exception) { errors.Enqueue(exception); }
                }
            }) { IsBackground = true, Name = "Item activity writer" }.Start();
        }
        /// <summary>
        /// TryAdd without a timeout returns false at once when the queue is full, so the posting
        /// thread never blocks.
        /// </summary>
        internal bool Post(Action job) => work.TryAdd(job);
        internal bool TakeError(out Exception error) => errors.TryDequeue(out error);
    }
}
