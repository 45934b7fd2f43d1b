/*
 * Before a dedicated server opens, a request file triggers a repair of enchanted items whose
 * affixes the progression rules refuse. Planning reads every character save and every persistent
 * world object's saved byte arrays and texts, finds each item's enchantment string by its byte
 * offsets and rolls replacements into a Pass. An apply then writes the new character files, sets
 * the new world arrays and saves the world. It then plans again over the result and compares
 * counts and the kept-data digest before writing a JSON report. The Pass is the only state a run
 * shares, and Initialize must set the logger and patch before OpenServer runs.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace EpicLootProgressionFix;

// On a dedicated server that finds a migration request, every affix the progression rules refuse is replaced by
// a fresh roll (LootRoller.RollEffect) in the character saves and the world's saved objects, before the server
// opens. A dry run only reports what would change; an apply writes the saves and verifies them by planning again
// and comparing what the repair must not touch.
internal static class EnchantmentMigration
{
    /// <summary>
    /// Set only by Initialize; Run logs through it, so Initialize must have run before any
    /// OpenServer call that finds a request.
    /// </summary>
    private static ManualLogSource log;

    /// <summary>
    /// The custom data key under which an item's enchantment JSON is saved; its UTF-8 bytes are
    /// what Occurrences counts to spot enchanted data inside raw bytes.
    /// </summary>
    private const string ItemDataKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

    /// <summary>
    /// The presence of this file alone starts a run, and Run deletes it only when the request
    /// completes, so an unfinished request runs again at the next server start.
    /// </summary>
    internal static string RequestPath => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "enchantment-migration", "request.json");

    // Runs before ZNet.OpenServer, so the repair happens before any player can connect; the server stays closed
    // while the request does not complete.
    internal static void Initialize(Harmony harmony, ManualLogSource logger)
    {
        log = logger;
        // A Harmony prefix that returns false skips the original method, which is how a failed run
        // keeps OpenServer from running.
        harmony.Patch(AccessTools.Method(typeof(ZNet), "OpenServer"), prefix: new HarmonyMethod(typeof(EnchantmentMigration), nameof(Open)));
    }

    /// <summary>
    /// Short-circuits: a non-dedicated server or a missing request opens normally at once;
    /// otherwise Run's result decides whether OpenServer proceeds.
    /// </summary>
    private static bool Open(ZNet __instance)
    {
        return !__instance.IsDedicated() || !File.Exists(RequestPath) || Run();
    }

    /// <summary>
    /// Returns true only when the request completes and its report is written. A dry run with
    /// blockers still completes, but an apply with blockers writes nothing and keeps the server
    /// closed.
    /// </summary>
    private static bool Run()
    {
        JObject report = new JObject { ["started"] = DateTime.UtcNow.ToString("o") };
        // Stays null if the request cannot be read or names no report; the report step then fails,
        // so Run returns false.
        string reportPath = null;
        Stopwatch watch = Stopwatch.StartNew();
        bool ready;
        try
        {
            // A missing or malformed request throws here and is reported as failed by the catch
            // below.
            JObject request = JObject.Parse(File.ReadAllText(RequestPath));
            string mode = (string)request["mode"];
            reportPath = (string)request["report"];
            if ((mode != "dry-run" && mode != "apply") || string.IsNullOrEmpty(reportPath) || !Path.IsPathRooted(reportPath))
                throw new InvalidDataException("The request needs the mode dry-run or apply and an absolute report path.");
            report["mode"] = mode;
            // The world is recorded before the world check, so a report for a mismatched request
            // still names this server's world.
            report["world"] = ZNet.instance.GetWorldName();
            // A request without a world field is accepted for any world.
            if (request["world"] != null && (string)request["world"] != ZNet.instance.GetWorldName())
                throw new InvalidDataException($"The request is for the world {request["world"]}.");
            if (!Plugin.Ready)
                throw new InvalidOperationException("The gameplay patches did not load, so dead affixes cannot be recognized.");

            // Planning writes nothing: it only collects new file bytes per character save and new
            // byte arrays per world field.
            Pass plan = Plan();
            Describe(report, plan, "before");
            // Any blocker stops an apply before the first write, so a save is never partly
            // repaired.
            if (mode == "dry-run" || plan.Blockers.Count > 0)
            {
                report["status"] = plan.Blockers.Count > 0 ? "blocked" : "planned";
                // A blocked dry run still counts as done and removes the request; a blocked apply
                // leaves the request in place.
                ready = mode == "dry-run";
            }
            else
            {
                // These save checks matter only when world records change; an apply that touches
                // only character files skips them.
                if (plan.World.Count > 0 && (ZNet.m_loadError || ZoneSystem.instance.SkipSaving() || DungeonDB.instance.SkipSaving() || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.BackupsUnavailable)))
                    throw new InvalidOperationException("The world cannot be saved now, so nothing was changed.");
                foreach ((string path, byte[] data) in plan.Characters)
                {
                    // The new bytes go to a side file that File.Replace swaps in, so a failed
                    // write leaves the original save untouched.
                    string scratch = path + ".migrating";
                    File.WriteAllBytes(scratch, data);
                    File.Replace(scratch, path, null);
                }
                // Set changes the object's field in memory only; the change reaches disk through
                // the save below.
                foreach ((ZDO data, int key, byte[] value) in plan.World)
                    data.Set(key, value);
                if (plan.World.Count > 0)
                {
                    // Comparing the save number before and after shows whether the save really
                    // ran; an unchanged number fails the run.
                    uint before = SaveSystem.GetSaveNumber();
                    ZNet.instance.Save(true, false, false);
                    if (SaveSystem.GetSaveNumber() == before)
                        throw new IOException("The world save did not complete.");
                }
                // A second, independent plan over the written state serves as the verification.
                Pass after = Plan();
                Describe(report, after, "after");
                List<string> faults = new List<string>();
                // After a complete repair a new plan must find nothing left to change.
                if (after.Characters.Count + after.World.Count > 0)
                    faults.Add($"{after.Characters.Count + after.World.Count} saves still have dead affixes");
                if (after.Blockers.Count > 0)
                    faults.Add($"{after.Blockers.Count} problems after the repair");
                // A repair only rewrites affixes, so the number of enchanted items seen must be
                // the same before and after.
                if (after.Enchanted != plan.Enchanted)
                    faults.Add($"the enchanted item count changed from {plan.Enchanted} to {after.Enchanted}");
                // Kept maps each item location to its socket data, or to the whole data for runes
                // and shardstones, so any change to these or to where items sit changes the
                // digest.
                if (Digest(after.Kept) != Digest(plan.Kept))
                    faults.Add("sockets, runes or shardstones changed");
                if (faults.Count > 0)
                    throw new InvalidDataException("The repair did not verify: " + string.Join("; ", faults) + ".");
                report["status"] = "applied";
                ready = true;
            }
            if (ready)
                File.Delete(RequestPath);
        }
        catch (Exception exception)
        {
            // Any exception, including a failed verification, becomes a failed status with its
            // full text.
            report["status"] = "failed";
            report["error"] = exception.ToString();
            ready = false;
        }
        report["seconds"] = Math.Round(watch.Elapsed.TotalSeconds, 1);
        report["finished"] = DateTime.UtcNow.ToString("o");
        // When the run fails before planning there is no "before" object, and the null-conditional
        // chain makes both counts 0.
        log.LogInfo($"Enchantment migration {report["mode"]}: {report["status"]}, {report["before"]?["repairs"]?.Count() ?? 0} dead affixes, " +
            $"{report["before"]?["blockers"]?.Count() ?? 0} problems, {report["seconds"]} s. Report: {reportPath}");
        if (!ready)
            log.LogError("The server stays closed to players until the enchantment migration request completes: " +
                (report["error"] ?? report["status"])?.ToString());
        try
        {
            if (reportPath == null)
                throw new InvalidDataException("The request names no report.");
            Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
            // The report goes to a side file first; File.Replace needs an existing destination, so
            // a first report is moved into place instead.
            File.WriteAllText(reportPath + ".tmp", report.ToString(Newtonsoft.Json.Formatting.Indented) + "\n");
            if (File.Exists(reportPath))
                File.Replace(reportPath + ".tmp", reportPath, null);
            else
                File.Move(reportPath + ".tmp", reportPath);
        }
        catch (Exception exception)
        {
            log.LogError("The enchantment migration report could not be written: " + exception.Message);
            // Even a successful run keeps the server closed when its report cannot be written.
            return false;
        }
        return ready;
    }

    /// <summary>
    /// Stores a snapshot of a pass under "before" or "after"; the counts describe what that pass
    /// found or would change.
    /// </summary>
    private static void Describe(JObject report, Pass pass, string name)
    {
        report[name] = new JObject
        {
            ["character_saves"] = pass.CharacterSaves,
            ["items"] = pass.Items,
            ["enchanted"] = pass.Enchanted,
            ["inactive_records"] = pass.Inactive,
            ["unused_copies"] = pass.UnusedCopies,
            ["changed_characters"] = pass.Characters.Count,
            ["changed_world_records"] = pass.World.Count,
            ["kept_digest"] = Digest(pass.Kept),
            ["repairs"] = pass.Repairs,
            ["blockers"] = pass.Blockers,
            ["unloadable"] = pass.Unloadable
        };
    }

    /// <summary>
    /// Every call starts a fresh Pass, so the before and after counts never mix.
    /// </summary>
    private static Pass Plan()
    {
        Pass pass = new Pass();
        PlanCharacters(pass);
        PlanWorld(pass);
        return pass;
    }

    private static void PlanCharacters(Pass pass)
    {
        // This blocker stops every apply, even one that would change only world records.
        if (!Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.servercharacters"))
        {
            pass.Block("characters", "without ServerCharacters the character saves are not on this server");
            return;
        }
        // Ordinal order keeps item locations and the kept digest stable between the two passes.
        foreach (string file in Directory.GetFiles(SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local)).OrderBy(path => path, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(file);
            // Only names with at least two underscores that end in .fch and are not backups count,
            // so "a_b_c.fch" is read and "a_b.fch" is skipped.
            if (name.Split('_').Length < 3 || !name.EndsWith(".fch", StringComparison.Ordinal) || name.Contains("_backup_")) continue;
            pass.CharacterSaves++;
            // Only I/O, format and argument errors block a single save; any other exception
            // escapes to Run and fails the whole run.
            try { PlanCharacter(pass, file, name); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException)
            { pass.Block($"character {name}", exception.Message); }
        }
    }

    /// <summary>
    /// Reads the private byte array that a loaded profile keeps as its character data;
    /// PlanCharacter compares it with the file's own bytes.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerProfile, byte[]> ProfileData = AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");

    // The file is a 4-byte length and the data, then a 4-byte length and the SHA-512 hash of the data.
    private static void PlanCharacter(Pass pass, string path, string name)
    {
        // The file's raw bytes are read as well, so the container can be checked against what the
        // game loaded and rebuilt byte for byte.
        byte[] container = File.ReadAllBytes(path);
        // The profile name is the file name without its ".fch".
        PlayerProfile profile = new PlayerProfile(name.Substring(0, name.Length - 4), FileHelpers.FileSource.Local);
        if (!profile.Load()) throw new InvalidDataException("the game cannot load it");
        byte[] raw = ProfileData(profile) ?? throw new InvalidDataException("it holds no character");
        // Example: a data length of 1000 and a 64-byte hash need a file of exactly 1072 bytes (4 +
        // 1000 + 4 + 64), and the data must have room for a flag byte and a length before the
        // character data.
        int length = BitConverter.ToInt32(container, 0);
        if (length < raw.Length + 5 || container.Length < 8 + length || container.Length != 8 + length + BitConverter.ToInt32(container, 4 + length))
            throw new InvalidDataException("its file layout is not the game's");
        byte[] data = new byte[length];
        Array.Copy(container, 4, data, 0, length);
        using (SHA512 sha = SHA512.Create())
            if (!sha.ComputeHash(data).SequenceEqual(container.Skip(8 + length)))
                throw new InvalidDataException("its hash does not match its data");
        // The character data must be the last bytes of the data block, right after a byte 1 and
        // its own 4-byte length.
        int start = length - raw.Length;
        if (data[start - 5] != 1 || BitConverter.ToInt32(data, start - 4) != raw.Length || !data.Skip(start).SequenceEqual(raw))
            throw new InvalidDataException("its character data is not where the game keeps it");
        string location = $"character {name}";
        (List<Saved> inventory, List<(string key, string text, int value, int end)> texts) = ReadCharacter(raw);
        // The edits cover the enchantment strings of inventory items whose affixes were rerolled.
        List<(int start, int end, byte[] data)> edits = RepairItems(pass, $"{location} inventory", inventory, item => item.Prefab);
        // Counts inventory items that carry the enchantment key; the check below compares this
        // with every occurrence of the key in the character data.
        int held = inventory.Count(item => item.Start >= 0);
        // Recall Recovery keeps its weapons as a base64 inventory package in the character's custom data; the
        // repaired package replaces the stored string, length prefix included.
        foreach ((string key, string text, int value, int end) in texts)
        {
            // Other custom data fields are only searched, as plain text and as base64, for
            // enchanted data.
            if (key != "valheim.epiclootprogressionfix.recall-recovery")
            {
                if (Holds(text)) pass.Block(location, $"its custom data {key} holds enchanted items in a format this repair does not know");
                continue;
            }
            byte[] recall;
            try { recall = Convert.FromBase64String(text); }
            catch (FormatException) { pass.Block(location, "its recalling weapons are unreadable"); continue; }
            // The decoded weapons must parse as an inventory, be consumed exactly, and hold as
            // many key occurrences as enchanted items.
            ZPackage package = new ZPackage(recall);
            List<Saved> kinds = ReadInventory(package);
            if (kinds == null || package.GetPos() != recall.Length || Occurrences(recall) != kinds.Count(item => item.Start >= 0))
            {
                pass.Block(location, "its recalling weapons are unreadable");
                continue;
            }
            List<(int start, int end, byte[] data)> changes = RepairItems(pass, $"{location} recalling weapons", kinds, item => item.Prefab);
            // The edit spans the whole stored value from its length prefix to its end, and Encoded
            // writes a new prefix for the re-encoded text.
            if (changes.Count > 0) edits.Add((value, end, Encoded(Convert.ToBase64String(Splice(recall, changes)))));
        }
        // Enchanted items anywhere else in the character's data block the repair.
        if (Occurrences(raw) != held)
            pass.Block(location, "it holds enchanted items outside its inventory in a format this repair does not know");
        // A character without edits keeps its file as it is and is not listed among the changed
        // characters.
        if (edits.Count == 0) return;
        // Everything the repair does not touch is copied as it was, so the file changes only where the
        // enchantments were.
        byte[] modified = Splice(raw, edits);
        // The rebuilt block keeps every byte before the length field, including the byte 1, then
        // writes the new length and the spliced data.
        using (MemoryStream stream = new MemoryStream())
        {
            stream.Write(data, 0, start - 4);
            stream.Write(BitConverter.GetBytes(modified.Length), 0, 4);
            stream.Write(modified, 0, modified.Length);
            byte[] payload = stream.ToArray();
            byte[] hash;
            using (SHA512 sha = SHA512.Create()) hash = sha.ComputeHash(payload);
            using MemoryStream file = new MemoryStream();
            // The same container as the original: payload length, payload, hash length (64 for
            // SHA-512), hash.
            file.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            file.Write(payload, 0, payload.Length);
            file.Write(BitConverter.GetBytes(hash.Length), 0, 4);
            file.Write(hash, 0, hash.Length);
            // Only the planned bytes are kept here; Run writes them during an apply.
            pass.Characters.Add((path, file.ToArray()));
        }
    }

    // Walks character data of version 33 or 34 field by field, keeping the inventory and the custom text fields
    // with the position of each stored value; version 34 ends with two more maps of int pairs.
    private static (List<Saved> inventory, List<(string key, string text, int value, int end)> texts) ReadCharacter(byte[] data)
    {
        // The fields are read in a fixed order; any layout mismatch surfaces as an exception or as
        // the end-position check below.
        ZPackage package = new ZPackage(data);
        int version = package.ReadInt();
        // Versions 33 and 34 are the only ones read; any other version blocks the save.
        if (version != 33 && version != 34) throw new InvalidDataException($"its character data version {version} is older than the game's last two");
        // These values are only skipped so the reader reaches the inventory.
        for (int index = 0; index < 4; index++) package.ReadSingle();
        package.ReadString();
        package.ReadSingle();
        // ReadInventory returns null for versions below 108, which blocks the save.
        List<Saved> inventory = ReadInventory(package) ?? throw new InvalidDataException("its inventory uses a format from before the current one");
        // Skips a count-prefixed list of strings.
        void Strings() { for (int count = package.ReadInt(); count > 0; count--) package.ReadString(); }
        Strings();
        for (int count = package.ReadInt(); count > 0; count--) { package.ReadString(); package.ReadInt(); }
        // Five more string lists are skipped the same way.
        for (int index = 0; index < 5; index++) Strings();
        for (int count = package.ReadInt(); count > 0; count--) { package.ReadString(); package.ReadString(); }
        package.ReadString();
        package.ReadString();
        package.ReadVector3();
        package.ReadVector3();
        package.ReadInt();
        for (int count = package.ReadInt(); count > 0; count--) { package.ReadString(); package.ReadSingle(); }
        // This value decides the entry layout below: from 2 on, each entry carries a third float.
        int tamings = package.ReadInt();
        for (int count = package.ReadInt(); count > 0; count--) { package.ReadInt(); package.ReadSingle(); if (tamings >= 2) package.ReadSingle(); }
        List<(string key, string text, int value, int end)> texts = new List<(string, string, int, int)>();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            string key = package.ReadString();
            // The value offset is taken before the string's length prefix, so replacing [value,
            // end) also replaces the prefix.
            int valueStart = package.GetPos();
            texts.Add((key, package.ReadString(), valueStart, package.GetPos()));
        }
        package.ReadSingle();
        package.ReadSingle();
        package.ReadSingle();
        package.ReadByteArray();
        // Only version 34 adds the two trailing maps.
        if (version >= 34)
            for (int pair = 0; pair < 2; pair++)
                for (int count = package.ReadInt(); count > 0; count--) { package.ReadInt(); package.ReadInt(); }
        // Ending exactly at the last byte proves every field was walked, so the recorded offsets
        // can be trusted.
        if (package.GetPos() != data.Length) throw new InvalidDataException("its character data does not end with its last field");
        return (inventory, texts);
    }

    // The value a profile's custom data holds under a key, or null when the profile holds no character data.
    internal static string SavedCharacterValue(PlayerProfile profile, string key)
    {
        // Parses the whole character data with ReadCharacter, so data that ReadCharacter rejects
        // throws rather than returning null.
        byte[] raw = ProfileData(profile);
        if (raw == null) return null;
        (_, List<(string key, string text, int value, int end)> texts) = ReadCharacter(raw);
        // A missing key yields the default tuple, whose text is null.
        return texts.FirstOrDefault(field => field.key == key).text;
    }

    // Every persistent world object with saved byte arrays or texts, in a stable order.
    private static void PlanWorld(Pass pass)
    {
        // These buffers are reused for every object; GetData refills them for each id.
        FastIterableKeyValues<int, float> floats = default;
        FastIterableKeyValues<int, Vector3> vectors = default;
        FastIterableKeyValues<int, Quaternion> rotations = default;
        FastIterableKeyValues<int, int> ints = default;
        FastIterableKeyValues<int, long> longs = default;
        FastIterableKeyValues<int, string> texts = default;
        FastIterableKeyValues<int, byte[]> records = default;
        ZDOConnection connection = default;
        // The ids come from the private static dictionaries of saved arrays and texts, merged
        // without duplicates and ordered by user and id so that both passes visit objects alike.
        foreach (ZDOID id in new HashSet<ZDOID>(SavedArrays.Keys.Cast<ZDOID>().Concat(SavedTexts.Keys.Cast<ZDOID>())).OrderBy(id => id.UserID).ThenBy(id => id.ID))
        {
            ZDO data = ZDOMan.instance.GetZDO(id);
            // Objects that are gone or not persistent are skipped, even if extra data remains
            // under their id.
            if (data == null || !data.Persistent) continue;
            ZDOExtraData.GetData(id, ref floats, ref vectors, ref rotations, ref ints, ref longs, ref texts, ref records, ref connection);
            // The location names the prefab, or its hash when no prefab is found, plus the
            // position rounded to whole units.
            string location = $"world object {id} ({ZNetScene.instance.GetPrefab(data.GetPrefab())?.name ?? data.GetPrefab().ToString()} at {data.GetPosition().ToString("F0")})";
            for (int index = 0; index < records.Count; index++) PlanRecord(pass, data, location, records[index].Key, records[index].Value);
            // Texts under data_N and data__N for each of the object's data entries are counted as unused copies.
            HashSet<int> mirrors = new HashSet<int>(Enumerable.Range(0, Math.Max(0, data.GetInt(ZDOVars.s_dataCount, 0)))
                .SelectMany(index => new[] { ("data_" + index).GetStableHashCode(), ("data__" + index).GetStableHashCode() }));
            for (int index = 0; index < texts.Count; index++)
            {
                KeyValuePair<int, string> text = texts[index];
                if (!Holds(text.Value)) continue;
                // A matching mirror text is only counted; any other enchanted text blocks the
                // repair.
                if (mirrors.Contains(text.Key)) pass.UnusedCopies++;
                else pass.Block(location, "a text field holds enchanted items in a format this repair does not know");
            }
        }
    }

    // Reads a container's items, an armour stand's extra slots, a stand position's item or an item's own data;
    // enchanted data in any other field blocks the repair.
    private static void PlanRecord(Pass pass, ZDO data, string location, int key, byte[] value)
    {
        // Null and empty arrays hold nothing and are skipped without counting.
        if (value == null || value.Length == 0) return;
        // Index 0 of the extra keys is the utility slot, and any higher index is a trinket slot.
        int position = Array.IndexOf(ArmorStandStorage.ExtraKeys, key);
        // Only container items, item data, stand positions and extra stand slots are parsed; every
        // other field is only searched.
        if (key != ZDOVars.s_items && key != ZDOVars.s_itemData && !StandPositions.ContainsKey(key) && position < 0)
        {
            if (Occurrences(value) > 0) pass.Block(location, "a field holds enchanted items in a format this repair does not know");
            return;
        }
        string noun;
        List<Saved> saved;
        Func<Saved, int> prefab = item => item.Prefab;
        // Only the stand-position and item-data branch can mark a record as having no item
        // mounted.
        bool mounted = true;
        ZPackage package = new ZPackage(value);
        try
        {
            if (key == ZDOVars.s_items)
            {
                noun = "container";
                saved = ReadInventory(package);
            }
            else if (position >= 0)
            {
                // A format byte, the item's prefab name, then the item itself.
                noun = position == 0 ? "stand utility" : "stand trinket";
                if (package.ReadByte() != 1) throw new InvalidDataException("unknown stand record format");
                int hash = package.ReadString().GetStableHashCode();
                int type = package.ReadByte();
                saved = new List<Saved> { ReadItem(package, type) };
                // The stand record's stored prefab name decides the prefab, whatever the item
                // itself holds.
                prefab = _ => hash;
            }
            else
            {
                // The prefab comes from the item itself when saved, otherwise from the stand position's item key,
                // the object's own prefab or its item field.
                int slot = key == ZDOVars.s_itemData ? -1 : StandPositions[key];
                // Example: the key "3_itemData" gives slot 3 and the prefab from that position's
                // item key; the item-data key gives -1 and the object's own prefab when it is an
                // item, otherwise its item field.
                int named = slot >= 0 ? data.GetInt(ArmorStandStorage.ItemKey(slot), 0)
                    : ObjectDB.instance.GetItemPrefab(data.GetPrefab()) != null ? data.GetPrefab()
                    : data.GetInt(ZDOVars.s_item, 0);
                noun = slot >= 0 ? $"armor stand position {slot}" : "item";
                // A zero prefab means no item is mounted, so its enchanted data is counted as
                // inactive.
                mounted = named != 0;
                // The leading byte is passed to ReadItem as its version, which decides whether a
                // trailing byte is read.
                int type = package.ReadByte();
                saved = new List<Saved> { ReadItem(package, type) };
                prefab = item => item.Prefab != 0 ? item.Prefab : named;
            }
            // The record must be consumed exactly, or the offsets inside it cannot be trusted.
            if (saved == null || package.GetPos() != value.Length) throw new InvalidDataException($"unreadable {noun}");
        }
        catch (Exception exception) when (exception is EndOfStreamException or InvalidDataException)
        {
            // An unreadable record blocks only if it contains enchanted data; otherwise it is
            // ignored.
            if (Occurrences(value) > 0) pass.Block(location, exception.Message);
            return;
        }
        // Every key occurrence in the record must belong to a parsed item, or the record is
        // blocked.
        if (Occurrences(value) != saved.Count(item => item.Start >= 0))
        { pass.Block(location, $"the {noun} holds enchanted data outside its items"); return; }
        // A record with no item mounted is only counted.
        if (!mounted)
        { pass.Inactive += saved.Count(item => item.Start >= 0); return; }
        List<(int start, int end, byte[] data)> edits = RepairItems(pass, $"{location} {noun}", saved, prefab);
        // The World entry keeps the complete new array for this field.
        if (edits.Count > 0) pass.World.Add((data, key, Splice(value, edits)));
    }

    /// <summary>
    /// Reads an inventory version, then a 16-bit item count and that many items.
    /// </summary>
    private static List<Saved> ReadInventory(ZPackage package)
    {
        int version = package.ReadInt();
        // Inventories older than version 108 are not read.
        if (version < 108) return null;
        List<Saved> items = new List<Saved>();
        for (int count = package.ReadUShort(); count > 0; count--) items.Add(ReadItem(package, version));
        return items;
    }

    /// <summary>
    /// Walks one item and keeps only its quality, its prefab hash and the offsets of its
    /// enchantment value; Start stays -1 when the item has none.
    /// </summary>
    private static Saved ReadItem(ZPackage package, int version)
    {
        Saved item = new Saved();
        package.ReadInt();
        package.ReadByte();
        package.ReadByte();
        package.ReadByte();
        // Each flag bit marks an optional field that follows in this order.
        byte flags = package.ReadByte();
        if ((flags & 4) != 0) item.Quality = package.ReadUShort();
        if ((flags & 8) != 0) package.ReadUShort();
        if ((flags & 16) != 0) package.ReadInt();
        if ((flags & 32) != 0) { package.ReadLong(); package.ReadString(); }
        // Without flag bit 64 the prefab stays 0 and the caller's prefab function supplies one.
        if ((flags & 64) != 0) item.Prefab = package.ReadInt();
        for (int count = (flags & 128) != 0 ? package.ReadNumItems() : 0; count > 0; count--)
        {
            string key = package.ReadString();
            // The start is taken before the string's length prefix, so [Start, End) covers the
            // whole stored string.
            int valueStart = package.GetPos();
            string value = package.ReadString();
            // If the key appears twice, the last value and offsets win.
            if (key == ItemDataKey) { item.Magic = value; item.Start = valueStart; item.End = package.GetPos(); }
        }
        // Versions 107 and 109 or later end with one more byte.
        if (version >= 109 || version == 107) package.ReadByte();
        return item;
    }

    /// <summary>
    /// Counts every item, enchanted or not, and returns offset edits for each item whose
    /// enchantment string was rerolled.
    /// </summary>
    private static List<(int start, int end, byte[] data)> RepairItems(Pass pass, string location, List<Saved> items, Func<Saved, int> prefab)
    {
        List<(int, int, byte[])> edits = new List<(int, int, byte[])>();
        for (int index = 0; index < items.Count; index++)
        {
            pass.Items++;
            Saved item = items[index];
            // Empty data and the literal text "null" are skipped without counting as enchanted.
            if (item.Start < 0 || string.IsNullOrEmpty(item.Magic) || item.Magic == "null") continue;
            string repaired = Repair(pass, $"{location} item {index}", prefab(item), item.Quality, item.Magic);
            // Encoded adds the length prefix that the replaced range included.
            if (repaired != null) edits.Add((item.Start, item.End, Encoded(repaired)));
        }
        return edits;
    }

    /// <summary>
    /// Returns the repaired JSON, or null when nothing changes, the prefab is unknown or a blocker
    /// was recorded.
    /// </summary>
    private static string Repair(Pass pass, string location, int prefabHash, int quality, string json)
    {
        // The count rises before any early return, so unloadable, rune and blocked items are all
        // counted.
        pass.Enchanted++;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        // An unknown prefab is listed as unloadable, which does not stop an apply.
        if (prefab == null) { pass.Unloadable.Add($"{location}: prefab {prefabHash}"); return null; }
        location += $" {prefab.name}";
        JObject payload;
        try { payload = RuneStacks.ReadPayload(json, true); }
        catch (Newtonsoft.Json.JsonException exception) { pass.Block(location, "unreadable enchantment data: " + exception.Message); return null; }
        ItemDrop.ItemData item = Item(prefab, quality, json);
        // Runes and shardstones are not repaired; their data is kept for the verification digest as it is.
        if (RuneStacks.IsRune(item) || Shards.IsShard(item))
        {
            // Runes and shardstones keep their whole data in the digest, so any change to it fails
            // verification.
            pass.Kept[location] = json;
            return null;
        }
        // Other items keep only their socket JSON, or an empty string when they have none.
        pass.Kept[location] = payload["Sockets"]?.ToString(Newtonsoft.Json.Formatting.None) ?? "";
        MagicItem magic = item.GetMagicItem();
        if (magic == null) { pass.Block(location, "EpicLoot cannot read its enchantment data"); return null; }
        // The JSON effect array and EpicLoot's parsed effects must line up slot for slot, or edits
        // could land in the wrong slot.
        if (payload["Effects"] is not JArray arraysByEffect || arraysByEffect.Count != magic.Effects.Count)
        { pass.Block(location, "its affixes are unreadable"); return null; }
        List<(int slot, string reason)> dead = new List<(int, string)>();
        for (int slot = 0; slot < magic.Effects.Count; slot++)
        {
            string reason = EnchantmentApplicability.DeadReason(item, magic, magic.Effects[slot].EffectType);
            if (reason != null) dead.Add((slot, reason));
        }
        if (dead.Count == 0) return null;
        // Each dead affix is replaced by a roll over the effects still available to its slot that conflict with
        // none of the others, seeded per item so the dry run and the repair pick the same; the previous random
        // state is restored afterwards.
        List<JObject> details = new List<JObject>();
        UnityEngine.Random.State outside = UnityEngine.Random.state;
        // The seed depends only on the prefab name and the original JSON, so the same save always
        // rolls the same replacements.
        UnityEngine.Random.InitState(Seed(prefab.name, json));
        try
        {
            foreach ((int slot, string reason) in dead)
            {
                MagicItemEffect old = magic.Effects[slot];
                // Conflicts are checked against the other slots and the socketed effects; because
                // the loop writes replacements into magic, later dead slots also see earlier
                // replacements.
                List<MagicItemEffect> beside = magic.Effects.Where((effect, index) => index != slot)
                    .Concat(magic.Sockets.Where(socket => socket?.Effect != null).Select(socket => socket.Effect)).ToList();
                // The dead effect type itself is excluded, so a slot never rolls the type it had.
                List<MagicItemEffectDefinition> choice = MagicItemEffectDefinitions.GetAvailableEffects(item, magic, slot, true, false, false)
                    .Where(definition => definition.Type != old.EffectType && SocketConflicts.Conflict(definition.Type, beside) == null).ToList();
                // Returning here still runs the finally, which restores the random state.
                if (choice.Count == 0) { pass.Block(location, $"no effect can replace the dead {old.EffectType} in slot {slot}"); return null; }
                // Picks a definition by its selection weight, then rolls a value for it at the
                // item's rarity.
                MagicItemEffect effect = LootRoller.RollEffect(
                    new WeightedRandomCollection<MagicItemEffectDefinition>(choice, definition => definition.SelectionWeight, false).Roll(),
                    magic.Rarity, null, 1);
                magic.Effects[slot] = effect;
                // The JSON array is updated in step with the parsed effects, so the two stay
                // aligned.
                arraysByEffect[slot] = JObject.Parse(RuneExtractionPower.Serialize(effect));
                details.Add(new JObject
                {
                    ["location"] = location, ["slot"] = slot,
                    ["dead"] = old.EffectType, ["dead_value"] = old.EffectValue, ["reason"] = reason,
                    ["new"] = effect.EffectType, ["new_value"] = effect.EffectValue
                });
            }
        }
        finally { UnityEngine.Random.state = outside; }
        // The whole arrangement is checked again after all replacements, and any slot still
        // refused blocks the item.
        for (int slot = 0; slot < magic.Effects.Count; slot++)
        {
            string stillDead = EnchantmentApplicability.DeadReason(item, magic, magic.Effects[slot].EffectType);
            if (stillDead != null)
            { pass.Block(location, $"no complete valid arrangement: {magic.Effects[slot].EffectType} in slot {slot} stays dead: {stillDead}"); return null; }
        }
        // Augment and temper marks that point at a replaced slot are removed.
        HashSet<int> repaired = new HashSet<int>(dead.Select(slot => slot.slot));
        // Marks that are parsed as integers and point at a replaced slot are removed; marks for
        // untouched slots stay.
        foreach (string list in new[] { "AugmentedEffectIndices", "TemperedEffectIndices" })
            if (payload[list] is JArray indexes)
                foreach (JToken mark in indexes.Where(mark => repaired.Contains(int.Parse(mark.ToString()))).ToList()) mark.Remove();
        // The single augmented index is reset to -1 when it pointed at a replaced slot.
        if (payload["AugmentedEffectIndex"] is JToken augmented && repaired.Contains(int.Parse(augmented.ToString())))
            payload["AugmentedEffectIndex"] = -1;
        string repairedJson = payload.ToString(Newtonsoft.Json.Formatting.None);
        // The repaired JSON is read back through a fresh item rather than trusting the edited
        // objects.
        MagicItem after = Item(prefab, quality, repairedJson).GetMagicItem();
        // The repaired data must read back with the planned effects and unchanged sockets.
        if (after == null || !after.Effects.Select(effect => (effect.EffectType, effect.EffectValue)).SequenceEqual(magic.Effects.Select(effect => (effect.EffectType, effect.EffectValue)))
            || !JToken.DeepEquals(RuneStacks.ReadPayload(json, true)["Sockets"], payload["Sockets"]))
        { pass.Block(location, "the repaired data does not read back as planned"); return null; }
        // Details are added only once the item passes every check, so the report lists only
        // repairs that would be written.
        foreach (JObject detail in details) pass.Repairs.Add(detail);
        return repairedJson;
    }

    // A copy of the prefab's item at the given quality, carrying the enchantment data.
    private static ItemDrop.ItemData Item(GameObject prefab, int quality, string json)
    {
        // The prefab's item data is cloned so that setting quality and custom data leaves the
        // prefab itself unchanged.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = quality;
        // The custom data holds only the enchantment key, so the copy carries no other saved
        // fields.
        item.m_customData = new Dictionary<string, string> { [ItemDataKey] = json };
        return item;
    }

    private static int Seed(string prefab, string json)
    {
        using SHA256 sha = SHA256.Create();
        // The first four bytes of the SHA-256 hash become the seed.
        return BitConverter.ToInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(prefab + "\n" + json)), 0);
    }

    /// <summary>
    /// Kept is sorted ordinally, so equal contents always give the same lines and the same
    /// lowercase hex digest.
    /// </summary>
    private static string Digest(SortedDictionary<string, string> kept)
    {
        using SHA256 sha = SHA256.Create();
        StringBuilder lines = new StringBuilder();
        foreach (KeyValuePair<string, string> pair in kept) lines.Append(pair.Key).Append('\t').Append(pair.Value).Append('\n');
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(lines.ToString()))).Replace("-", "").ToLowerInvariant();
    }

    private static readonly byte[] KeyBytes = Encoding.UTF8.GetBytes(ItemDataKey);

    /// <summary>
    /// The private static dictionaries are keyed by object id, which is why their keys are cast to
    /// ZDOID.
    /// </summary>
    private static readonly IDictionary SavedArrays = (IDictionary)AccessTools.Field(typeof(ZDOExtraData), "s_byteArrays").GetValue(null);
    private static readonly IDictionary SavedTexts = (IDictionary)AccessTools.Field(typeof(ZDOExtraData), "s_strings").GetValue(null);
    /// <summary>
    /// Maps the hashes of "0_itemData" to "63_itemData" to the position numbers 0 to 63.
    /// </summary>
    private static readonly Dictionary<int, int> StandPositions = Enumerable.Range(0, 64)
        .ToDictionary(position => (position + "_itemData").GetStableHashCode(), position => position);

    private static bool Holds(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        if (text.Contains(ItemDataKey)) return true;
        // Text that may be base64 is decoded and searched as well.
        if (text.Length < 16 || text.Length % 4 != 0) return false;
        try { return Occurrences(Convert.FromBase64String(text)) > 0; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Finds each candidate start by the key's first byte and compares the rest, stopping once
    /// fewer bytes than the key remain.
    /// </summary>
    private static int Occurrences(byte[] data)
    {
        int count = 0;
        for (int start = Array.IndexOf(data, KeyBytes[0]); start >= 0 && start <= data.Length - KeyBytes.Length; start = Array.IndexOf(data, KeyBytes[0], start + 1))
        {
            int index = 1;
            while (index < KeyBytes.Length && data[start + index] == KeyBytes[index]) index++;
            if (index == KeyBytes.Length) count++;
        }
        return count;
    }

    /// <summary>
    /// Writes the string the way ZPackage.ReadString reads it, length prefix first.
    /// </summary>
    private static byte[] Encoded(string value)
    {
        ZPackage package = new ZPackage();
        package.Write(value);
        return package.GetArray();
    }

    /// <summary>
    /// Edits are applied in start order and must not overlap. Example: 10 bytes with the edit (2,
    /// 5, four bytes) become bytes 0 to 1, the four new bytes, then bytes 5 to 9, giving 11 bytes.
    /// </summary>
    private static byte[] Splice(byte[] data, List<(int start, int end, byte[] data)> edits)
    {
        using MemoryStream stream = new MemoryStream();
        int position = 0;
        foreach ((int start, int end, byte[] replacement) in edits.OrderBy(edit => edit.start))
        {
            stream.Write(data, position, start - position);
            stream.Write(replacement, 0, replacement.Length);
            position = end;
        }
        stream.Write(data, position, data.Length - position);
        return stream.ToArray();
    }

    /// <summary>
    /// Collects everything one planning pass finds; Run compares two of these to verify an apply.
    /// </summary>
    private sealed class Pass
    {
        internal int CharacterSaves, Items, Enchanted, Inactive, UnusedCopies;
        internal void Block(string location, string problem) => Blockers.Add($"{location}: {problem}");
        internal readonly JArray Repairs = new JArray();
        internal readonly JArray Blockers = new JArray();
        internal readonly JArray Unloadable = new JArray();
        /// <summary>
        /// Each entry holds the complete new file for one character save.
        /// </summary>
        internal readonly List<(string path, byte[] data)> Characters = new List<(string, byte[])>();
        internal readonly List<(ZDO zdo, int key, byte[] data)> World = new List<(ZDO, int, byte[])>();
        /// <summary>
        /// Ordinal sorting makes the digest independent of the order in which items were visited.
        /// </summary>
        internal readonly SortedDictionary<string, string> Kept = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Offsets are positions in the buffer the item was read from, and Start -1 marks an item with
    /// no enchantment data.
    /// </summary>
    private sealed class Saved
    {
        internal int Prefab, End;
        internal string Magic;
        internal int Quality = 1, Start = -1;
    }
}
