/*
 * Paces each cooking station's UpdateCooking to at most one run per RunSeconds, and lets the
 * cooking step run only when Step asks for it on the owner. On every run, Evaluate applies the
 * rate limit. Advance then compares the ZDO's start time and a paused flag with whether the
 * station is lit now, and restarts the clock, pauses it or steps. During a step after burnout,
 * crediting makes IsFireLit report lit and GetDeltaTime return only the time up to the last lit
 * moment. Per-station State lives in a weak table, and Initialize must run to install the patches.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // Paces cooking station updates on the owner, and credits only the time the station was lit.
  internal static class CookingProgress
  {
    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> View =
        AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
    private static readonly System.Func<CookingStation, bool> IsFireLit =
        AccessTools.MethodDelegate<System.Func<CookingStation, bool>>(
            AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    private static readonly System.Func<CookingStation, bool> HaveUncookedItem =
        AccessTools.MethodDelegate<System.Func<CookingStation, bool>>(
            AccessTools.Method(typeof(CookingStation), "HaveUncookedItem"));
    private static readonly System.Func<CookingStation, string, CookingStation.ItemConversion> Conversion =
        AccessTools.MethodDelegate<System.Func<CookingStation, string, CookingStation.ItemConversion>>(
            AccessTools.Method(typeof(CookingStation), "GetItemConversion"));
    private static readonly System.Action<CookingStation> UpdateCooking =
        AccessTools.MethodDelegate<System.Action<CookingStation>>(
            AccessTools.Method(typeof(CookingStation), "UpdateCooking"));

    /// <summary>
    /// Seen marks an owner run since this client last was not owner. WasLit and LitAt hold the last
    /// lit observation. Elapsed is lit time not yet stepped, used for display, and LastRun is the
    /// rate-limit clock.
    /// </summary>
    private sealed class State { public bool Seen, WasLit; public long LitAt; public float Elapsed; public double LastRun; }
    /// <summary>
    /// The weak table keeps no station alive after nothing else references it.
    /// </summary>
    private static readonly ConditionalWeakTable<CookingStation, State> States = new ConditionalWeakTable<CookingStation, State>();

    /// <summary>
    /// Stored in the station's ZDO under the stable hash of this key.
    /// </summary>
    internal const string PausedKey = "valheim.epiclootprogressionfix.cooking-paused";
    private static readonly int PausedHash = StringExtensionMethods.GetStableHashCode(PausedKey);

    private const float CheckpointSeconds = 5f;        // least lit time before a step is due
    private const float RunSeconds = 1f;               // the vanilla cadence, and the rate limit

    internal static void Initialize(IntegrationPatches harmony)
    {
      var harmony_type = typeof(CookingProgress);
      // UpdateCooking gets the rate limit before it, rescheduling after it, and an owner check
      // that passes only inside Step.
      harmony.Patch(AccessTools.Method(typeof(CookingStation), "UpdateCooking"),
          prefix: new HarmonyMethod(harmony_type, nameof(Evaluate)),
          postfix: new HarmonyMethod(harmony_type, nameof(ScheduleNext)),
          transpiler: new HarmonyMethod(harmony_type, nameof(StepOnRequest)));
      harmony.Patch(AccessTools.Method(typeof(CookingStation), "Awake"),
          postfix: new HarmonyMethod(harmony_type, nameof(ReplaceTimer)));
      harmony.Patch(AccessTools.Method(typeof(CookingStation), "IsFireLit"),
          prefix: new HarmonyMethod(harmony_type, nameof(StillLit)));
      harmony.Patch(AccessTools.Method(typeof(CookingStation), "GetDeltaTime"),
          prefix: new HarmonyMethod(harmony_type, nameof(CreditLitTime)));
      harmony.Patch(AccessTools.Method(typeof(CookingStation), "RPC_AddItem"),
          prefix: new HarmonyMethod(harmony_type, nameof(RecordBeforeAdding)));
    }

    // Restart a running vanilla timer at once, so the paced schedule takes over.
    private static void ReplaceTimer(CookingStation __instance)
    {
      // Only a timer that is already running is replaced, and the immediate call then chains
      // itself through ScheduleNext.
      if (!__instance.IsInvoking("UpdateCooking")) return;
      __instance.CancelInvoke("UpdateCooking");
      __instance.Invoke("UpdateCooking", 0f);
    }

    private static void ScheduleNext(CookingStation __instance, bool __runOriginal)
    {
      // Skipped runs have already rescheduled themselves in Evaluate, and runs inside Step are not
      // timer runs, so neither of them schedules another.
      if (__runOriginal && !stepping && __instance && View(__instance) && View(__instance).IsValid())
        __instance.Invoke("UpdateCooking", RunSeconds);
    }

    private static bool Lit(CookingStation station)
    {
      bool lit = false;
      // fireStation is cleared first so StillLit does not answer from an old cache. The result is
      // then cached for IsFireLit calls later in the same frame.
      if (station.m_requireFire)
      {
        fireStation = null;
        lit = IsFireLit(station);
        fireStation = station; fireFrame = Time.frameCount; fireLit = lit;
      }
      // The station also counts as lit when it has fuel and either burns fuel while empty or holds
      // an uncooked item.
      return lit || (station.m_useFuel && Fuel(station) > 0f && (station.m_useFueldWhileEmpty || HaveUncookedItem(station)));
    }

    private static float Fuel(CookingStation station) => View(station).GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    private static bool Evaluate(CookingStation __instance)
    {
      var view = View(__instance);
      if (stepping || !view || !view.IsValid()) return true;   // vanilla's own guards

      var state = States.GetOrCreateValue(__instance);
      var now = Time.timeAsDouble;
      double since = now - state.LastRun;
      // The first run always proceeds, because LastRun starts at zero. A run less than a second
      // after the last is deferred by the remainder plus a millisecond, so a run 0.4 s later
      // retries in 0.601 s.
      if (state.LastRun > 0 && since < RunSeconds)
      {
        __instance.Invoke("UpdateCooking", (float)(RunSeconds - since) + 0.001f);
        return false;
      }
      state.LastRun = now;

      Advance(__instance, view, state);
      // Returning true lets the original run with its owner check replaced by StepRequested, which
      // is false outside Step.
      return true;
    }

    // Track lit time from the saved start, and step the station when it is due.
    private static void Advance(CookingStation __instance, ZNetView view, State state)
    {
      var zdo = view.GetZDO();
      long now = ZNet.instance.GetTime().Ticks;
      long saved = zdo.GetLong(ZDOVars.s_startTime, 0);
      bool lit = Lit(__instance);
      bool paused = zdo.GetBool(PausedHash, false);
      // Ticks are 100 ns, so dividing by 1e7 gives seconds; a start 10 s ago is 1e8 ticks and
      // gives 10.
      float resumeAfter = saved == 0 ? 0f : System.Math.Max(0f, (float)((now - saved) / 1e7));

      // Elapsed counts only while the station is lit and not paused.
      state.Elapsed = lit && !paused ? resumeAfter : 0f;
      // Non-owners still compute Elapsed for Displayed, but clear Seen so a later ownership counts
      // as a first run.
      if (!view.IsOwner()) { state.Seen = false; return; }

      bool first = !state.Seen;
      state.Seen = true;
      // Going dark pauses the clock once. After a lit run, Step credits time up to LitAt; with no
      // lit run seen, the start is only reset to now.
      if (!lit)
      {
        if (!paused)
        {
          if (!first && state.WasLit) Step(__instance, state.LitAt);   // a real burnout earns its full wait
          else zdo.Set(ZDOVars.s_startTime, now);
          zdo.Set(PausedHash, true);
        }
        state.WasLit = false; state.Elapsed = 0f;
      }
      else
      {
        state.WasLit = true; state.LitAt = now;
        // A relight or a missing start restarts the clock at now, so time spent dark is not
        // cooked.
        if (paused || saved == 0)
        {
          zdo.Set(ZDOVars.s_startTime, now);   // lit transition
          if (paused) zdo.Set(PausedHash, false);
          state.Elapsed = 0f;
        }
        else if (first || Due(__instance, zdo, resumeAfter))
        {
          // A new owner steps at once to bank the time since the saved start; otherwise Due
          // decides.
          Step(__instance, 0);
          state.Elapsed = 0f;
        }
      }
    }

    private static bool Due(CookingStation station, ZDO zdo, float elapsed)
    {
      bool moving = false;
      // A fuel step is due when the burn would empty the fuel or cross a whole unit. Fuel 3.2 at 5
      // s per fuel with 2 s elapsed leaves 2.8, and ceil 3 below ceil 4 is due, while 0.5 s leaves
      // 3.1 and is not.
      if (station.m_useFuel && station.m_secPerFuel > 0)
      {
        var fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        float remaining = fuel - elapsed / station.m_secPerFuel;
        if (remaining <= 0 || Mathf.Ceil(remaining) < Mathf.Ceil(fuel)) return true;
        moving = true;
      }
      for (int i = 0; i < station.m_slots.Length; i++)
      {
        var (item, target, status) = Keys(i);
        string name = zdo.GetString(item, "");
        int state = zdo.GetInt(status, 0);
        // Empty slots and slots with status 2 do not count.
        if (name == "" || state == 2) continue;
        var conversion = Conversion(station, name);
        // A slot with no conversion makes a step due at once.
        if (conversion == null) return true;
        float next = zdo.GetFloat(target, 0f) + elapsed;
        // A step is due when the lit time would pass the cook time for status 0, or twice the cook
        // time on an overcooking station.
        if ((station.m_canOvercookItems && next > conversion.m_cookTime * 2) ||
            (state == 0 && next > conversion.m_cookTime)) return true;
        if (state == 0 || station.m_canOvercookItems) moving = true;
      }
      // Otherwise a step waits for CheckpointSeconds of lit time, and only while fuel or a slot is
      // progressing; cook time 25, recorded 10 and elapsed 6 is due.
      return moving && elapsed >= CheckpointSeconds;
    }

    // The slot's shown cook time adds the lit time not yet stepped in.
    internal static float Displayed(CookingStation station, int slot, float recorded)
    {
      // Returns the recorded time unless this client has positive unstepped lit time for the
      // station.
      if (!station || !States.TryGetValue(station, out var state) || state.Elapsed <= 0) return recorded;
      var view = View(station);
      if (!view || !view.IsValid()) return recorded;
      var status = view.GetZDO().GetInt(Keys(slot).Status, 0);
      // Only status 0 slots, and status 1 slots on overcooking stations, advance; recorded 12 with
      // Elapsed 3 shows 15.
      if (status != 0 && !(status == 1 && station.m_canOvercookItems)) return recorded;
      return recorded + state.Elapsed;
    }

    // Slot keys, hashed once and cached.
    private static readonly List<(int Item, int Target, int Status)> SlotKeys = new List<(int, int, int)>();
    private static (int Item, int Target, int Status) Keys(int slot)
    {
      // Grows the cache up to the requested slot, so each index is hashed only once.
      while (SlotKeys.Count <= slot)
      {
        int i = SlotKeys.Count;
        SlotKeys.Add((StringExtensionMethods.GetStableHashCode("slot" + i), StringExtensionMethods.GetStableHashCode("slot" + i),
            StringExtensionMethods.GetStableHashCode("slotstatus" + i)));
      }
      return SlotKeys[slot];
    }

    private static IEnumerable<CodeInstruction> StepOnRequest(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.ReplaceOwnerCheck(instructions, typeof(CookingStation),
            AccessTools.Method(typeof(CookingProgress), nameof(StepRequested)), false);

    private static bool StepRequested(ZNetView view) => stepping && view.IsOwner();
    /// <summary>
    /// Set only inside Step. It blocks nested steps and makes Evaluate and ScheduleNext stand
    /// aside.
    /// </summary>
    private static bool stepping;
    private static bool crediting;
    private static long creditUntil;

    /// <summary>
    /// The per-frame cache filled by Lit; -1 matches no frame until the first lookup.
    /// </summary>
    private static int fireFrame = -1;
    private static CookingStation fireStation;
    private static bool fireLit;

    private static bool StillLit(CookingStation __instance, ref bool __result)
    {
      // While crediting, the station counts as lit so the step cooks the credited time.
      if (crediting) { __result = true; return false; }
      if (fireStation == __instance && fireFrame == Time.frameCount) { __result = fireLit; return false; }
      return true;
    }

    // While crediting, hand the cook functions the lit time up to the burnout.
    private static bool CreditLitTime(CookingStation __instance, ref float __result)
    {
      if (!crediting) return true;
      var zdo = View(__instance).GetZDO();
      // The delta runs from the saved start to creditUntil, not to now, and the start moves to
      // now. A start at 100 s with last lit at 130 s credits 30 s, and a missing start gives zero.
      long before = zdo.GetLong(ZDOVars.s_startTime, creditUntil);
      zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
      __result = System.Math.Max(0f, (float)((creditUntil - before) / 1e7));
      return false;
    }

    // Step a lit station before an item is added, so its progress is banked first.
    private static void RecordBeforeAdding(CookingStation __instance)
    {
      var view = View(__instance);
      // Only an unpaused, lit station on its owner has progress to bank.
      if (!view || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetBool(PausedHash, false) || !Lit(__instance)) return;
      Step(__instance, 0);
      if (States.TryGetValue(__instance, out var state)) state.Elapsed = 0;
    }

    private static void Step(CookingStation station, long litUntil)
    {
      if (stepping) return;
      // A nonzero litUntil means burnout crediting, and the finally block clears every flag even
      // if the step throws.
      stepping = true; crediting = litUntil != 0; creditUntil = litUntil;
      try { UpdateCooking(station); }
      finally { stepping = false; crediting = false; creditUntil = 0; }
    }
  }
}
