/*
 * Speeds up and smooths the night skip after sleeping, and keeps world systems in step with the
 * time that passes during it. On the server, a skip prefix replaces the game's time skip with a
 * short hold and a timed ramp of network time. While the player sleeps, the shown day fraction
 * follows the clock and fires the day triggers it passes, spawn systems are re-checked at
 * intervals and smelters replay long gaps in slices. Getting up is delayed until the lie-down
 * animation ends, and the fade and sleep-text timings are shortened. Two small patch classes
 * change another plugin's lowercase comparisons and keep favourite items out of the stash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>
/// Harmony callbacks and the static state they share across one sleep, from SleepStart through
/// SleepStop to the end of the wake-up fade; LeaveWorld resets it all when the session shuts down.
/// </summary>
internal static class FastSleep
{
    internal const float FadeSeconds = .5f;
    /// <summary>
    /// Largest span of game time a smelter is stepped through in one run; longer gaps are split
    /// into slices this long or shorter.
    /// </summary>
    private static readonly TimeSpan SliceTicks = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Grace window around the night in game time: smelter start times up to this long before
    /// sleeping still count, and so do updates up to this long after waking.
    /// </summary>
    private static readonly TimeSpan RunningTicks = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Real seconds the sky holds still after the skip starts, before game time begins to move.
    /// </summary>
    private const double HoldSeconds = .5;
    /// <summary>
    /// Real seconds the ramp from the starting time to the target time takes once the hold is over.
    /// </summary>
    private const double SkipSeconds = 1.5;
    private const float ScreenBlackSeconds = .6f;

    private const float ZzzHideSeconds = 1f;
    private const float ZzzFadeSeconds = .4f;
    private static readonly AccessTools.FieldRef<EnvMan, bool> Skipping = AccessTools.FieldRefAccess<EnvMan, bool>("m_skipTime");
    private static readonly AccessTools.FieldRef<EnvMan, double> SkipTarget = AccessTools.FieldRefAccess<EnvMan, double>("m_skipToTime");
    private static readonly AccessTools.FieldRef<EnvMan, float> SmoothDayFraction = AccessTools.FieldRefAccess<EnvMan, float>("m_smoothDayFraction");
    private static readonly Func<EnvMan, float, float> RescaleDayFraction = AccessTools.MethodDelegate<Func<EnvMan, float, float>>(AccessTools.Method(typeof(EnvMan), "RescaleDayFraction"));
    private static readonly Action<Game> UpdateSleeping = AccessTools.MethodDelegate<Action<Game>>(AccessTools.Method(typeof(Game), "UpdateSleeping"));
    private static readonly AccessTools.FieldRef<Game, bool> Sleeping = AccessTools.FieldRefAccess<Game, bool>("m_sleeping");
    private static readonly Action<ZNet> SendNetTime = AccessTools.MethodDelegate<Action<ZNet>>(AccessTools.Method(typeof(ZNet), "SendNetTime"));
    private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
    private static readonly Action<Smelter> StepSmelter = AccessTools.MethodDelegate<Action<Smelter>>(AccessTools.Method(typeof(Smelter), "UpdateSmelter"));
    private static readonly AccessTools.FieldRef<List<SpawnSystem>> SpawnSystems = AccessTools.StaticFieldRefAccess<List<SpawnSystem>>(AccessTools.Field(typeof(SpawnSystem), "m_instances"));
    private static readonly Action<SpawnSystem> CheckSpawns = AccessTools.MethodDelegate<Action<SpawnSystem>>(AccessTools.Method(typeof(SpawnSystem), "UpdateSpawning"));
    /// <summary>
    /// Game time in ticks of each spawn system's last check while asleep; only systems listed here
    /// are re-checked during the night.
    /// </summary>
    private static readonly Dictionary<SpawnSystem, long> SpawnsChecked = [];
    private static readonly List<SpawnSystem> SpawnsDue = [];
    /// <summary>
    /// NaN until a skip is recorded; NaN never equals a target, so the first Skip call always
    /// restarts the timing.
    /// </summary>
    private static double skipTo = double.NaN;
    /// <summary>
    /// long.MaxValue means no night has been recorded, and SteppedThroughNight returns false while
    /// it stays so.
    /// </summary>
    private static long nightStarted = long.MaxValue;
    private static long nightEnded = long.MaxValue;
    /// <summary>
    /// Game-time ticks between spawn checks, set to a tenth of the time left until morning; 0 turns
    /// the checks off.
    /// </summary>
    private static long spawnSlice;
    private static long skipStarted;
    private static double skipFrom;
    private static bool asleep;
    /// <summary>
    /// True from getting up until the wake-up fade ends, so Fade keeps the short fade duration the
    /// whole time.
    /// </summary>
    private static bool waking;
    /// <summary>
    /// Re-entrancy guard: SliceNight calls UpdateSmelter, which runs this prefix again, and the
    /// inner call must let the original run.
    /// </summary>
    private static bool slicing;
    private static readonly AccessTools.FieldRef<Player, float> CoverPercentage = AccessTools.FieldRefAccess<Player, float>("m_coverPercentage");
    private static readonly AccessTools.FieldRef<Player, bool> UnderRoof = AccessTools.FieldRefAccess<Player, bool>("m_underRoof");
    private static readonly AccessTools.FieldRef<Player, int> ComfortLevel = AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");
    /// <summary>
    /// Half-width of the day-fraction window passed to UpdateTriggers around each trigger point.
    /// </summary>
    private const float TriggerMargin = .0001f;
    /// <summary>
    /// Forward gaps of this size or more are not animated by FollowClock, which leaves the shown
    /// fraction unchanged.
    /// </summary>
    private const float LargestNight = .9f;
    private const float LyingDownLimit = 3f;

    /// <summary>
    /// Local player whose wake-up is held back while the lie-down animation plays; null when no
    /// wake-up is held.
    /// </summary>
    private static Player lyingDown;
    private static float lyingDownSince;

    private static readonly float[] DayTriggers = [.25f, .75f];
    private static readonly Func<EnvMan, BiomeSector> CurrentBiome = AccessTools.MethodDelegate<Func<EnvMan, BiomeSector>>(AccessTools.Method(typeof(EnvMan), "GetBiome"));
    private static readonly Action<EnvMan, float, float, Heightmap.Biome, float> DayTriggered = AccessTools.MethodDelegate<Action<EnvMan, float, float, Heightmap.Biome, float>>(AccessTools.Method(typeof(EnvMan), "UpdateTriggers"));
    private static readonly AccessTools.FieldRef<Character, Animator> Animator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

    internal static void Initialize(IntegrationPatches patches)
    {
        patches.Patch(AccessTools.Method(typeof(EnvMan), "SkipToMorning"), postfix: new(typeof(FastSleep), nameof(SkipStarted)));
        patches.Patch(AccessTools.Method(typeof(EnvMan), "UpdateTimeSkip"), new(typeof(FastSleep), nameof(Skip)));
        patches.Patch(AccessTools.Method(typeof(EnvMan), "FixedUpdate"), new(typeof(FastSleep), nameof(FollowNight)));
        patches.Patch(AccessTools.Method(typeof(Game), "SleepStart"), postfix: new(typeof(FastSleep), nameof(Slept)));
        patches.Patch(AccessTools.Method(typeof(Game), "SleepStop"), new(typeof(FastSleep), nameof(Waking)), new(typeof(FastSleep), nameof(Woke)), new(typeof(FastSleep), nameof(WakeLyingDown)));
        patches.Patch(AccessTools.Method(typeof(Hud), nameof(Hud.GetFadeDuration)), postfix: new(typeof(FastSleep), nameof(Fade)));
        patches.Patch(AccessTools.Method(typeof(Hud), "UpdateBlackScreen"), postfix: new(typeof(FastSleep), nameof(ScreenUpdated)));
        patches.Patch(AccessTools.Method(typeof(SleepText), "OnEnable"), postfix: new(typeof(FastSleep), nameof(SleepScreen)));
        patches.Patch(AccessTools.Method(typeof(SleepText), nameof(SleepText.HideZZZ)), new(typeof(FastSleep), nameof(HideZzz)));
        patches.Patch(AccessTools.Method(typeof(SleepText), nameof(SleepText.ShowDreamText)), postfix: new(typeof(FastSleep), nameof(NoDreamText)));
        patches.Patch(AccessTools.Method(typeof(Smelter), "UpdateSmelter"), new HarmonyMethod(typeof(FastSleep), nameof(SliceNight)) { priority = Priority.First });
        patches.Patch(AccessTools.Method(typeof(SpawnSystem), "UpdateSpawning"), postfix: new(typeof(FastSleep), nameof(SpawnsWereChecked)));
        patches.Patch(AccessTools.Method(typeof(ZNet), "Update"), postfix: new(typeof(FastSleep), nameof(CheckSpawnsThroughNight)));
        patches.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), new(typeof(FastSleep), nameof(LeaveWorld)));
    }

    /// <summary>
    /// Clears all sleep, skip and spawn state so nothing carries into the next world.
    /// </summary>
    private static void LeaveWorld()
    {
        nightStarted = nightEnded = long.MaxValue;
        skipTo = double.NaN;
        asleep = waking = false;
        lyingDown = null;
        SpawnsChecked.Clear();
    }

    /// <summary>
    /// Server only: records the real-time start, the starting game time and the target of the skip
    /// the game has just begun.
    /// </summary>
    private static void SkipStarted(EnvMan __instance)
    {
        if (!ZNet.instance.IsServer() || !Skipping(__instance))
        {
            return;
        }

        skipStarted = Stopwatch.GetTimestamp();
        skipFrom = ZNet.instance.GetTimeSeconds();
        skipTo = SkipTarget(__instance);
    }

    /// <summary>
    /// Prefix for UpdateTimeSkip that replaces the original on the server while skipping; it
    /// returns false even during the hold so the original never moves time.
    /// </summary>
    private static bool Skip(EnvMan __instance)
    {
        if (!ZNet.instance.IsServer() || !Skipping(__instance))
        {
            return true;
        }

        // A target that differs from the recorded one means a new skip began, so the ramp is
        // restarted from the current time.
        if (SkipTarget(__instance) != skipTo)
        {
            SkipStarted(__instance);
        }

        // Real seconds since the start, less the hold, divided by the ramp length; for example
        // 1.25 s elapsed gives (1.25 - .5) / 1.5 = .5, which is halfway.
        double progress = ((double)(Stopwatch.GetTimestamp() - skipStarted) / Stopwatch.Frequency - HoldSeconds) / SkipSeconds;
        if (progress <= 0)
        {
            return false;
        }

        double now = ZNet.instance.GetTimeSeconds();
        // Linear interpolation that never moves time backwards; from 1000 s to 4000 s at progress
        // .5 gives 2500 s.
        double next = progress >= 1 ? skipTo : Math.Max(now, skipFrom + ((skipTo - skipFrom) * progress));
        if (next >= skipTo)
        {
            next = skipTo;
            Skipping(__instance) = false;
        }

        ZNet.instance.SetNetTime(next);
        SendNetTime(ZNet.instance);
        // Once the target is reached, a sleeping game gets one UpdateSleeping call straight after
        // the new time has been sent.
        if (!Skipping(__instance) && Game.instance && Sleeping(Game.instance))
        {
            UpdateSleeping(Game.instance);
        }

        return false;
    }

    /// <summary>
    /// Starts night tracking only when SleepStart actually ran, then runs every spawn system once
    /// so their check times are recorded.
    /// </summary>
    private static void Slept(bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return;
        }

        nightStarted = ZNet.instance.GetTime().Ticks;
        asleep = true;
        waking = false;
        SpawnsChecked.Clear();
        spawnSlice = 0;
        EnvMan environment = EnvMan.instance;
        if (!environment)
        {
            return;
        }

        double now = ZNet.instance.GetTimeSeconds();
        // The day is taken from 15% of a day length earlier, so a moment just after midnight
        // belongs to the night that started before it; the next morning start follows that day.
        double morning = environment.GetMorningStartSec(environment.GetDay(now - (environment.m_dayLengthSec * .15f)) + 1);
        // With 600 s left until morning, each slice is 60 s of game time, which gives about ten
        // spawn checks during the skip.
        spawnSlice = TimeSpan.FromSeconds(Math.Max(0, morning - now) / 10).Ticks;
        if (!Player.m_localPlayer)
        {
            return;
        }

        // Works on a copy of the static instance list rather than the live one; each CheckSpawns
        // call runs SpawnsWereChecked, which fills SpawnsChecked.
        SpawnsDue.Clear();
        SpawnsDue.AddRange(SpawnSystems());
        foreach (SpawnSystem system in SpawnsDue)
        {
            if (system)
            {
                CheckSpawns(system);
            }
        }
        SpawnsDue.Clear();
    }

    /// <summary>
    /// Prefix for SleepStop: recalculates cover, roof and comfort level from where the player is
    /// lying before the original runs.
    /// </summary>
    private static void Waking()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.IsSleeping())
        {
            return;
        }

        Cover.GetCoverForPoint(player.GetCenterPoint(), out CoverPercentage(player), out UnderRoof(player), .5f);
        ComfortLevel(player) = SE_Rested.CalculateComfortLevel(player);
    }

    /// <summary>
    /// Ends night tracking, starts the wake-up fade for a living local player, hides the sleep text
    /// at once and snaps the sky to the current time.
    /// </summary>
    private static void Woke(bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return;
        }

        nightEnded = ZNet.instance.GetTime().Ticks;
        asleep = false;
        SpawnsChecked.Clear();

        Player player = Player.m_localPlayer;
        waking = player && !player.IsDead() && !player.IsTeleporting();
        SleepText text = Hud.instance ? Hud.instance.m_sleepingProgress.GetComponentInChildren<SleepText>(true) : null;
        if (text)
        {
            text.m_textField.CrossFadeAlpha(0, 0, true);
        }
        EnvMan environment = EnvMan.instance;
        if (!environment)
        {
            return;
        }

        // Brings the shown day fraction up to the clock first, firing any triggers still ahead,
        // before the instant environment switch.
        FollowClock(environment);
        environment.ForceInstantEnvironmentSwitch();
    }

    /// <summary>
    /// Prefix for EnvMan.FixedUpdate; it runs for the whole time the player is asleep, and on the
    /// server during a skip.
    /// </summary>
    private static void FollowNight(EnvMan __instance)
    {
        if (asleep || (ZNet.instance && ZNet.instance.IsServer() && Skipping(__instance)))
        {
            FollowClock(__instance);
        }
    }

    /// <summary>
    /// Moves the smoothed day fraction forward to the clock's rescaled fraction and fires
    /// UpdateTriggers for each trigger point crossed on the way.
    /// </summary>
    private static void FollowClock(EnvMan environment)
    {
        if (!ZNet.instance)
        {
            return;
        }

        long dayLength = environment.m_dayLengthSec;
        // Time of day as a fraction of the day; with a day length of 1800 s and a time of 2700 s,
        // 900 / 1800 = .5.
        float target = Mathf.Clamp01((float)(ZNet.instance.GetTimeSeconds() * 1000 % (dayLength * 1000) / 1000) / dayLength);
        float shown = SmoothDayFraction(environment);
        float soon = RescaleDayFraction(environment, target);
        // Forward distance in [0, 1), wrapping through midnight; 0 means nothing to move.
        float gap = Mathf.Repeat(soon - shown, 1);
        if (gap <= 0 || gap >= LargestNight)
        {
            return;
        }

        float first = DayTriggers[0];
        float second = DayTriggers[1];
        // Orders the triggers by forward distance from the shown fraction; from .8, .25 comes
        // before .75.
        if (Mathf.Repeat(second - shown, 1) < Mathf.Repeat(first - shown, 1))
        {
            (first, second) = (second, first);
        }

        foreach (float trigger in new[] { first, second })
        {
            float until = Mathf.Repeat(trigger - shown, 1);
            if (until <= 0 || until > gap)
            {
                continue;
            }

            // Example: from .2 to .8 both .25 and .75 are fired; a trigger that lies within the
            // margin of the destination is not fired.
            if (gap - until > TriggerMargin)
            {
                DayTriggered(environment, trigger - TriggerMargin, trigger + TriggerMargin, CurrentBiome(environment).Biome, 0);
                continue;
            }

            // Stops just short of that trigger so it stays ahead of the shown fraction instead of
            // being passed without firing.
            soon = Mathf.Repeat(trigger - TriggerMargin, 1);
            break;
        }

        SmoothDayFraction(environment) = soon;
    }

    private static void SpawnsWereChecked(SpawnSystem __instance)
    {
        if (asleep)
        {
            SpawnsChecked[__instance] = ZNet.instance.GetTime().Ticks;
        }
    }

    /// <summary>
    /// ZNet.Update postfix: while asleep, re-runs spawning for each recorded system whose last
    /// check is at least one slice old.
    /// </summary>
    private static void CheckSpawnsThroughNight()
    {
        if (!asleep || spawnSlice <= 0 || SpawnsChecked.Count == 0 || !Player.m_localPlayer)
        {
            return;
        }

        long now = ZNet.instance.GetTime().Ticks;
        SpawnsDue.Clear();
        foreach (SpawnSystem system in SpawnSystems())
        {
            if (system && SpawnsChecked.TryGetValue(system, out long checkedAt) && now - checkedAt >= spawnSlice)
            {
                SpawnsDue.Add(system);
            }
        }

        foreach (SpawnSystem system in SpawnsDue)
        {
            if (system)
            {
                CheckSpawns(system);
            }
        }
        SpawnsDue.Clear();
    }

    /// <summary>
    /// Returns the short fade for sleeping and waking players; dead or teleporting players keep the
    /// game's duration.
    /// </summary>
    private static void Fade(Player player, ref float __result)
    {
        if (!player || player.IsDead() || player.IsTeleporting())
        {
            return;
        }

        if (player.IsSleeping() || waking)
        {
            __result = FadeSeconds;
        }
    }

    /// <summary>
    /// Transpiler for SleepStop: redirects its single SetSleeping call and single AttachStop call
    /// to SetAwake and LeaveBed, which take the same stack arguments as static calls.
    /// </summary>
    private static IEnumerable<CodeInstruction> WakeLyingDown(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> lines = instructions.ToList();
        MethodInfo setSleeping = AccessTools.Method(typeof(Player), nameof(Player.SetSleeping));
        MethodInfo attachStop = AccessTools.Method(typeof(Character), nameof(Character.AttachStop));
        CodeInstruction[] wakes = lines.Where(instruction => instruction.Calls(setSleeping)).ToArray();
        CodeInstruction[] stops = lines.Where(instruction => instruction.Calls(attachStop)).ToArray();
        // Throws unless each call appears exactly once, so a different SleepStop body fails the
        // patch and is not patched wrongly.
        if (wakes.Length != 1 || stops.Length != 1)
        {
            throw new InvalidOperationException("The game's wake-up changed.");
        }
        wakes[0].opcode = stops[0].opcode = OpCodes.Call;
        wakes[0].operand = AccessTools.Method(typeof(FastSleep), nameof(SetAwake));
        stops[0].operand = AccessTools.Method(typeof(FastSleep), nameof(LeaveBed));
        return lines;
    }

    /// <summary>
    /// True while the player is in an attached bed and layer 0 of the animator is in a transition
    /// or a non-looping state.
    /// </summary>
    private static bool StillLyingDown(Player player)
    {
        if (!player.InBed() || !player.IsAttached())
        {
            return false;
        }

        Animator animator = Animator(player);
        return animator && animator.isActiveAndEnabled && (animator.IsInTransition(0) || !animator.GetCurrentAnimatorStateInfo(0).loop);
    }

    /// <summary>
    /// Holds back a local player's wake-up while the lie-down animation is still playing, recording
    /// when the hold began; all other calls pass straight through.
    /// </summary>
    private static void SetAwake(Player player, bool sleep)
    {
        if (!sleep && player == Player.m_localPlayer && StillLyingDown(player))
        {
            lyingDown = player;
            lyingDownSince = Time.unscaledTime;
            return;
        }

        player.SetSleeping(sleep);
    }

    /// <summary>
    /// Skips detaching the held player so they stay in bed until ScreenUpdated lets them go.
    /// </summary>
    private static void LeaveBed(Character character)
    {
        if (character != lyingDown)
        {
            character.AttachStop();
        }
    }

    /// <summary>
    /// Runs with each black-screen update: lets a held player go, then ends the waking state.
    /// </summary>
    private static void ScreenUpdated(Player player, CanvasGroup ___m_loadingScreen)
    {
        // The hold ends when the player changes, the animation finishes or LyingDownLimit real
        // seconds pass; a player who is still sleeping is then woken, detached and given the
        // wake-up fade.
        if (lyingDown && (lyingDown != player || !StillLyingDown(lyingDown) || (Time.unscaledTime - lyingDownSince) >= LyingDownLimit))
        {
            Player stop = lyingDown;
            lyingDown = null;
            if (stop && stop.IsSleeping())
            {
                stop.SetSleeping(false);
                stop.AttachStop();
                waking = !stop.IsDead() && !stop.IsTeleporting();
            }
        }

        if (lyingDown)
        {
            return;
        }

        // Waking ends once the loading screen has fully faded, or when the player is gone, dead,
        // teleporting or asleep again.
        if (waking)
        {
            if (!player || player.IsDead() || player.IsTeleporting() || player.IsSleeping() || ___m_loadingScreen.alpha <= 0)
            {
                waking = false;
            }
        }
    }

    /// <summary>
    /// Cancels the sleep text's scheduled callbacks and schedules them again on the shorter
    /// timings.
    /// </summary>
    private static void SleepScreen(SleepText __instance)
    {
        foreach (string callback in new[] { nameof(SleepText.CollectResources), nameof(SleepText.HideZZZ), nameof(SleepText.ShowDreamText) })
        {
            __instance.CancelInvoke(callback);
        }

        __instance.Invoke(nameof(SleepText.CollectResources), ScreenBlackSeconds);
        __instance.Invoke(nameof(SleepText.ShowDreamText), ScreenBlackSeconds);
        __instance.Invoke(nameof(SleepText.HideZZZ), ZzzHideSeconds);
    }

    /// <summary>
    /// Replaces HideZZZ with a shorter cross-fade and skips the original.
    /// </summary>
    private static bool HideZzz(SleepText __instance)
    {
        __instance.m_textField.CrossFadeAlpha(0, ZzzFadeSeconds, true);
        return false;
    }

    /// <summary>
    /// Cancels the dream text's scheduled fade and hide, and turns the dream field off.
    /// </summary>
    private static void NoDreamText(SleepText __instance)
    {
        __instance.CancelInvoke(nameof(SleepText.DelayedCrossFadeStart));
        __instance.CancelInvoke(nameof(SleepText.HideDreamText));
        __instance.m_dreamField.enabled = false;
    }

    /// <summary>
    /// Decides whether a smelter gap from last to now overlaps the recorded night, with a
    /// RunningTicks grace period before it and after it.
    /// </summary>
    private static bool SteppedThroughNight(long last, long now)
    {
        if (nightStarted == long.MaxValue || last < nightStarted - RunningTicks.Ticks)
        {
            return false;
        }

        if (asleep)
        {
            return last <= now;
        }

        // After waking, the gap must start before the wake time and be handled within RunningTicks
        // of waking.
        return last <= nightEnded && now <= nightEnded + RunningTicks.Ticks;
    }

    /// <summary>
    /// Prefix that replays a long smelter gap during a night as several UpdateSmelter runs, each
    /// seeing at most about SliceTicks of elapsed time.
    /// </summary>
    private static bool SliceNight(Smelter __instance)
    {
        if (slicing)
        {
            return true;
        }

        ZNetView view = SmelterView(__instance);
        if (!view || !view.IsValid() || !view.IsOwner())
        {
            return true;
        }

        ZDO zdo = view.GetZDO();
        long last = zdo.GetLong(ZDOVars.s_startTime);
        long now = ZNet.instance.GetTime().Ticks;
        long elapsed = now - last;
        // A start time of 0, a gap no longer than one slice, or a gap outside the night all leave
        // the original to run unchanged.
        if (last == 0 || elapsed <= SliceTicks.Ticks || !SteppedThroughNight(last, now))
        {
            return true;
        }

        // A 12-minute gap gives 3 slices, ending at 4, 8 and 12 minutes; the last slice always
        // ends exactly at the full gap.
        int slices = (int)Math.Ceiling((double)elapsed / SliceTicks.Ticks);
        long covered = 0;
        slicing = true;
        try
        {
            for (int copy = 1; copy <= slices; copy++)
            {
                long through = (long)(elapsed * ((double)copy / slices));
                if (copy == slices)
                {
                    through = elapsed;
                }

                // Moves the start time back by only this slice's length, so the original sees just
                // that much elapsed time.
                zdo.Set(ZDOVars.s_startTime, now - (through - covered));
                StepSmelter(__instance);
                if (!view.IsValid())
                {
                    break;
                }

                // The loop goes on only while each run sets the start time to now; otherwise the
                // uncovered remainder, this slice included, is written back and the loop stops.
                if (zdo.GetLong(ZDOVars.s_startTime) != now)
                {
                    zdo.Set(ZDOVars.s_startTime, now - (elapsed - covered));
                    break;
                }
                covered = through;
            }
        }
        finally
        {
            slicing = false;
        }

        // The original has already run inside the loop, so it is skipped here.
        return false;
    }
}

/// <summary>
/// Changes the other plugin's parameterless ToLower calls to ToLowerInvariant; both are instance
/// methods with no arguments, so the stack stays the same.
/// </summary>
[HarmonyPatch]
internal static class FastLinkNameCasing
{
    private static readonly MethodInfo Lower = AccessTools.Method(typeof(string), nameof(string.ToLower), Type.EmptyTypes);
    private static readonly MethodInfo Invariant = AccessTools.Method(typeof(string), nameof(string.ToLowerInvariant));

    /// <summary>
    /// Patches only when the plugin with this ID is loaded.
    /// </summary>
    private static bool Prepare() => PluginIds.TryGet("Azumatt.FastLink", out _);

    private static IEnumerable<MethodBase> TargetMethods()
    {
        if (!PluginIds.TryGet("Azumatt.FastLink", out BepInEx.PluginInfo plugin))
        {
            return [];
        }

        MethodBase[] methods = plugin.Instance.GetType().Assembly.GetTypes()
            .Where(type => type.Namespace?.StartsWith("FastLink", StringComparison.Ordinal) == true)
            .SelectMany(AccessTools.GetDeclaredMethods)
            .Where(method => method.GetMethodBody() is not null && PatchProcessor.GetOriginalInstructions(method).Any(instruction => instruction.Calls(Lower)))
            .Cast<MethodBase>().ToArray();
        // Any count other than the expected one throws, so a different set of methods is never
        // patched.
        if (methods.Length != 13)
        {
            throw new InvalidOperationException("FastLink's character and mod name comparisons changed.");
        }

        return methods;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(Lower))
            {
                instruction.operand = Invariant;
            }

            yield return instruction;
        }
    }
}

/// <summary>
/// Postfix that can only turn a stashable result into not stashable, and only for items in the
/// inventory.
/// </summary>
[HarmonyPatch(typeof(EpicLoot_UnityLib.StashCatalog), nameof(EpicLoot_UnityLib.StashCatalog.IsStashable))]
internal static class StashFavoriteProtection
{
    private static void Postfix(ItemDrop.ItemData item, ref bool __result)
    {
        if (__result && FavoriteProtection.InInventory(item))
        {
            // Until Plugin.Ready is true, every inventory item is refused; after that, only the
            // local player's favourites are refused.
            __result = Plugin.Ready && !FavoriteProtection.IsFavorite(Player.m_localPlayer, item);
        }
    }
}
