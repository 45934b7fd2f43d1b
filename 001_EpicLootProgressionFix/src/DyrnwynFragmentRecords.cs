/*
 * Tracks, for each sword fragment, the accounts credited with it and the deliveries still waiting,
 * each mapping an account to a nonzero player id. Reserve followed by Finish with the same player
 * id moves an account from waiting to credited. Serialize and Parse round-trip this state as JSON.
 * FromJournal rebuilds the credited sets from a journal of one JSON event per line, crediting only
 * the earliest qualifying pickup of each fragment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EpicLootProgressionFix {
internal sealed class DyrnwynFragmentRecords {
    internal const string Tip = "DyrnwynTipFragment";
    internal const string Blade = "DyrnwynBladeFragment";
    internal const string Hilt = "DyrnwynHiltFragment";
    internal static readonly string[] Fragments = { Tip, Blade, Hilt };
    /// <summary>
    /// Ordinal sorted sets keep the serialized account arrays in a stable order.
    /// </summary>
    private readonly Dictionary<string, SortedSet<string>> taken = Fragments.ToDictionary(
        fragment => fragment, _ => new SortedSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, long>> pending = Fragments.ToDictionary(
        fragment => fragment, _ => new Dictionary<string, long>(StringComparer.Ordinal), StringComparer.Ordinal);

    private sealed class Saved {
      [JsonProperty(Required = Required.Always)]
      public int Version = 1;
      [JsonProperty(Required = Required.Always)]
      public Dictionary<string, string[]> Taken = new();
      public Dictionary<string, Dictionary<string, long>> Pending = new();
    }

    /// <summary>
    /// Returns 0 when no delivery waits; because Reserve refuses player 0, zero always means none.
    /// </summary>
    internal long Recipient(string fragment, string account) =>
        pending[fragment].TryGetValue(Valid(account), out long player) ? player : 0L;

    internal void Reserve(string fragment, string account, long player) {
      // Has validates the fragment and the account first; a second reservation for the same
      // account makes Dictionary.Add throw.
      if (player == 0L || Has(fragment, account)) throw new InvalidOperationException("Invalid pending fragment delivery.");
      pending[fragment].Add(account, player);
    }

    internal bool Finish(string fragment, string account, long player) {
      // The delivery is removed before crediting; the result is false if the account was already
      // credited.
      if (player == 0L || Recipient(fragment, account) != player) return false;
      pending[fragment].Remove(account);
      return Add(fragment, account);
    }

    internal bool Has(string fragment, string account) => Accounts(fragment).Contains(Valid(account));
    internal bool Add(string fragment, string account) => Accounts(fragment).Add(Valid(account));
    internal int Count(string fragment) => Accounts(fragment).Count;
    private SortedSet<string> Accounts(string fragment) {
      if (fragment == null || !taken.TryGetValue(fragment, out SortedSet<string> accounts)) {
        throw new ArgumentException("Not a Dyrnwyn fragment: " + fragment);
      }
      return accounts;
    }

    private static string Valid(string account) {
      // Accounts must be non-blank and at most 128 characters.
      if (!string.IsNullOrWhiteSpace(account) && account.Length <= 128) return account;
      throw new ArgumentException("Invalid account.");
    }

    internal string Serialize() => JsonConvert.SerializeObject(new Saved {
      Pending = pending,
      Taken = taken.ToDictionary(entry => entry.Key, entry => entry.Value.ToArray(), StringComparer.Ordinal)
    }, Formatting.Indented);

    /// <summary>
    /// A missing Version or Taken makes the deserializer throw because they are required. Taken is
    /// loaded before Pending, so a waiting delivery for an already credited account fails in
    /// Reserve. Duplicate accounts in an array collapse into the set.
    /// </summary>
    internal static DyrnwynFragmentRecords Parse(string json) {
      var saved = JsonConvert.DeserializeObject<Saved>(json);
      if (saved == null || saved.Version != 1 || saved.Taken == null ||
          saved.Taken.Keys.Any(key => !Fragments.Contains(key))) {
        throw new FormatException("Invalid Dyrnwyn fragment records.");
      }
      var records = new DyrnwynFragmentRecords();
      foreach (var entry in saved.Taken) {
        foreach (string account in entry.Value ?? throw new FormatException("Invalid Dyrnwyn fragment records.")) records.Add(entry.Key, account);
      }
      foreach (var fragment in saved.Pending ?? throw new FormatException("Invalid pending fragment deliveries.")) {
        if (!Fragments.Contains(fragment.Key) || fragment.Value == null) throw new FormatException("Invalid pending fragment deliveries.");
        foreach (var delivery in fragment.Value) records.Reserve(fragment.Key, delivery.Key, delivery.Value);
      }
      return records;
    }

    internal static DyrnwynFragmentRecords FromJournal(IEnumerable<string> lines, out int unreadable) {
      unreadable = 0;
      // Keeps only one account per fragment: the earliest valid pickup seen so far.
      var earliest = new Dictionary<string, (DateTime At, string Account)>(StringComparer.Ordinal);
      foreach (string line in lines) {
        if (string.IsNullOrWhiteSpace(line)) continue;
        try {
          // Leaves At as a raw string so it is parsed below with the invariant culture and its own
          // time zone kind.
          var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None };
          var entry = JObject.Load(reader);
          var record = entry["Event"] as JObject;
          string item = (string)record?["Item"];
          string origin = (string)record?["Origin"];
          string account = (string)entry["Account"];
          // Counts only version 1 pickups of a known fragment by a non-blank account, with an
          // origin beginning "creature " for the hilt and "harvest " for the tip and blade.
          if ((int?)entry["Version"] != 1 ||
              (string)record?["Action"] != "pickup" || !Fragments.Contains(item) ||
              string.IsNullOrWhiteSpace(account) || origin == null ||
              !origin.StartsWith(item == Hilt ? "creature " : "harvest ", StringComparison.Ordinal)) continue;
          var at = DateTime.Parse((string)record["At"], CultureInfo.InvariantCulture,
              DateTimeStyles.RoundtripKind).ToUniversalTime();
          // Only a strictly earlier time replaces the stored pickup, so when two lines share a
          // time the first one read wins.
          if (!earliest.TryGetValue(item, out var current) || at < current.At) earliest[item] = (at, account);
        } catch (Exception exception) when (exception is JsonException || exception is FormatException ||
            exception is InvalidCastException || exception is ArgumentException) {
          unreadable++;
        }
      }
      var records = new DyrnwynFragmentRecords();
      // The rebuilt records have no waiting deliveries; each fragment has at most one credited
      // account.
      foreach (var fragment in earliest) records.Add(fragment.Key, fragment.Value.Account);
      return records;
    }
  }
}
