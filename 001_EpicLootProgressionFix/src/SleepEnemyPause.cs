using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Holds all sleep state as shared static fields; emission and applyingRaidOffset are
    /// ThreadStatic, so each thread sees its own copy of those two.
    /// </summary>
    internal static class SleepEnemyPause
    {
        /// <summary>
        /// RPC names that RegisterPeer registers on every connection: StateMessage carries a
        /// ZPackage from host to client, and ReadyMessage carries a (cycle, kind) pair from client
        /// to host.
        /// </summary>
        private const string StateMessage = "valheim.epiclootprogressionfix.sleep-state";
        private const string ReadyMessage = "valheim.epiclootprogressionfix.sleep-ready";
        /// <summary>
        /// Phase values, where 0 means no sleep. Active covers Sleeping and Waking, and Released
        /// marks a finished cycle whose clocks are already shifted. ReceiveState accepts phases 0
        /// to Released and transitions 0 to Waking and rejects backward phases, so the order of
        /// these numbers is part of the message format.
        /// </summary>
        private const int Sleeping = 1;
        private const int Waking = 2;
        private const int Released = 3;
        /// <summary>
        /// Unscaled seconds the host waits in Waking for clear wake-up screens before
        /// WatchReadiness releases anyway.
        /// </summary>
        private const float ReleaseLimit = 120f;
        /// <summary>
        /// Connections the host still waits on in this cycle. BeginSkip fills the set with the
        /// peers that are ready at sleep start. ReceiveReady and Disconnected remove entries, and
        /// WatchReadiness empties it on timeout. TryRelease needs this set empty and localWaiting
        /// cleared.
        /// </summary>
        private static readonly HashSet<ZRpc> Waiting = new HashSet<ZRpc>();
        /// <summary>
        /// Direct delegates to the native SleepStart and SleepStop. They still pass through the
        /// AuthorizedTransition prefix, so ApplyTransition raises nativeTransition around each
        /// call.
        /// </summary>
        private static readonly Action<Game, long> NativeStart = AccessTools.MethodDelegate<Action<Game, long>>(AccessTools.Method(typeof(Game), nameof(Game.SleepStart)));
        private static readonly Action<Game, long> NativeStop = AccessTools.MethodDelegate<Action<Game, long>>(AccessTools.Method(typeof(Game), nameof(Game.SleepStop)));
        /// <summary>
        /// Cycle number this peer currently follows; a host takes it from nextCycle, a client from
        /// the host's state message.
        /// </summary>
        private static long cycle;
        /// <summary>
        /// Seeded from the UTC clock so a host started later normally issues larger cycle numbers
        /// than an earlier one; ReceiveState drops any state whose cycle is below the one it holds.
        /// </summary>
        private static long nextCycle = DateTime.UtcNow.Ticks;
        /// <summary>
        /// World time in ticks when the current sleep began; clients receive it from the host.
        /// ResumeSpawning measures the night from here, and PausedEventStart, RaidAge and
        /// ActiveSpawnClocks use it as the frozen present.
        /// </summary>
        private static long worldStarted;
        /// <summary>
        /// transitionCycle and transitionPhase record which native transition ApplyTransition
        /// already ran and for which cycle. A repeated message therefore never starts the native
        /// sleep twice, and never stops a sleep that did not start.
        /// </summary>
        private static long transitionCycle;
        /// <summary>
        /// Current phase of this peer for the current cycle: 0, Sleeping, Waking or Released.
        /// </summary>
        private static int phase;
        private static int transitionPhase;
        /// <summary>
        /// False on a client from connection until the host's first state arrives, and during that
        /// window Paused is true, so no enemy acts before the client knows whether a sleep is
        /// running. Paused ignores it on the host because it also tests IsServer.
        /// </summary>
        private static bool stateKnown;
        /// <summary>
        /// True when this peer had a local player as the native sleep started, and must therefore
        /// show a clear wake-up view before release; peers without a player never block the
        /// barrier.
        /// </summary>
        private static bool participant;
        /// <summary>
        /// Host only: whether the host's own player still has to pass ClearFrame. BeginSkip sets it
        /// from participant; ClearFrame or the timeout clears it.
        /// </summary>
        private static bool localWaiting;
        /// <summary>
        /// readySent allows one ready report per cycle, and checkingFrame keeps AfterFade from
        /// starting a second ClearFrame while one is pending.
        /// </summary>
        private static bool readySent;
        private static bool checkingFrame;
        /// <summary>
        /// Gate read by AuthorizedTransition: the native SleepStart and SleepStop run only while
        /// ApplyTransition holds this true, so every other caller, routed RPCs included, is
        /// skipped.
        /// </summary>
        private static bool nativeTransition;
        /// <summary>
        /// Frame in which the main camera last rendered a clear view while Waking, or -1 for none
        /// this cycle; ClearFrame compares it with the current frame.
        /// </summary>
        private static int renderedFrame = -1;
        /// <summary>
        /// Unscaled times for the next "still waiting" log line and for the forced release.
        /// </summary>
        private static float noticeAt;
        private static float releaseAt;
        /// <summary>
        /// MonoBehaviour that hosts every coroutine started here, handed in by Initialize.
        /// </summary>
        private static MonoBehaviour runner;
        private static ManualLogSource log;
        /// <summary>
        /// Snapshot of all loaded MonoBehaviours grouped by exact type. It exists only while
        /// Suspend runs, so Loaded can answer many queries from a single FindObjectsByType call.
        /// </summary>
        private static Dictionary<Type, List<MonoBehaviour>> loadedBehaviours;

        /// <summary>
        /// Active is the real sleep; Paused also covers a connected client whose state is not yet
        /// known, and it is the test every blocking prefix uses.
        /// </summary>
        internal static bool Active => phase == Sleeping || phase == Waking;
        // Join the native choreography before it can mutate world time.
        internal static bool Paused => Active || !stateKnown && ZNet.instance && !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() != null;

        /// <summary>
        /// Installs every hook. Patches go through IntegrationPatches, and the camera callback goes
        /// through IntegrationChanges.Defer, which receives both the subscribe and the unsubscribe
        /// action.
        /// </summary>
        internal static void Initialize(IntegrationPatches patches, ManualLogSource logger, MonoBehaviour host)
        {
            log = logger;
            runner = host;
            // The prefix stops native sleep polling while Waking, so no new sleep starts before
            // the barrier releases. The transpiler reroutes the skip and the two routed
            // broadcasts.
            patches.Patch(AccessTools.Method(typeof(Game), nameof(Game.UpdateSleeping)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSleepPoll)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(SleepTransitions)));
            // SleepStart and SleepStop are refused unless nativeTransition is set, so on every
            // peer only ApplyTransition can start or stop the native sleep.
            foreach (string method in new[] { nameof(Game.SleepStart), nameof(Game.SleepStop) })
                patches.Patch(AccessTools.Method(typeof(Game), method), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AuthorizedTransition)));
            // RegisterPeer runs after every new connection on host and client alike.
            // PeerAuthenticated runs after peer info is handled, when the host can tell the
            // newcomer the current phase.
            patches.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(RegisterPeer)));
            patches.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(PeerAuthenticated)));
            patches.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Disconnect)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(Disconnected)));
            // WatchReadiness runs after every network update and also advances the
            // ActiveSpawnClocks index; AfterFade runs after the HUD's late update to look for a
            // clear view.
            patches.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Update)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(WatchReadiness)));
            patches.Patch(AccessTools.Method(typeof(Hud), nameof(Hud.LateUpdate)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(AfterFade)));
            // Do not rely on native cleanup for a scene replaced outside the server session.
            patches.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Shutdown)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(LeaveWorld)));
            // Scene shutdown and network shutdown both run LeaveWorld first, so clocks are shifted
            // and frozen objects thawed before the world goes away. A second call finds Active
            // false and empty tables.
            patches.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(LeaveWorld)));
            // Rendered records the frame of a clear main-camera render, and ClearFrame later
            // requires that frame to be the current one.
            IntegrationChanges.Defer(() => Camera.onPostRender += Rendered, () => Camera.onPostRender -= Rendered);
            // Simulation hooks freeze creatures and attacks; spawning hooks block producers and
            // capture clocks.
            InitializeSimulation(patches);
            InitializeSpawning(patches);
        }

        /// <summary>
        /// Runs once per cycle when a sleep begins: on the host from BeginSkip, on a client from
        /// ReceiveState. It groups every loaded MonoBehaviour by type, then runs the spawning
        /// capture before the simulation freeze. Freeze calls RememberEntityClocks, which acts only
        /// after SuspendSpawning has set spawningSuspended, so swapping the two calls would lose
        /// the clocks of frozen objects.
        /// </summary>
        private static void Suspend()
        {
            loadedBehaviours = new Dictionary<Type, List<MonoBehaviour>>();
            foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                Type type = behaviour.GetType();
                if (!loadedBehaviours.TryGetValue(type, out List<MonoBehaviour> _loaded))
                    loadedBehaviours.Add(type, _loaded = new List<MonoBehaviour>());
                _loaded.Add(behaviour);
            }
            // The finally drops the snapshot even if a capture throws, so later Loaded calls never
            // read stale lists.
            try
            {
                SuspendSpawning();
                SuspendSimulation();
            }
            finally
            {
                loadedBehaviours = null;
            }
        }

        /// <summary>
        /// Typed wrapper over Loaded(Type); the cast holds because only entries whose type is
        /// assignable to T are returned.
        /// </summary>
        private static IEnumerable<T> Loaded<T>() where T : MonoBehaviour => Loaded(typeof(T)).Cast<T>();
        private static IEnumerable<UnityEngine.Object> Loaded(Type type)
        {
            // With a snapshot, all entries whose exact type derives from the requested type are
            // merged, and Unity's boolean conversion filters out destroyed objects. For
            // non-MonoBehaviour types, or outside Suspend, the scene is queried directly.
            if (loadedBehaviours != null && typeof(MonoBehaviour).IsAssignableFrom(type))
                return loadedBehaviours.Where(entry => type.IsAssignableFrom(entry.Key)).SelectMany(entry => entry.Value).Where(behaviour => behaviour);
            return UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None);
        }

        /// <summary>
        /// Skipping Game.UpdateSleeping during Waking keeps the native sleep logic idle until
        /// release.
        /// </summary>
        private static bool AllowSleepPoll() => phase != Waking;

        /// <summary>
        /// Harmony prefix: returning false skips the original, so SleepStart and SleepStop run only
        /// inside ApplyTransition.
        /// </summary>
        private static bool AuthorizedTransition() => nativeTransition;

        /// <summary>
        /// Rewrites Game.UpdateSleeping in place. The single EnvMan.SkipToMorning call becomes
        /// BeginSkip(environment), and both InvokeRoutedRPC(long, string, object[]) calls become
        /// BroadcastTransition. The static replacements take the instance and arguments already on
        /// the stack, so no loads are added.
        /// </summary>
        private static IEnumerable<CodeInstruction> SleepTransitions(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo skip = AccessTools.Method(typeof(EnvMan), nameof(EnvMan.SkipToMorning));
            MethodInfo broadcast = AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.InvokeRoutedRPC), new[] { typeof(long), typeof(string), typeof(object[]) });
            var starts = code.Where(instruction => instruction.Calls(skip)).ToArray();
            var transitions = code.Where(instruction => instruction.Calls(broadcast)).ToArray();
            // Any other count means the method no longer has the shape this rewrite expects;
            // throwing keeps the rewrite from being applied halfway.
            if (starts.Length != 1 || transitions.Length != 2)
                throw new InvalidOperationException("The native global sleep transitions changed.");
            // A virtual instance call becomes a static call whose first parameter receives the
            // same EnvMan reference.
            starts[0].opcode = OpCodes.Call;
            starts[0].operand = AccessTools.Method(typeof(SleepEnemyPause), nameof(BeginSkip));
            foreach (var instruction in transitions)
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(SleepEnemyPause), nameof(BroadcastTransition));
            }
            return code;
        }

        /// <summary>
        /// Host entry into a sleep, reached where the native code would skip to morning. The cycle,
        /// phase and start time are set before Suspend, so the captured clocks and the ready-peer
        /// list belong to this cycle. Peers hear Sleeping with no native transition before world
        /// time jumps. The skip runs last, so worldStarted is the pre-skip time against which the
        /// night is measured.
        /// </summary>
        private static void BeginSkip(EnvMan environment)
        {
            // Pre-increment: with nextCycle at 1000, this sleep is cycle 1001 and the next one
            // 1002.
            cycle = ++nextCycle;
            phase = Sleeping;
            DateTime now = ZNet.instance.GetTime();
            worldStarted = now.Ticks;
            // A host without a local player has nothing to render and never blocks its own
            // release.
            participant = Player.m_localPlayer;
            localWaiting = participant;
            readySent = false;
            checkingFrame = false;
            renderedFrame = -1;
            // The first "still waiting" log falls 60 unscaled seconds after the sleep began,
            // measured from here rather than from Waking.
            noticeAt = Time.unscaledTime + 60f;
            // Ready peers show loading screens until this exact native transition arrives.
            Waiting.Clear();
            // Only peers that are ready now are awaited; a peer that joins later is informed by
            // PeerAuthenticated and never enters the barrier.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) Waiting.Add(peer.m_rpc);
            Suspend();
            // Transition 0 tells clients to suspend without running the native sleep yet;
            // BroadcastTransition sends the native start separately.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) SendState(peer, 0);
            environment.SkipToMorning();
        }

        /// <summary>
        /// Takes the place of the routed broadcast of SleepStart or SleepStop and ignores its
        /// target and arguments. The host runs the transition locally through ApplyTransition and
        /// sends it in a state message, so clients run the native method only through their own
        /// ApplyTransition.
        /// </summary>
        private static void BroadcastTransition(ZRoutedRpc network, long target, string method, object[] arguments)
        {
            if (method == nameof(Game.SleepStart))
            {
                ApplyTransition(Sleeping, ZNet.GetUID());
                // Only peers registered by BeginSkip receive the native start.
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (Waiting.Contains(peer.m_rpc)) SendState(peer, Sleeping);
            }
            else if (method == nameof(Game.SleepStop))
            {
                // Waking is set before ApplyTransition and SendState, so the stop is recorded and
                // broadcast with the new phase; releaseAt starts the 120-second limit from this
                // moment.
                phase = Waking;
                releaseAt = Time.unscaledTime + ReleaseLimit;
                ApplyTransition(Waking, ZNet.GetUID());
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer.IsReady()) SendState(peer, Waking);
                // With no peer awaited and no host player, the cycle releases at once.
                TryRelease();
            }
            else throw new InvalidOperationException("Unexpected native sleep transition: " + method);
        }

        /// <summary>
        /// Postfix on every new connection, registering both RPCs on that connection so either side
        /// can receive them.
        /// </summary>
        private static void RegisterPeer(ZNet __instance, ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(StateMessage, ReceiveState);
            peer.m_rpc.Register<long, int>(ReadyMessage, ReceiveReady);
            // A client's new connection clears stateKnown, which makes Paused true until the
            // host's first state message.
            if (!__instance.IsServer()) stateKnown = false;
        }

        /// <summary>
        /// Host-only postfix once a peer's info is processed. It sends the current cycle and phase
        /// with no native transition, which lets a newcomer end its unknown-state pause (phase 0 or
        /// Released) or join a running pause.
        /// </summary>
        private static void PeerAuthenticated(ZRpc rpc)
        {
            if (!ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(value => value.m_rpc == rpc);
            if (peer != null && peer.IsReady() && rpc.IsConnected()) SendState(peer, 0);
        }

        /// <summary>
        /// Writes cycle, phase, transition, worldStarted and the sender's current world time, in
        /// exactly the order ReceiveState reads them.
        /// </summary>
        private static void SendState(ZNetPeer peer, int transition)
        {
            ZPackage package = new ZPackage();
            package.Write(cycle);
            package.Write(phase);
            package.Write(transition);
            package.Write(worldStarted);
            // The sender's clock keeps environment rebuilding paused on every peer.
            package.Write(ZNet.instance.GetTime().Ticks);
            peer.m_rpc.Invoke(StateMessage, package);
        }

        /// <summary>
        /// Client handler for host state. It accepts only messages from the server peer and ignores
        /// older cycles and backward phases. It closes an unfinished earlier cycle, then suspends
        /// and applies the native transition, or resumes.
        /// </summary>
        private static void ReceiveState(ZRpc connection, ZPackage message)
        {
            if (!ZNet.instance || ZNet.instance.IsServer()) return;
            var peer = ZNet.instance.GetPeers().FirstOrDefault(value => value.m_server && value.m_rpc == connection);
            if (peer == null || !connection.IsConnected()) return;
            long received = message.ReadLong();
            int newPhase = message.ReadInt();
            int transition = message.ReadInt();
            long started = message.ReadLong();
            long stopped = message.ReadLong();
            // Rejects out-of-range values and stale messages. Holding cycle 7 in Waking, a late
            // Sleeping message for cycle 7 is dropped, while any message for cycle 8 is accepted.
            if (newPhase < 0 || newPhase > Released || transition < 0 || transition > Waking || received < cycle || (received == cycle && newPhase < phase)) return;
            stateKnown = true;
            // A new cycle number starts a fresh sleep, and per-cycle flags are reset so the native
            // start can run again.
            if (received != cycle)
            {
                // A new state from a replacement host cannot leave the previous cycle frozen.
                if (Active)
                {
                    // The interrupted cycle ends at the new message's sender time, so its night is
                    // counted from its start to that moment.
                    ResumeSpawning(cycle, worldStarted, stopped);
                    ResumeSimulation();
                }
                cycle = received;
                readySent = checkingFrame = participant = false;
                renderedFrame = -1;
                transitionCycle = 0;
                phase = transitionPhase = 0;
            }
            // beganLocally keeps Suspend from running a second time when the same cycle moves from
            // Sleeping to Waking.
            bool beganLocally = Active;
            phase = newPhase;
            worldStarted = started;
            if (Active && !beganLocally) Suspend();
            // Phase 0 or Released. Resuming here also thaws objects and restarts schedules frozen
            // during the unknown-state pause, which is why it runs even when nothing was
            // suspended; ResumeSpawning itself returns early in that case.
            if (!Active)
            {
                ResumeSpawning(cycle, worldStarted, stopped);
                ResumeSpawnRoutes();
                ResumeSimulation();
                participant = checkingFrame = false;
            }
            else ApplyTransition(transition, peer.m_uid);
        }

        /// <summary>
        /// Runs a native sleep transition at most once per cycle, with nativeTransition raised so
        /// AuthorizedTransition lets it through. Transition 0 does nothing here, and the finally
        /// lowers the flag even if the native call throws.
        /// </summary>
        private static void ApplyTransition(int transition, long sender)
        {
            if (transition == 0 || !Game.instance) return;
            nativeTransition = true;
            try
            {
                // A second Sleeping message for the same cycle finds transitionCycle already equal
                // and is skipped.
                if (transition == Sleeping && transitionCycle != cycle)
                {
                    transitionCycle = cycle;
                    transitionPhase = Sleeping;
                    // participant is read again when the native sleep actually starts, since the
                    // local player may have appeared or gone since BeginSkip.
                    participant = Player.m_localPlayer;
                    NativeStart(Game.instance, sender);
                    // A client without a player reports kind 1 at once, which ReceiveReady accepts
                    // in either active phase, so the host does not wait for a screen that will
                    // never appear.
                    if (!participant && !ZNet.instance.IsServer())
                        ZNet.instance.GetServerPeer().m_rpc.Invoke(ReadyMessage, cycle, 1);
                }
                else if (transition == Waking && transitionCycle == cycle && transitionPhase == Sleeping)
                {
                    transitionPhase = Waking;
                    // Reached only when this cycle's start ran here, so a client that joined
                    // mid-sleep never calls the native stop without a matching start.
                    NativeStop(Game.instance, sender);
                }
            }
            finally
            {
                nativeTransition = false;
            }
        }

        /// <summary>
        /// Host handler for a client's ready report. Kind 0 means a clear wake-up view was seen and
        /// counts only while Waking; kind 1 means the client has no player and counts in either
        /// active phase. Reports for other cycles, from connections not awaited, or from peers not
        /// ready are ignored.
        /// </summary>
        private static void ReceiveReady(ZRpc connection, long receivedCycle, int kind)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || receivedCycle != cycle || !Active || !Waiting.Contains(connection)) return;
            var peer = ZNet.instance.GetPeers().FirstOrDefault(value => value.m_rpc == connection);
            if (peer == null || !peer.IsReady() || !connection.IsConnected() || (kind != 0 && kind != 1) || (kind == 0 && phase != Waking)) return;
            // Each connection leaves the set once; a duplicate report finds it absent and returns
            // at the first check.
            Waiting.Remove(connection);
            TryRelease();
        }

        /// <summary>
        /// Postfix on a disconnect: a departed peer can no longer report, so it leaves the barrier
        /// and release is retried.
        /// </summary>
        private static void Disconnected(ZNetPeer peer)
        {
            Waiting.Remove(peer.m_rpc);
            TryRelease();
        }

        /// <summary>
        /// Host-only release. It acts only in Waking with nobody left to wait for. It shifts every
        /// captured clock by the world time from worldStarted to now, thaws the simulation and
        /// marks Released. It then tells every ready peer, whose ReceiveState resumes as well.
        /// </summary>
        private static void TryRelease()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || phase != Waking || Waiting.Count != 0 || localWaiting) return;
            // If the sleep began at world time 1000 s and the skip reached 1600 s, each captured
            // clock moves forward by at most 600 s.
            ResumeSpawning(cycle, worldStarted, ZNet.instance.GetTime().Ticks);
            ResumeSimulation();
            phase = Released;
            participant = false;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) SendState(peer, 0);
        }

        /// <summary>
        /// True only when the local player is awake, out of bed, alive, not teleporting and not in
        /// a cutscene. The game must not be awaiting respawn or shutting down, no cinematic may
        /// play, and the loading screen must be inactive and fully transparent.
        /// </summary>
        private static bool ViewClear()
        {
            Player player = Player.m_localPlayer;
            Hud hud = Hud.instance;
            return player && hud && !player.IsSleeping() && !player.InBed() && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !Game.instance.WaitingForRespawn() && !Game.instance.IsShuttingDown() && !CinematicsManager.IsPlaying() && !hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha <= 0f;
        }

        /// <summary>
        /// Camera post-render callback that records the frame in which the main camera drew a clear
        /// view while this peer is a waking participant.
        /// </summary>
        private static void Rendered(Camera camera)
        {
            if (phase == Waking && participant && camera == Utils.GetMainCamera() && ViewClear()) renderedFrame = Time.frameCount;
        }

        /// <summary>
        /// HUD late-update postfix that starts at most one end-of-frame check at a time.
        /// </summary>
        private static void AfterFade()
        {
            if (phase != Waking || !participant || readySent || checkingFrame || !ViewClear()) return;
            // The native script may draw later in this frame; wait until every camera has finished.
            checkingFrame = true;
            runner.StartCoroutine(ClearFrame(cycle));
        }

        /// <summary>
        /// After the frame ends, it confirms the same cycle, Waking, no earlier report, a clear
        /// render recorded in this very frame, and a clear view. Only then does it report once. A
        /// failed check clears checkingFrame, so AfterFade can try again in a later frame.
        /// </summary>
        private static IEnumerator ClearFrame(long expectedCycle)
        {
            yield return new WaitForEndOfFrame();
            // A cycle change while waiting abandons the check; the code that changed the cycle
            // also reset checkingFrame.
            if (cycle != expectedCycle) yield break;
            checkingFrame = false;
            if (phase != Waking || !participant || readySent || renderedFrame != Time.frameCount || !ViewClear()) yield break;
            // A rendered server can be its own readiness barrier.
            readySent = true;
            if (ZNet.instance.IsServer())
            {
                localWaiting = false;
                TryRelease();
            }
            else ZNet.instance.GetServerPeer().m_rpc.Invoke(ReadyMessage, cycle, 0);
        }

        /// <summary>
        /// Postfix on every network update on hosts and clients. It advances the spawn-clock index
        /// first, then enforces the release limit on a host in Waking.
        /// </summary>
        private static void WatchReadiness()
        {
            ActiveSpawnClocks.Update();
            if (!ZNet.instance.IsServer() || phase != Waking) return;
            // After 120 unscaled seconds of Waking the barrier is dropped; the log counts the
            // screens still pending, the host's own included, and release proceeds.
            if (Time.unscaledTime >= releaseAt)
            {
                log.LogWarning($"Sleep cycle {cycle} stopped waiting for {Waiting.Count + (localWaiting ? 1 : 0)} clear wake-up screens after {ReleaseLimit} seconds.");
                Waiting.Clear();
                localWaiting = false;
                TryRelease();
            }
            else if (Time.unscaledTime >= noticeAt)
            {
                // Moves the notice forward so it repeats every 60 seconds until release or
                // timeout.
                noticeAt = Time.unscaledTime + 60f;
                log.LogWarning($"Sleep cycle {cycle} is waiting for {Waiting.Count + (localWaiting ? 1 : 0)} clear wake-up screens.");
            }
        }

        /// <summary>
        /// Prefix on scene and network shutdown. An active cycle is closed at the current world
        /// time, so its clocks are shifted before the world unloads. Every table and flag then
        /// returns to its initial value. nextCycle is left alone, so later cycles keep rising.
        /// </summary>
        private static void LeaveWorld()
        {
            if (Active) ResumeSpawning(cycle, worldStarted, ZNet.instance.GetTime().Ticks);
            ActiveSpawnClocks.Clear();
            ResumeSimulation();
            ClearSpawning();
            ClearSpawnRoutes();
            ClearModSpawns();
            Waiting.Clear();
            nativeTransition = checkingFrame = readySent = localWaiting = participant = stateKnown = false;
            worldStarted = transitionCycle = cycle = 0;
            phase = transitionPhase = 0;
            renderedFrame = -1;
        }

        /// <summary>
        /// Registers the per-frame and per-event hooks that keep hostile objects still while
        /// Paused. Most prefixes use priority 800, the value Harmony names First, so they run ahead
        /// of prefixes of normal priority.
        /// </summary>
        private static void InitializeSimulation(IntegrationPatches patches)
        {
            // One prefix serves Character and Humanoid updates and Humanoid.OnAttackTrigger;
            // AccessTools.DeclaredMethod picks each type's own declaration.
            HarmonyMethod allow = new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowCharacter)) { priority = 800 };
            foreach (Type type in new[] { typeof(Character), typeof(Humanoid) })
                patches.Patch(AccessTools.DeclaredMethod(type, nameof(Character.CustomFixedUpdate)), allow);
            // AI ticks of BaseAI and MonsterAI are refused through AllowAI, which looks up the
            // Character on the same object.
            foreach (Type type in new[] { typeof(BaseAI), typeof(MonsterAI) })
                patches.Patch(AccessTools.DeclaredMethod(type, nameof(BaseAI.UpdateAI)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowAI)) { priority = 800 });
            // Creatures loaded during a sleep are frozen after Awake and again after Humanoid
            // Start, before their first update.
            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.Awake)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(CharacterLoaded)));
            patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Start)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(CharacterLoaded)));
            // Each listed CharacterAnimEvent callback is refused for a halted character through
            // AllowAnimation, which finds the Character in the parents.
            foreach (string method in new[] { nameof(CharacterAnimEvent.CustomFixedUpdate), nameof(CharacterAnimEvent.OnAnimatorMove), nameof(CharacterAnimEvent.Speed), nameof(CharacterAnimEvent.OnAttackTrigger), nameof(CharacterAnimEvent.Hit), nameof(CharacterAnimEvent.Jump), nameof(CharacterAnimEvent.Land), nameof(CharacterAnimEvent.TakeOff), nameof(CharacterAnimEvent.Stop), nameof(CharacterAnimEvent.TrailOn), nameof(CharacterAnimEvent.TrailOff), nameof(CharacterAnimEvent.Chain), nameof(CharacterAnimEvent.ResetChain) })
                patches.Patch(AccessTools.Method(typeof(CharacterAnimEvent), method), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowAnimation)) { priority = 800 });
            patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger)), allow);
            // Transform sync is refused, so a frozen enemy or attack neither sends nor applies
            // movement.
            foreach (string method in new[] { nameof(ZSyncTransform.OwnerSync), nameof(ZSyncTransform.ClientSync) })
                patches.Patch(AccessTools.Method(typeof(ZSyncTransform), method), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowTransform)) { priority = 800 });
            // Setup postfixes classify attacks by owner; Awake postfixes catch objects created
            // while an enemy attack is running.
            foreach (Type type in new[] { typeof(Projectile), typeof(Aoe) })
            {
                patches.Patch(AccessTools.Method(type, nameof(Projectile.Setup)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(RememberAttack)));
                patches.Patch(AccessTools.Method(type, nameof(Projectile.Awake)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(RememberEmittedAttack)));
            }
            // Each update and hit method opens an emission scope in AllowAttack and closes it in
            // the EndAttack finalizer. Harmony runs finalizers even when the original throws or is
            // skipped, so the scope always unwinds.
            foreach (var patch in new[] { (typeof(Projectile), nameof(Projectile.FixedUpdate)), (typeof(Projectile), nameof(Projectile.OnHit)), (typeof(Projectile), nameof(Projectile.LateUpdate)), (typeof(Aoe), nameof(Aoe.Update)), (typeof(Aoe), "CustomFixedUpdate"), (typeof(Aoe), nameof(Aoe.OnTriggerEnter)), (typeof(Aoe), nameof(Aoe.OnTriggerStay)), (typeof(Aoe), nameof(Aoe.OnHit)) })
                patches.Patch(AccessTools.Method(patch.Item1, patch.Item2), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowAttack)) { priority = 800 }, null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(EndAttack)));
            // Damage to creatures, building pieces and destructibles is refused when it comes from
            // an enemy, through both the direct call and the RPC path.
            foreach (Type type in new[] { typeof(Character), typeof(WearNTear), typeof(Destructible) })
                foreach (string method in new[] { nameof(Character.Damage), "RPC_Damage" })
                    patches.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowHit)) { priority = 800 });
            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowHit)) { priority = 800 });
            // Poison records its enemy source after a full tick is applied; burning records it
            // when the add returns true.
            patches.Patch(AccessTools.Method(typeof(SE_Poison), nameof(SE_Poison.AddDamage)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(BeforePoison)) { priority = 800 }, new HarmonyMethod(typeof(SleepEnemyPause), nameof(AfterPoison)));
            foreach (string method in new[] { nameof(SE_Burning.AddFireDamage), "AddSpiritDamage" })
                patches.Patch(AccessTools.Method(typeof(SE_Burning), method), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowBurn)) { priority = 800 }, new HarmonyMethod(typeof(SleepEnemyPause), nameof(AfterBurn)));
            // Periodic ticks of poison and burning recorded as enemy-caused are skipped while
            // Paused.
            foreach (Type type in new[] { typeof(SE_Poison), typeof(SE_Burning) })
                patches.Patch(AccessTools.Method(type, nameof(StatusEffect.UpdateStatusEffect)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowPeriodic)) { priority = 800 });
        }

        /// <summary>
        /// Freezes every halted character and every loaded projectile and area effect classified as
        /// an enemy attack; Suspend calls it while the MonoBehaviour snapshot exists.
        /// </summary>
        private static void SuspendSimulation()
        {
            foreach (Character character in Character.GetAllCharacters())
                if (Halted(character)) Freeze(character.gameObject);
            foreach (Projectile projectile in Loaded<Projectile>())
                if (EnemyAttack(projectile)) Freeze(projectile.gameObject);
            foreach (Aoe area in Loaded<Aoe>())
                if (EnemyAttack(area)) Freeze(area.gameObject);
        }

        /// <summary>
        /// Thaws everything frozen, including objects frozen during a client's unknown-state pause,
        /// and resets this thread's emission scope.
        /// </summary>
        private static void ResumeSimulation()
        {
            foreach (KeyValuePair<GameObject, SuspendedObject> pair in Suspended)
                Restore(pair.Key, pair.Value);
            Suspended.Clear();
            emission = default(Emission);
        }

        /// <summary>
        /// Frozen objects with the state needed to thaw them; each object is recorded on its first
        /// Freeze only.
        /// </summary>
        private static readonly Dictionary<GameObject, SuspendedObject> Suspended = new Dictionary<GameObject, SuspendedObject>();
        /// <summary>
        /// Snapshot taken at the first freeze: body constraints and velocities, every child
        /// animator with its speed, the particle systems that were playing, the Humanoid whose
        /// attack times need shifting, and the game time of the freeze.
        /// </summary>
        private sealed class SuspendedObject
        {
            internal Rigidbody Body;
            internal RigidbodyConstraints Constraints;
            internal Vector3 Velocity;
            internal Vector3 AngularVelocity;
            internal Animator[] Animators;
            internal float[] Speeds;
            internal ParticleSystem[] Particles;
            internal Humanoid Creature;
            internal float Started;
        }

        /// <summary>
        /// Classification stored per object in weak tables.
        /// </summary>
        private sealed class AttackSource { internal bool Enemy; }
        /// <summary>
        /// FieldRef accessors for the private owner of a projectile or area effect.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Aoe, Character> AreaOwner = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
        /// <summary>
        /// ZDO key under which the owning peer publishes the classification, so a peer that
        /// simulates the object without having seen its Setup still treats it as an enemy attack.
        /// </summary>
        private static readonly int EnemyAttackKey = "valheim.epiclootprogressionfix.enemy-attack".GetStableHashCode();
        /// <summary>
        /// ConditionalWeakTable keys do not keep components or effects alive; entries vanish with
        /// them.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, AttackSource> AttackSources = new ConditionalWeakTable<Component, AttackSource>();
        private static readonly ConditionalWeakTable<StatusEffect, AttackSource> PeriodicSources = new ConditionalWeakTable<StatusEffect, AttackSource>();
        /// <summary>
        /// An Invoke or InvokeRepeating routed through ScheduleSpawn. Due is the expected fire time
        /// in game seconds, and Repeat is 0 for one-shot invokes. Remaining holds the delay left
        /// when paused. Paused means the native invoke is cancelled and ResumeSpawnRoutes must
        /// restart it.
        /// </summary>
        private sealed class SpawnSchedule
        {
            internal MonoBehaviour Source;
            internal string Method;
            internal float Due;
            internal float Repeat;
            internal float Remaining;
            internal bool Paused;
        }

        /// <summary>
        /// At most one schedule per component and method name; a later call for the same pair
        /// replaces the entry.
        /// </summary>
        private static readonly Dictionary<(MonoBehaviour Source, string Method), SpawnSchedule> SpawnSchedules = new Dictionary<(MonoBehaviour, string), SpawnSchedule>();
        /// <summary>
        /// Private seconds of a WaitForSeconds, read by HoldSpawnRoutine so it can count only
        /// unpaused frames.
        /// </summary>
        private static readonly FieldInfo WaitDuration = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
        private static readonly FieldInfo EventPrefabs = AccessTools.Field(typeof(PersistentEventSystem.ObjectSpawnSettings), "prefabs");
        /// <summary>
        /// ZDOExtraData's static per-object stores of long and float values, read directly so
        /// clocks are found without visiting each ZDO.
        /// </summary>
        private static readonly FieldInfo StoredLongsField = AccessTools.Field(typeof(ZDOExtraData), "s_longs");
        private static readonly FieldInfo StoredFloatsField = AccessTools.Field(typeof(ZDOExtraData), "s_floats");
        /// <summary>
        /// FieldRefs into BinarySearchDictionary's parallel key and value arrays and its used
        /// length; only the first m_length slots are valid.
        /// </summary>
        private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, long>, int[]> LongKeys = AccessTools.FieldRefAccess<BinarySearchDictionary<int, long>, int[]>("m_keys");
        private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, long>, long[]> LongValues = AccessTools.FieldRefAccess<BinarySearchDictionary<int, long>, long[]>("m_values");
        private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, long>, ushort> LongCount = AccessTools.FieldRefAccess<BinarySearchDictionary<int, long>, ushort>("m_length");
        private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, float>, int[]> FloatKeys = AccessTools.FieldRefAccess<BinarySearchDictionary<int, float>, int[]>("m_keys");
        private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, float>, float[]> FloatValues = AccessTools.FieldRefAccess<BinarySearchDictionary<int, float>, float[]>("m_values");
        private static readonly AccessTools.FieldRef<BinarySearchDictionary<int, float>, ushort> FloatCount = AccessTools.FieldRefAccess<BinarySearchDictionary<int, float>, ushort>("m_length");
        /// <summary>
        /// Long (tick) and float (second) clocks captured for the current sleep, keyed by object id
        /// and value key. The ZDO seen at capture lets ResumeSpawning tell whether the id now names
        /// a different object.
        /// </summary>
        private static readonly Dictionary<(ZDOID Id, int Key), ZDO> SpawnClocks = new Dictionary<(ZDOID, int), ZDO>();
        private static readonly Dictionary<(ZDOID Id, int Key), ZDO> SpawnSecondClocks = new Dictionary<(ZDOID, int), ZDO>();
        /// <summary>
        /// Per-prefab record of which value keys are enemy clocks and the longest interval, in
        /// seconds, each can represent. Character marks a creature prefab whose clocks count only
        /// while untamed; Neutral marks one that must also be aggravated.
        /// </summary>
        private sealed class NativeClockKeys
        {
            internal bool Character;
            internal bool Neutral;
            internal readonly Dictionary<int, double> Ticks = new Dictionary<int, double>();
            internal readonly Dictionary<int, double> Seconds = new Dictionary<int, double>();
        }

        /// <summary>
        /// Catalog for the current sleep keyed by prefab hash, rebuilt in every SuspendSpawning.
        /// </summary>
        private static readonly Dictionary<int, NativeClockKeys> NativeClocks = new Dictionary<int, NativeClockKeys>();
        /// <summary>
        /// Live map of every known world object, read through a FieldRef to scan the whole save.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> WorldObjects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> ScenePrefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        /// <summary>
        /// Active persistent events that spawn enemies, with their start time at sleep start;
        /// ResumeSpawning sets each start to that value plus the night.
        /// </summary>
        private static readonly List<(PersistentEventSystem, PersistentEventSystem.ActivePersistentEvent, double)> PersistentClocks = new List<(PersistentEventSystem, PersistentEventSystem.ActivePersistentEvent, double)>();
        /// <summary>
        /// ZDO keys stamped on an object after its clocks are shifted: the cycle and the stop time
        /// reached. A later ResumeSpawning for the same cycle adds only time after that stop, so
        /// two peers resuming one object never double the shift.
        /// </summary>
        private static readonly int NativeClockCycle = "valheim.epiclootprogressionfix.sleep-clock-cycle".GetStableHashCode();
        private static readonly int NativeClockUntil = "valheim.epiclootprogressionfix.sleep-clock-until".GetStableHashCode();
        /// <summary>
        /// True between SuspendSpawning and ClearSpawning; RememberEntityClocks and
        /// RememberRaidClock do nothing outside it.
        /// </summary>
        private static bool spawningSuspended;
        /// <summary>
        /// This thread's attack scope: the component whose update is running and its lazily
        /// resolved enemy classification. Hooks save the previous value and restore it at their
        /// end, which forms a stack over nested calls.
        /// </summary>
        [ThreadStatic] private static Emission emission;

        private struct Emission
        {
            internal Component Attack;
            internal bool Enemy;
            internal bool Known;
        }

        /// <summary>
        /// Next game time at which ScheduleSpawn prunes dead schedules; ClearSpawnRoutes resets it
        /// to 0, so the first schedule afterwards prunes at once.
        /// </summary>
        private static float nextSchedulePrune;
        /// <summary>
        /// A clock counts as settled only when its age exceeds its longest interval by at least
        /// this many seconds.
        /// </summary>
        private const double SettledMarginSeconds = 1.0;
        /// <summary>
        /// Types from the StarLevelSystem and bounty assemblies, resolved by name in the Initialize
        /// methods; they stay null when those hooks are not installed.
        /// </summary>
        private static Type earthCallerType, shieldType, spikeVisualType, spikeRiseType;
        private static Type raidControlType, raidRunnerType, remoteManagerType, nemesisManagerType, bountyControllerType;
        private static MethodInfo multiplySpawn, creatureCache, accrueRaidTime;
        private static FieldInfo raidAccrualTime;
        /// <summary>
        /// Game time and unscaled time captured at sleep start for mod clocks, and the total
        /// unscaled seconds of completed sleeps that BountyUnscaledTime subtracts.
        /// </summary>
        private static float modGameStarted;
        private static float unscaledStarted;
        private static float pausedUnscaledSeconds;
        /// <summary>
        /// Lets AllowRaidAccrual pass the single accrual CaptureModClocks makes at sleep start.
        /// </summary>
        private static bool accruingBoundary;
        private static ConfigEntry<bool> useVanillaRaids;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> storedLongs;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> storedFloats;
        /// <summary>
        /// Largest per-instance override among attracting pheromone effects; SpawnLimit raises an
        /// entry's batch size to it.
        /// </summary>
        private static int pheromoneMost;
        /// <summary>
        /// Enemy spike visuals whose delayed destroy ExpireVisual counts; EnemyComponent treats
        /// them as enemies even after their owner is gone.
        /// </summary>
        private static readonly HashSet<GameObject> EnemyVisuals = new HashSet<GameObject>();

        /// <summary>
        /// Spawn hooks: the spawn-clock index, native spawners, mod spawners and the spawn list
        /// rewrite.
        /// </summary>
        private static void InitializeSpawning(IntegrationPatches patches)
        {
            ActiveSpawnClocks.Install(patches);
            InitializeNativeSpawnRoutes(patches);
            InitializeModSpawning(patches);
            // The prefix captures the clocks of the list about to be evaluated while Paused; the
            // transpiler makes paused enemy entries look disabled.
            patches.Patch(AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(ObserveSpawnClocks)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(SpawnEligibility)));
        }

        /// <summary>
        /// Captures every clock the sleep must shift. In order: it marks spawning suspended, pauses
        /// enemy invoke schedules, resets the tables and records mod clocks. It then builds the
        /// prefab catalog, grabs the stores, and collects object clocks from the active index or
        /// from a full scan. Last come spawn list and event entries and persistent events.
        /// </summary>
        private static void SuspendSpawning()
        {
            spawningSuspended = true;
            SuspendSpawnRoutes();
            SpawnClocks.Clear();
            SpawnSecondClocks.Clear();
            PersistentClocks.Clear();
            CaptureModClocks();
            // Catch saved objects that were not within this client's loaded zones and therefore lack live prefab IDs.
            CatalogNativeClocks();
            storedLongs = (Dictionary<ZDOID, BinarySearchDictionary<int, long>>)StoredLongsField.GetValue(null);
            storedFloats = (Dictionary<ZDOID, BinarySearchDictionary<int, float>>)StoredFloatsField.GetValue(null);
            // Select returns false while the index is missing, still seeding or stale, and the
            // full scan then covers this sleep.
            if (!ActiveSpawnClocks.Select()) RememberWorldClocks();
            // List and random-event clocks are keyed by list position, so they are collected from
            // each live spawn system.
            foreach (SpawnSystem system in Loaded<SpawnSystem>())
            {
                foreach (SpawnSystemList list in system.m_spawnLists) RememberClocks(system, list.m_spawners, "b_");
                if (RandEventSystem.instance) RememberClocks(system, RandEventSystem.instance.GetCurrentSpawners(), "e_");
            }
            foreach (PersistentEventSystem system in Loaded<PersistentEventSystem>())
                foreach (PersistentEventSystem.ActivePersistentEvent active in system.m_activePersistentEvents.list)
                    if (active.Source.objectsToSpawn.Any(PersistentEnemies)) PersistentClocks.Add((system, active, active.startTime));
        }

        /// <summary>
        /// Shifts captured clocks forward by the skipped night, then clears all capture state.
        /// started and stopped are world ticks, and sleepCycle tags each touched object. Only
        /// objects this peer owns, or unowned ones on the host, are written.
        /// </summary>
        private static void ResumeSpawning(long sleepCycle, long started, long stopped)
        {
            // Time still owed to an object, from the later of the sleep start and the stop already
            // stamped for this cycle up to the stop. With started 1000 s and stopped 1600 s, an
            // object stamped for this cycle until 1300 s is owed 300 s; one stamped for another
            // cycle is owed 600 s.
            long Remaining(ZDO data) => Math.Max(0, stopped - Math.Max(started, data.GetLong(NativeClockCycle) == sleepCycle ? data.GetLong(NativeClockUntil) : started));
            if (!spawningSuspended) return;
            // Finish runs before the loops, so any clocks it remembers are shifted below.
            ActiveSpawnClocks.Finish(started, stopped);
            long duration = Math.Max(0, stopped - started);
            // A ZDO may span several native keys. Resume every associated key once.
            HashSet<ZDO> changed = new HashSet<ZDO>();
            foreach (var clock in SpawnClocks)
            {
                ZDO data = clock.Value;
                // Skips ids that now map to a different ZDO, and objects another peer owns.
                if (ZDOMan.instance.GetZDO(clock.Key.Item1) != data || !data.IsOwner() && !(ZNet.instance.IsServer() && !data.HasOwner())) continue;
                long current = data.GetLong(clock.Key.Item2);
                // Restore the elapsed share with the key's own eligibility interval.
                if (current > 0)
                {
                    // The shift is capped at stopped minus the clock, so no clock passes the stop
                    // time. With started 1000 s and stopped 1600 s, a clock at 900 s moves to 1500
                    // s, while one written at 1400 s during the night moves only to 1600 s.
                    long resumed = current + Math.Min(Remaining(data), Math.Max(0, stopped - current));
                    // A clock still past its longest interval plus the margin after shifting is
                    // eligible either way, so it is not rewritten. For example, a clock at 100 s
                    // becomes 700 s, an age of 900 s, beyond a 60 s limit.
                    if (Settled((stopped - resumed) / (double)TimeSpan.TicksPerSecond, TickLimit(data, clock.Key.Item2))) continue;
                    data.Set(clock.Key.Item2, resumed);
                }
                // An object whose clock is now zero is still stamped, so a later resume for this
                // cycle does not shift a value written afterwards.
                changed.Add(data);
            }
            // Float clocks hold world seconds, so the same rules apply in seconds.
            double durationSeconds = duration / (double)TimeSpan.TicksPerSecond;
            double stopSeconds = stopped / (double)TimeSpan.TicksPerSecond;
            foreach (var clock in SpawnSecondClocks)
            {
                ZDO data = clock.Value;
                if (ZDOMan.instance.GetZDO(clock.Key.Item1) != data || !data.IsOwner() && !(ZNet.instance.IsServer() && !data.HasOwner())) continue;
                float current = data.GetFloat(clock.Key.Item2);
                if (current > 0)
                {
                    float resumed = current + (float)Math.Min(Remaining(data) / (double)TimeSpan.TicksPerSecond, Math.Max(0, stopSeconds - current));
                    if (Settled(stopSeconds - resumed, SecondLimit(data, clock.Key.Item2))) continue;
                    data.Set(clock.Key.Item2, resumed);
                }
                changed.Add(data);
            }
            // Mark the sleep these clocks were already resumed for.
            foreach (ZDO data in changed)
            {
                data.Set(NativeClockCycle, sleepCycle);
                data.Set(NativeClockUntil, stopped);
            }
            // An event that started at 300 s, with a 600 s night, now starts at 900 s, provided it
            // is still active.
            foreach ((PersistentEventSystem system, PersistentEventSystem.ActivePersistentEvent active, double startedSeconds) in PersistentClocks)
                if (system && system.m_activePersistentEvents.list.Contains(active)) active.startTime = startedSeconds + durationSeconds;
            // Mod clocks and invoke schedules are restored before ClearSpawning drops the capture
            // tables.
            ResumeModClocks(sleepCycle, started, stopped);
            ResumeSpawnRoutes();
            ClearSpawning();
        }

        /// <summary>
        /// Drops every capture table and ends the suspended state; LeaveWorld also calls it after
        /// closing any active cycle.
        /// </summary>
        private static void ClearSpawning()
        {
            SpawnClocks.Clear();
            SpawnSecondClocks.Clear();
            PersistentClocks.Clear();
            NativeClocks.Clear();
            storedLongs = null;
            storedFloats = null;
            spawningSuspended = false;
        }

        /// <summary>
        /// Enemy test for a live creature: it is not a player, not tamed, not in the players'
        /// faction, and has MonsterAI. Dverger-faction creatures count only when aggravatable and
        /// their ZDO, found through GameFields.CharacterView, carries the aggravated flag.
        /// </summary>
        private static bool Hostile(Character character)
        {
            if (!character || character.IsPlayer() || character.IsTamed() || character.GetFaction() == Character.Faction.Players) return false;
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (!ai) return false;
            // Dvergr are neutral until aggravated.
            if (character.GetFaction() != Character.Faction.Dverger) return true;
            ZNetView view = GameFields.CharacterView(character);
            return ai.IsAggravatable() && view && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_aggravated);
        }

        // Living hostile creatures stand still until the sleep ends.
        private static bool Halted(Character character) => Hostile(character) && !character.IsDead() && !FreshCreatureSpawns.Waiting(character);

        /// <summary>
        /// Freezes one object and may run every frame for the same object. The first call records
        /// clocks and a snapshot and pauses the object's invoke schedules and particles. Every call
        /// then reapplies frozen constraints, zero velocity and zero animator speed, which undoes
        /// anything that moved the object in between.
        /// </summary>
        private static void Freeze(GameObject instance)
        {
            if (!instance) return;
            ZNetView view = instance.GetComponent<ZNetView>();
            // Vanilla can act before the frozen object has had a normal update.
            if (view && view.IsValid()) RememberEntityClocks(view.GetZDO());
            // Snapshot only once; a second snapshot would record the frozen state and thaw back to
            // it.
            if (!Suspended.TryGetValue(instance, out SuspendedObject saved))
            {
                Rigidbody body = instance.GetComponent<Rigidbody>();
                Character character = instance.GetComponent<Character>();
                Animator[] animators = instance.GetComponentsInChildren<Animator>(true);
                // For a character, velocity comes from the character rather than from the body.
                Suspended.Add(instance, saved = new SuspendedObject
                {
                    Body = body,
                    Constraints = body ? body.constraints : RigidbodyConstraints.None,
                    Velocity = character ? character.GetVelocity() : body ? body.linearVelocity : Vector3.zero,
                    AngularVelocity = body ? body.angularVelocity : Vector3.zero,
                    Animators = animators,
                    Speeds = animators.Select(animator => animator.speed).ToArray(),
                    Particles = instance.GetComponentsInChildren<ParticleSystem>(true).Where(particle => particle.isPlaying).ToArray(),
                    Creature = character as Humanoid,
                    Started = Time.time,
                });
                // Schedules of child components, such as spawners, are paused too.
                PauseObjectSchedules(instance);
                // Pause(false) affects this system alone; the array already lists every child
                // system.
                foreach (ParticleSystem particle in saved.Particles) particle.Pause(false);
            }
            if (saved.Body)
            {
                saved.Body.constraints = RigidbodyConstraints.FreezeAll;
                // Velocities are written only on non-kinematic bodies.
                if (!saved.Body.isKinematic)
                {
                    saved.Body.linearVelocity = Vector3.zero;
                    saved.Body.angularVelocity = Vector3.zero;
                }
            }
            // Destroyed child animators are skipped.
            foreach (Animator animator in saved.Animators)
                if (animator) animator.speed = 0;
        }

        /// <summary>
        /// Undoes one Freeze from its snapshot. Item attack times move by the frozen game time:
        /// frozen at Time.time 100 and restored at 160, every last attack time moves 60 s later, so
        /// no attack becomes ready early.
        /// </summary>
        private static void Restore(GameObject instance, SuspendedObject saved)
        {
            if (!instance) return;
            if (saved.Body)
            {
                saved.Body.constraints = saved.Constraints;
                if (!saved.Body.isKinematic)
                {
                    saved.Body.linearVelocity = saved.Velocity;
                    saved.Body.angularVelocity = saved.AngularVelocity;
                }
            }
            // Speeds pair with animators by index, because both arrays were built from the same
            // list.
            for (int index = 0; index < saved.Animators.Length; index++)
                if (saved.Animators[index]) saved.Animators[index].speed = saved.Speeds[index];
            foreach (ParticleSystem particle in saved.Particles)
                if (particle) particle.Play(false);
            if (saved.Creature)
                foreach (ItemDrop.ItemData item in saved.Creature.GetInventory().GetAllItems())
                    item.m_lastAttackTime += Time.time - saved.Started;
        }

        /// <summary>
        /// Prefix on character updates. While Paused, a halted character is frozen and its update
        /// skipped. A character no longer halted, for example killed, tamed or calmed, is thawed at
        /// once instead of waiting for release.
        /// </summary>
        private static bool AllowCharacter(Character __instance)
        {
            if (!Paused) return true;
            if (Halted(__instance))
            {
                Freeze(__instance.gameObject);
                return false;
            }
            // Restore elapsed cooldowns and animator state when the character becomes allowed again.
            if (__instance && Suspended.TryGetValue(__instance.gameObject, out SuspendedObject saved))
            {
                Restore(__instance.gameObject, saved);
                Suspended.Remove(__instance.gameObject);
            }
            return true;
        }
        /// <summary>
        /// Both defer to AllowCharacter for the owning character and skip the lookup outside
        /// Paused.
        /// </summary>
        private static bool AllowAI(BaseAI __instance) => !Paused || AllowCharacter(__instance.GetComponent<Character>());
        private static bool AllowAnimation(CharacterAnimEvent __instance) => !Paused || AllowCharacter(__instance.GetComponentInParent<Character>());
        /// <summary>
        /// Postfix at load, so a creature that appears mid-sleep is frozen before it acts.
        /// </summary>
        private static void CharacterLoaded(Character __instance)
        {
            if (Paused && Halted(__instance)) Freeze(__instance.gameObject);
        }

        // One activation can split or hatch into several projectiles.
        private static void RememberAttack(Component __instance, Character owner)
        {
            // A known owner decides; otherwise the attack takes the classification of the emission
            // running around its Setup.
            bool enemy = owner ? Hostile(owner) : EnemyEmission();
            AttackSources.GetOrCreateValue(__instance).Enemy = enemy;
            // A projectile may be owned by the server and locally simulated by a client.
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner writes the flag; other peers read it in EnemyAttack.
            if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(EnemyAttackKey, enemy);
            if (Paused && enemy) Freeze(__instance.gameObject);
        }
        /// <summary>
        /// Awake postfix for objects created inside an enemy emission; other objects are left for
        /// Setup to classify.
        /// </summary>
        private static void RememberEmittedAttack(Component __instance)
        {
            if (EnemyEmission()) RememberAttack(__instance, null);
        }
        /// <summary>
        /// Looks first at the local record, then the networked flag, then the private owner of a
        /// projectile or area effect.
        /// </summary>
        private static bool EnemyAttack(Component instance)
        {
            if (AttackSources.TryGetValue(instance, out AttackSource recorded)) return recorded.Enemy;
            ZNetView view = instance.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.GetZDO().GetBool(EnemyAttackKey)) return true;
            if (instance is Projectile projectile) return Hostile(ProjectileOwner(projectile));
            return instance is Aoe area && Hostile(AreaOwner(area));
        }

        /// <summary>
        /// Classifies the current emission's attack on first use and caches the result in the same
        /// scope.
        /// </summary>
        private static bool EnemyEmission()
        {
            // The creature's caller may begin its own attack before the callee's Awake runs.
            if (!emission.Known)
            {
                emission.Enemy = emission.Attack != null && EnemyAttack(emission.Attack);
                emission.Known = true;
            }
            return emission.Enemy;
        }
        /// <summary>
        /// Starts a scope whose classification is already known and returns the previous scope for
        /// the finalizer.
        /// </summary>
        private static void BeginEmission(bool enemy, out Emission previous)
        {
            previous = emission;
            emission = new Emission { Enemy = enemy, Known = true };
        }

        /// <summary>
        /// Prefix for attack update and hit methods. It opens a scope for this component without
        /// resolving it, so classification costs nothing outside Paused. While Paused, an enemy
        /// attack is frozen and its method skipped.
        /// </summary>
        private static bool AllowAttack(Component __instance, out Emission __state)
        {
            __state = emission;
            emission = new Emission { Attack = __instance };
            // When not Paused, the || short-circuits and EnemyEmission is never evaluated.
            if (!Paused || !EnemyEmission()) return true;
            Freeze(__instance.gameObject);
            return false;
        }
        /// <summary>
        /// Finalizer that restores the caller's scope.
        /// </summary>
        private static void EndAttack(Emission __state)
        {
            // A moment retains the classification resolved during its first FixedUpdate.
            if (!__state.Known && emission.Known && __state.Attack != null && __state.Attack == emission.Attack) __state = emission;
            emission = __state;
        }
        /// <summary>
        /// Prefix on transform sync. Characters follow AllowCharacter, enemy projectiles and area
        /// effects are frozen, and every other synced object keeps syncing.
        /// </summary>
        private static bool AllowTransform(ZSyncTransform __instance)
        {
            if (!Paused) return true;
            Character character = __instance.GetComponent<Character>();
            if (character) return AllowCharacter(character);
            Component source = __instance.GetComponent<Projectile>();
            if (!source) source = __instance.GetComponent<Aoe>();
            if (!source || !EnemyAttack(source)) return true;
            Freeze(__instance.gameObject);
            return false;
        }

        /// <summary>
        /// Enemy test for a hit. With a living attacker it follows Hostile. Without one, an
        /// EnemyHit hit type counts, and otherwise the surrounding emission decides.
        /// </summary>
        private static bool EnemyHit(HitData hit)
        {
            if (hit == null) return false;
            Character attacker = hit.GetAttacker();
            if (!attacker)
            {
                if (hit.m_hitType == HitData.HitType.EnemyHit) return true;
                // Non-physical environmental hits still need to wait through the night.
                return EnemyEmission();
            }
            return Hostile(attacker);
        }
        /// <summary>
        /// Prefix on damage methods; returning false drops the hit.
        /// </summary>
        private static bool AllowHit(HitData hit) => !Paused || !EnemyHit(hit);

        /// <summary>
        /// Records whether a periodic effect came from an enemy, using the hit
        /// CorpseRotKillCredit.HitReceivedBy reports for the effect's character. Hits without an
        /// attacker leave any earlier record unchanged.
        /// </summary>
        private static void RememberPeriodic(StatusEffect effect)
        {
            HitData hit = CorpseRotKillCredit.HitReceivedBy(GameFields.EffectCharacter(effect));
            if (hit == null || !hit.GetAttacker()) return;
            PeriodicSources.GetOrCreateValue(effect).Enemy = EnemyHit(hit);
        }
        /// <summary>
        /// Prefix on poison application that also puts into __state whether this call is a full
        /// tick, so the postfix records the source.
        /// </summary>
        private static bool BeforePoison(SE_Poison __instance, float damage, out bool __state)
        {
            bool allow = !Paused || !EnemyHit(CorpseRotKillCredit.HitReceivedBy(GameFields.EffectCharacter(__instance)));
            // A full poison tick is the native unit of poison damage, healing, side effects, and the Queen counter.
            __state = allow && damage >= GameFields.PoisonLeft(__instance);
            return allow;
        }
        /// <summary>
        /// Postfix that records the source only after a permitted full tick.
        /// </summary>
        private static void AfterPoison(SE_Poison __instance, bool __state)
        {
            if (__state) RememberPeriodic(__instance);
        }
        /// <summary>
        /// Prefix on fire and spirit burning; the postfix records the source only when the original
        /// returned true.
        /// </summary>
        private static bool AllowBurn(SE_Burning __instance) => !Paused || !EnemyHit(CorpseRotKillCredit.HitReceivedBy(GameFields.EffectCharacter(__instance)));
        private static void AfterBurn(SE_Burning __instance, bool __result)
        {
            if (__result) RememberPeriodic(__instance);
        }

        /// <summary>
        /// Prefix on periodic poison and burning updates: effects with no record, or a non-enemy
        /// record, keep ticking.
        /// </summary>
        private static bool AllowPeriodic(StatusEffect __instance)
        {
            return !Paused || !PeriodicSources.TryGetValue(__instance, out AttackSource source) || !source.Enemy;
        }

        /// <summary>
        /// True for a prefab that is an enemy itself, or that can produce one through a
        /// SpawnAbility or any child SpawnArea.
        /// </summary>
        private static bool EnemyProduct(GameObject prefab)
        {
            if (!prefab) return false;
            if (EnemyPrefab(prefab)) return true;
            SpawnAbility ability = prefab.GetComponent<SpawnAbility>();
            // Server-scripted attacks are replicas that can emit while a night sleep watches clients.
            if (ability && ability.m_spawnPrefab.Any(EnemyPrefab)) return true;
            return prefab.GetComponentsInChildren<SpawnArea>(true).Any(area => area.m_prefabs.Any(entry => EnemyPrefab(entry.m_prefab)));
        }

        /// <summary>
        /// Decides whether a component can create enemies by inspecting what it would spawn. Eggs
        /// marked tamed, and grow-ups that inherit a tamed parent's tameness, never count. Other
        /// types count when listed in GlobalSpawnProducers or attached to an enemy.
        /// </summary>
        private static bool EnemyProducer(MonoBehaviour source)
        {
            if (!source) return false;
            switch (source)
            {
                case CreatureSpawner spawner: return EnemyProduct(spawner.m_creaturePrefab);
                case SpawnArea area: return area.m_prefabs.Any(entry => EnemyProduct(entry.m_prefab));
                case TriggerSpawner trigger: return trigger.m_creaturePrefabs.Any(EnemyProduct);
                case SpawnPrefab vanilla: return EnemyProduct(vanilla.m_prefab);
                case SpawnOnDamaged damaged: return EnemyProduct(damaged.m_spawnOnDamage);
                case EggHatch egg: return EnemyProduct(egg.m_spawnPrefab);
                case EggGrow egg: return !egg.m_tamed && EnemyProduct(egg.m_grownPrefab);
                case Growup grown:
                {
                    Character character = grown.GetComponent<Character>();
                    return !(grown.m_inheritTame && character && character.IsTamed()) && (EnemyProduct(grown.m_grownPrefab) || grown.m_altGrownPrefabs != null && grown.m_altGrownPrefabs.Any(entry => EnemyProduct(entry.m_prefab)));
                }
                case OfferingBowl bowl: return EnemyProduct(bowl.m_bossPrefab);
                // A spawn ability counts when it is itself an enemy attack or when it spawns an
                // enemy.
                case SpawnAbility ability: return EnemyAttack(ability) || ability.m_spawnPrefab.Any(EnemyProduct);
                default: return GlobalSpawnProducers.Contains(source.GetType()) || EnemyComponent(source);
            }
        }

        /// <summary>
        /// Mod types whose every spawn is treated as an enemy spawn; InitializeModSpawning fills
        /// it.
        /// </summary>
        private static readonly HashSet<Type> GlobalSpawnProducers = new HashSet<Type>();

        /// <summary>
        /// Blocks native spawners and their delayed routes while Paused, and routes their Invoke
        /// calls through ScheduleSpawn so pending delays can be paused and resumed with their
        /// remainder.
        /// </summary>
        private static void InitializeNativeSpawnRoutes(IntegrationPatches patches)
        {
            // One prefix is shared by every listed method; AllowSpawnProcedure reads the method
            // name from __originalMethod.
            HarmonyMethod global = new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSpawnProcedure)) { priority = 800 };
            foreach ((Type type, string method) in new[] {
                (typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner)), (typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn)),
                (typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn)), (typeof(SpawnArea), nameof(SpawnArea.SpawnOne)),
                (typeof(TriggerSpawner), nameof(TriggerSpawner.TrySpawning)), (typeof(TriggerSpawner), "Spawn"),
                (typeof(SpawnPrefab), "TrySpawn"), (typeof(SpawnOnDamaged), nameof(SpawnOnDamaged.OnDamaged)),
                (typeof(EggHatch), nameof(EggHatch.CheckSpawn)), (typeof(EggHatch), "Hatch"),
                (typeof(EggGrow), nameof(EggGrow.GrowUpdate)), (typeof(Growup), nameof(Growup.GrowUpdate)),
                (typeof(OfferingBowl), nameof(OfferingBowl.Interact)), (typeof(OfferingBowl), nameof(OfferingBowl.UseItem)), (typeof(OfferingBowl), "RPC_SpawnBoss"), (typeof(OfferingBowl), "DelayedSpawnBoss"),
                (typeof(DropProjectileOverDistance), nameof(DropProjectileOverDistance.FixedUpdate)), (typeof(DropProjectileOverDistance), nameof(DropProjectileOverDistance.SpawnProjectile)),
                (typeof(TimedDestruction), nameof(TimedDestruction.DestroyNow)), (typeof(Tameable), nameof(Tameable.TamingUpdate))
            })
                patches.Patch(AccessTools.Method(type, method), global);
            // Tameable's update is keyed as "Update", which AllowSpawn never treats as a fired
            // schedule.
            patches.Patch(AccessTools.Method(typeof(Tameable), "Update"),
                new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSpawnUpdate)) { priority = 800 });

            // A weighted group is refused whole when any member spawns an enemy.
            patches.Patch(AccessTools.Method(typeof(CreatureSpawner.Group), nameof(CreatureSpawner.Group.SpawnWeighted)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSpawnGroup)) { priority = 800 });
            // Random events are refused outright while Paused, whatever they spawn.
            foreach (string method in new[] { nameof(RandEventSystem.FixedUpdate), nameof(RandEventSystem.StartRandomEvent) })
                patches.Patch(AccessTools.Method(typeof(RandEventSystem), method), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowEnemyEvent)) { priority = 800 });
            patches.Patch(AccessTools.Method(typeof(SE_Spawn), nameof(SE_Spawn.UpdateStatusEffect)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSpawnEffect)) { priority = 800 });
            // The postfix wraps the returned coroutine; the Setup prefix classifies the ability by
            // its owner.
            patches.Patch(AccessTools.Method(typeof(SpawnAbility), nameof(SpawnAbility.Spawn)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(WaitForSpawnAbility)));
            // Natives such as Queen use Awake rather than setting an owner for summons.
            patches.Patch(AccessTools.Method(typeof(SpawnAbility), nameof(SpawnAbility.Setup)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(RememberAttack)));
            patches.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.Start)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSpawnAttack)) { priority = 800 });
            // Persistent events are refused at start and at object creation when they spawn
            // enemies, and the Update transpiler makes running ones ignore the night.
            patches.Patch(AccessTools.Method(typeof(PersistentEventSystem), nameof(PersistentEventSystem.RPC_RequestStartEvent)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowPersistentEvent)) { priority = 800 });
            patches.Patch(AccessTools.Method(typeof(PersistentEventSystem.ObjectSpawnSettings), nameof(PersistentEventSystem.ObjectSpawnSettings.Create)), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowPersistentObjects)) { priority = 800 });
            patches.Patch(AccessTools.Method(typeof(PersistentEventSystem), "Update"), null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(PersistentEventClock)));
            // These methods schedule spawns; their Invoke, InvokeRepeating and IsInvoking calls
            // are redirected through this class.
            foreach ((Type type, string method) in new[] {
                (typeof(CreatureSpawner), "Awake"), (typeof(SpawnArea), "Awake"),
                (typeof(SpawnPrefab), "Start"), (typeof(EggHatch), "Start"),
                (typeof(EggGrow), "Start"), (typeof(Growup), "Start"), (typeof(OfferingBowl), "SpawnBoss"),
                (typeof(Tameable), "Awake")
            })
                patches.Patch(AccessTools.Method(type, method), null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(TrackSpawnInvokes)));
            // Keeps a paused boss spawn reported as queued.
            patches.Patch(AccessTools.Method(typeof(OfferingBowl), nameof(OfferingBowl.IsBossSpawnQueued)), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(BossStillQueued)));
            // Every Trigger overload is rewritten.
            foreach (MethodInfo destruction in AccessTools.GetDeclaredMethods(typeof(TimedDestruction)).Where(method => method.Name == nameof(TimedDestruction.Trigger)))
                patches.Patch(destruction, null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(TrackSpawnInvokes)));
        }

        /// <summary>
        /// Prefix that uses the patched method's name as the schedule key.
        /// </summary>
        private static bool AllowSpawnProcedure(MonoBehaviour __instance, MethodBase __originalMethod) => AllowSpawn(__instance, __originalMethod.Name);
        // Server owners also run Tameable.Update while clients do not.
        private static bool AllowSpawnUpdate(MonoBehaviour __instance) => AllowSpawn(__instance, "Update");

        /// <summary>
        /// Shared spawn gate. While Paused, an enemy producer records its parent object's clocks,
        /// pauses the schedule for this method if one exists, and is skipped. Otherwise a call to a
        /// tracked scheduled target counts as the invoke firing: a repeating schedule's due time
        /// moves one period ahead, and a one-shot schedule is dropped.
        /// </summary>
        private static bool AllowSpawn(MonoBehaviour __instance, string method)
        {
            if (Paused && EnemyProducer(__instance))
            {
                // A spawner may survive a zone while its native producer schedule is intentionally aside.
                ZNetView owner = __instance.GetComponentInParent<ZNetView>();
                if (owner && owner.IsValid()) { RememberEntityClocks(owner.GetZDO()); RememberRaidClock(owner.GetZDO()); }
                if (SpawnSchedules.TryGetValue((__instance, method), out SpawnSchedule pausedProducer)) PauseSchedule(pausedProducer);
                return false;
            }
            if (method != "Update" && method != "FixedUpdate" && SpawnSchedules.TryGetValue((__instance, method), out SpawnSchedule schedule))
            {
                // A schedule repeating every 30 s that fires at Time.time 200 is next due at 230.
                if (schedule.Repeat > 0) schedule.Due = Time.time + schedule.Repeat;
                else SpawnSchedules.Remove((__instance, method));
            }
            return true;
        }

        /// <summary>
        /// Groups enumerate their spawners, and one enemy creature prefab blocks the whole group.
        /// </summary>
        private static bool AllowSpawnGroup(CreatureSpawner.Group __instance)
        {
            return !Paused || !__instance.Any(spawner => EnemyProduct(spawner.m_creaturePrefab));
        }
        /// <summary>
        /// Blocks every random event and mod event method it prefixes while Paused.
        /// </summary>
        private static bool AllowEnemyEvent() => !Paused;

        /// <summary>
        /// Spawn effects are refused on a hostile carrier, or when the spawned prefab produces
        /// enemies.
        /// </summary>
        private static bool AllowSpawnEffect(SE_Spawn __instance)
        {
            return !Paused || !Hostile(GameFields.EffectCharacter(__instance)) && !EnemyProduct(__instance.m_prefab);
        }

        /// <summary>
        /// Attacks are refused for hostile users, or when the attack projectile produces enemies.
        /// </summary>
        private static bool AllowSpawnAttack(Attack __instance, Humanoid character)
        {
            return !Paused || !Hostile(character) && !EnemyProduct(__instance.m_attackProjectile);
        }

        /// <summary>
        /// Reads the private prefab list of one event object setting.
        /// </summary>
        private static bool PersistentEnemies(PersistentEventSystem.ObjectSpawnSettings settings)
        {
            return ((List<GameObject>)EventPrefabs.GetValue(settings)).Any(EnemyProduct);
        }
        private static bool AllowPersistentObjects(PersistentEventSystem.ObjectSpawnSettings __instance) => !Paused || !PersistentEnemies(__instance);
        /// <summary>
        /// Refuses to start an event when any of its object settings spawns enemies; sourceEventId
        /// indexes m_possibleEvents.
        /// </summary>
        private static bool AllowPersistentEvent(PersistentEventSystem __instance, int sourceEventId)
        {
            if (!Paused) return true;
            return !__instance.m_possibleEvents[sourceEventId].objectsToSpawn.Any(PersistentEnemies);
        }

        /// <summary>
        /// Replacement for the single startTime read in PersistentEventSystem.Update. While Paused,
        /// an enemy event's start appears moved forward by the world time since the sleep began.
        /// Started at 1000 s, with the sleep begun at 5000 s and now 5600 s, the check reads 1600
        /// s, so no time has passed.
        /// </summary>
        private static double PausedEventStart(PersistentEventSystem.ActivePersistentEvent active)
        {
            double started = active.startTime;
            if (Paused && active.Source.objectsToSpawn.Any(PersistentEnemies))
                return started + Math.Max(0d, ZNet.instance.GetTimeSeconds() - worldStarted / 1e7d);
            return started;
        }
        /// <summary>
        /// The field load consumes the event object on the stack, just as the static call does.
        /// </summary>
        private static IEnumerable<CodeInstruction> PersistentEventClock(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo start = AccessTools.Field(typeof(PersistentEventSystem.ActivePersistentEvent), nameof(PersistentEventSystem.ActivePersistentEvent.startTime));
            var reads = code.Where(instruction => instruction.LoadsField(start)).ToArray();
            if (reads.Length != 1) throw new InvalidOperationException("The native persistent-event expiration check changed.");
            reads[0].opcode = OpCodes.Call;
            reads[0].operand = AccessTools.Method(typeof(SleepEnemyPause), nameof(PausedEventStart));
            return code;
        }

        // Hold a native delay coroutine rather than delayed Invoke, which is absent while the component is paused.
        private static void WaitForSpawnAbility(SpawnAbility __instance, ref IEnumerator __result)
        {
            // The hold re-checks the instance each frame, so a destroyed ability no longer waits.
            if (EnemyProducer(__instance)) __result = HoldSpawnRoutine(__result, () => __instance && EnemyProducer(__instance));
        }

        // Runs a spawn coroutine but holds it, and its waits, while an enemy spawn is paused.
        private static IEnumerator HoldSpawnRoutine(IEnumerator routine, Func<bool> enemy)
        {
            // World at start; if it is replaced, the routine ends instead of spawning into the new
            // world.
            ZNet network = ZNet.instance;
            try
            {
                while (true)
                {
                    while (Paused && enemy() && network == ZNet.instance) yield return null;
                    if (network && network != ZNet.instance) yield break;
                    // The wrapped routine advances one step only after the pause condition clears.
                    if (!routine.MoveNext()) yield break;
                    // Waits are re-run frame by frame so that only unpaused frames count. A 5 s
                    // wait with 2 s elapsed, then a 30 s pause, then 3 s more, ends after 5 s of
                    // unpaused time.
                    if (routine.Current is WaitForSeconds wait)
                    {
                        float remaining = (float)WaitDuration.GetValue(wait);
                        while (remaining > 0f)
                        {
                            yield return null;
                            if (!Paused || !enemy()) remaining -= Time.deltaTime;
                        }
                    }
                    else if (routine.Current is WaitForSecondsRealtime realtime)
                    {
                        float remaining = realtime.waitTime;
                        float last = Time.realtimeSinceStartup;
                        while (remaining > 0f)
                        {
                            yield return null;
                            float now = Time.realtimeSinceStartup;
                            if (!Paused || !enemy()) remaining -= now - last;
                            last = now;
                        }
                    }
                    else if (routine.Current is IEnumerator nested) yield return HoldSpawnRoutine(nested, enemy);
                    else yield return routine.Current;
                }
            }
            finally
            {
                (routine as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Transpiler for methods that schedule spawns. IsInvoking(string), Invoke(string, float)
        /// and InvokeRepeating(string, float, float) become static helpers that take the component
        /// already on the stack as their first argument. Only Invoke and InvokeRepeating
        /// replacements are counted, and zero replacements throw.
        /// </summary>
        private static IEnumerable<CodeInstruction> TrackSpawnInvokes(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int changed = 0;
            MethodInfo once = AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.Invoke), new[] { typeof(string), typeof(float) });
            MethodInfo repeating = AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.InvokeRepeating));
            MethodInfo active = AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.IsInvoking), new[] { typeof(string) });
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(active))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(SleepEnemyPause), nameof(SpawnIsInvoking));
                    continue;
                }
                if (!instruction.Calls(once) && !instruction.Calls(repeating)) continue;
                string helper = instruction.Calls(once) ? nameof(ScheduleSpawnOnce) : nameof(ScheduleSpawnRepeating);
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(SleepEnemyPause), helper);
                changed++;
            }
            if (changed == 0) throw new InvalidOperationException("A native spawn invocation schedule changed.");
            return code;
        }

        private static void ScheduleSpawnOnce(MonoBehaviour source, string method, float delay) => ScheduleSpawn(source, method, delay, 0);
        private static void ScheduleSpawnRepeating(MonoBehaviour source, string method, float delay, float repeat) => ScheduleSpawn(source, method, delay, repeat);
        /// <summary>
        /// Paused schedules still report as invoking even though their native invoke is cancelled,
        /// so rewritten code that checks IsInvoking sees them as pending.
        /// </summary>
        private static bool SpawnIsInvoking(MonoBehaviour source, string method) => SpawnSchedules.TryGetValue((source, method), out SpawnSchedule schedule) && schedule.Paused || source.IsInvoking(method);

        /// <summary>
        /// Replacement for Invoke and InvokeRepeating. Schedules from TimedDestruction or enemy
        /// producers are tracked. One created while Paused by an enemy producer is only recorded,
        /// with no native invoke, and starts from its full delay at resume.
        /// </summary>
        private static void ScheduleSpawn(MonoBehaviour source, string method, float delay, float repeat)
        {
            // Keep only schedules that are paused or still active on their MonoBehaviour.
            if (Time.time >= nextSchedulePrune)
            {
                // Prunes at most once every 10 s of game time, dropping schedules whose component
                // is destroyed or whose unpaused invoke has ended.
                nextSchedulePrune = Time.time + 10f;
                foreach (KeyValuePair<(MonoBehaviour, string), SpawnSchedule> pair in SpawnSchedules.ToArray())
                    if (!pair.Value.Source || !pair.Value.Paused && !pair.Value.Source.IsInvoking(pair.Value.Method)) SpawnSchedules.Remove(pair.Key);
            }
            // Nothing is tracked while the game is missing or shutting down, but the native invoke
            // still starts.
            if (Game.instance && !Game.instance.IsShuttingDown() && (source is TimedDestruction || EnemyProducer(source)))
            {
                var schedule = new SpawnSchedule { Source = source, Method = method, Due = Time.time + delay, Repeat = repeat, Remaining = delay, Paused = Paused && EnemyProducer(source) };
                SpawnSchedules[(source, method)] = schedule;
                if (schedule.Paused) return;
            }
            if (repeat > 0f) source.InvokeRepeating(method, delay, repeat);
            else source.Invoke(method, delay);
        }

        /// <summary>
        /// Turns a running invoke into a paused remainder: due at 130 s and paused at 100 s leaves
        /// 30 s. A schedule already paused, or no longer invoking, is left alone.
        /// </summary>
        private static void PauseSchedule(SpawnSchedule schedule)
        {
            if (schedule.Paused || !schedule.Source || !schedule.Source.IsInvoking(schedule.Method)) return;
            schedule.Remaining = Mathf.Max(0f, schedule.Due - Time.time);
            schedule.Source.CancelInvoke(schedule.Method);
            schedule.Paused = true;
        }

        /// <summary>
        /// Pauses every enemy schedule at sleep start.
        /// </summary>
        private static void SuspendSpawnRoutes()
        {
            foreach (SpawnSchedule schedule in SpawnSchedules.Values)
                if (schedule.Source && EnemyProducer(schedule.Source)) PauseSchedule(schedule);
        }

        /// <summary>
        /// Pauses schedules owned by a frozen object or any of its children.
        /// </summary>
        private static void PauseObjectSchedules(GameObject instance)
        {
            foreach (SpawnSchedule schedule in SpawnSchedules.Values)
                if (schedule.Source && (schedule.Source.gameObject == instance || schedule.Source.transform.IsChildOf(instance.transform)) && EnemyProducer(schedule.Source)) PauseSchedule(schedule);
        }

        /// <summary>
        /// Restarts paused schedules with their remainder. With 30 s left at Time.time 400, a
        /// schedule fires at 430, and a repeating one keeps its original period afterwards.
        /// </summary>
        private static void ResumeSpawnRoutes()
        {
            foreach (var pair in SpawnSchedules.ToArray())
            {
                SpawnSchedule schedule = pair.Value;
                if (!schedule.Source) { SpawnSchedules.Remove(pair.Key); continue; }
                if (!schedule.Paused) continue;
                schedule.Paused = false;
                schedule.Due = Time.time + schedule.Remaining;
                if (schedule.Repeat > 0f) schedule.Source.InvokeRepeating(schedule.Method, schedule.Remaining, schedule.Repeat);
                else schedule.Source.Invoke(schedule.Method, schedule.Remaining);
            }
        }

        /// <summary>
        /// Postfix: IsBossSpawnQueued reports true while the delayed boss spawn is paused, because
        /// that invoke was cancelled.
        /// </summary>
        private static void BossStillQueued(OfferingBowl __instance, ref bool __result)
        {
            if (SpawnSchedules.TryGetValue((__instance, "DelayedSpawnBoss"), out SpawnSchedule schedule) && schedule.Paused) __result = true;
        }

        private static void ClearSpawnRoutes()
        {
            SpawnSchedules.Clear();
            nextSchedulePrune = 0f;
        }

        /// <summary>
        /// Enemy test for a prefab: it has MonsterAI and a Character outside the players' and
        /// Dverger factions.
        /// </summary>
        private static bool EnemyPrefab(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<MonsterAI>()) return false;
            Character character = prefab.GetComponent<Character>();
            // Dvergr spawn unaggravated and are not counted as enemies.
            return character && character.m_faction != Character.Faction.Players && character.m_faction != Character.Faction.Dverger;
        }
        /// <summary>
        /// A spawn entry counts when its prefab is an enemy, or when it hunts players and has
        /// MonsterAI, which includes Dverger hunters.
        /// </summary>
        private static bool EnemySpawn(SpawnSystem.SpawnData spawn) => EnemyPrefab(spawn.m_prefab) || spawn.m_huntPlayer && spawn.m_prefab && spawn.m_prefab.GetComponent<MonsterAI>();
        /// <summary>
        /// Replacement for the m_enabled read: enemy entries look disabled while Paused, and others
        /// keep their own flag.
        /// </summary>
        private static bool SpawnEnabled(SpawnSystem.SpawnData spawn) => spawn.m_enabled && (!Paused || !EnemySpawn(spawn));

        /// <summary>
        /// Transpiler that requires exactly one m_enabled load; the static call consumes the same
        /// SpawnData reference.
        /// </summary>
        private static IEnumerable<CodeInstruction> SpawnEligibility(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo enabled = AccessTools.Field(typeof(SpawnSystem.SpawnData), nameof(SpawnSystem.SpawnData.m_enabled));
            var reads = code.Where(instruction => instruction.LoadsField(enabled)).ToArray();
            if (reads.Length != 1) throw new InvalidOperationException("The native spawn eligibility check changed.");
            reads[0].opcode = OpCodes.Call;
            reads[0].operand = AccessTools.Method(typeof(SleepEnemyPause), nameof(SpawnEnabled));
            return code;
        }

        // Key clocks by the spawn ZDO and the native salted entry name.
        private static void RememberClocks(SpawnSystem system, List<SpawnSystem.SpawnData> spawners, string salt)
        {
            ZNetView owner = system.GetComponent<ZNetView>();
            if (!owner || !owner.IsValid() || spawners == null) return;
            ZDO data = owner.GetZDO();
            for (int index = 0; index < spawners.Count; index++)
            {
                SpawnSystem.SpawnData spawner = spawners[index];
                if (!EnemySpawn(spawner)) continue;
                // With salt "b_" and prefab name "X" at index 0 the string is "b_X1", and its
                // stable hash is the key.
                int key = (salt + spawner.m_prefab.name + (index + 1)).GetStableHashCode();
                RememberTick(data, key);
            }
        }

        /// <summary>
        /// Adds a tick clock only when it is positive and not already captured.
        /// </summary>
        private static void RememberTick(ZDO data, int key)
        {
            if (data.GetLong(key) > 0 && !SpawnClocks.ContainsKey((data.m_uid, key))) SpawnClocks.Add((data.m_uid, key), data);
        }
        /// <summary>
        /// Keeps the longest limit per key, because several entries can share one key.
        /// </summary>
        private static void Limit(Dictionary<int, double> keys, int key, double seconds) => keys[key] = keys.TryGetValue(key, out double current) ? Math.Max(current, seconds) : seconds;
        // Server owners may spawn the largest configured batch; berserkers use their larger fixed attempt interval.
        private static double SpawnLimit(SpawnSystem.SpawnData spawn) => (spawn.m_maxSpawned == 0 ? 1d : Math.Max(spawn.m_maxSpawned, pheromoneMost)) * (OrdinaryCreatureSpawns.Berserker(spawn) ? Math.Max(spawn.m_spawnInterval, 4000f) : spawn.m_spawnInterval);

        /// <summary>
        /// Records each enemy entry's key with SpawnLimit, which is batch size times interval. A
        /// maximum of 3, a pheromone maximum of 5 and an interval of 1000 s give 5000 s; a zero
        /// maximum counts as one.
        /// </summary>
        private static void SpawnKeys(NativeClockKeys keys, List<SpawnSystem.SpawnData> spawners, string salt)
        {
            if (spawners == null) return;
            for (int index = 0; index < spawners.Count; index++)
                if (EnemySpawn(spawners[index])) Limit(keys.Ticks, (salt + spawners[index].m_prefab.name + (index + 1)).GetStableHashCode(), SpawnLimit(spawners[index]));
        }

        private static void CatalogNativeClocks() => BuildClockCatalog(NativeClocks);

        /// <summary>
        /// Builds a prefab catalog from every scene prefab: spawn system lists and events with
        /// their batch limits, creature spawner respawn and daily timers, and trigger spawner
        /// intervals. It also covers egg growth, a seconds clock, and creature spawn, regeneration
        /// and feeding clocks. Only prefabs with at least one key are kept.
        /// </summary>
        private static void BuildClockCatalog(Dictionary<int, NativeClockKeys> catalog)
        {
            catalog.Clear();
            if (!ZNetScene.instance) return;
            // Without ObjectDB the maximum is int.MaxValue, which becomes the batch factor of
            // every entry with a nonzero maximum. With no attracting pheromone, DefaultIfEmpty
            // yields 0 and entries keep their own maximum.
            pheromoneMost = ObjectDB.instance ? ObjectDB.instance.m_StatusEffects.OfType<SE_Stats>().Where(effect => effect.m_pheromoneTarget != null && !effect.m_pheromoneFlee).Select(effect => effect.m_pheromoneMaxInstanceOverride).DefaultIfEmpty().Max() : int.MaxValue;
            AltBiome[] overrides = AltBiomeList.m_altBiomes.Distinct().ToArray();
            foreach (KeyValuePair<int, GameObject> namedPrefab in ScenePrefabs(ZNetScene.instance))
            {
                GameObject prefab = namedPrefab.Value;
                if (!prefab) continue;
                NativeClockKeys keys = new NativeClockKeys();
                if (prefab.GetComponent<SpawnSystem>() is SpawnSystem system)
                {
                    foreach (SpawnSystemList list in system.m_spawnLists) SpawnKeys(keys, list.m_spawners, "b_");
                    if (RandEventSystem.instance)
                        foreach (RandomEvent randomEvent in RandEventSystem.instance.m_events) SpawnKeys(keys, randomEvent.m_spawn, "e_");
                    foreach (AltBiome mapping in overrides)
                        SpawnKeys(keys, mapping.m_spawn, "m" + Array.IndexOf(overrides, mapping));
                }
                if (prefab.GetComponent<CreatureSpawner>() is CreatureSpawner creature)
                {
                    // Respawn minutes become seconds.
                    if (EnemyProduct(creature.m_creaturePrefab)) Limit(keys.Ticks, ZDOVars.s_aliveTime, Math.Max(0d, creature.m_respawnTimeMinuts) * 60d);
                    // Dyrnwyn fragments are deterministic server save state that
                    // reappears at sunrise even when no creature or ZDO exists.
                    if (EnemyProduct(creature.m_creaturePrefab)
                        && DyrnwynFragments.ReturnsDaily(prefab.name))
                        Limit(
                            keys.Ticks,
                            ZDOVars.s_aliveTime,
                            EnvMan.instance ? EnvMan.instance.m_dayLengthSec
                                : double.PositiveInfinity);
                }
                // The trigger's minimum interval is also multiplied by 60.
                if (prefab.GetComponent<TriggerSpawner>() is TriggerSpawner trigger && trigger.m_creaturePrefabs.Any(EnemyProduct)) Limit(keys.Ticks, ZDOVars.s_spawnTime, Math.Max(0d, trigger.m_minSpawnInterval) * 60d);
                if (prefab.GetComponent<EggGrow>() is EggGrow egg && !egg.m_tamed && EnemyProduct(egg.m_grownPrefab)) Limit(keys.Seconds, ZDOVars.s_growStart, Math.Max(0d, egg.m_growTime));
                // Creature prefabs set Character, so ClockOwner checks the object's tamed and
                // aggravated flags.
                if (prefab.GetComponent<Character>() is Character character && prefab.GetComponent<MonsterAI>() && character.m_faction != Character.Faction.Players)
                {
                    keys.Character = true;
                    // Dvergr only count once they are aggravated.
                    keys.Neutral = character.m_faction == Character.Faction.Dverger;
                    Growup grown = prefab.GetComponent<Growup>();
                    // Spawn time is held for at least 5 s or the growth time, whichever is longer.
                    Limit(keys.Ticks, ZDOVars.s_spawnTime, Math.Max(grown ? grown.m_growTime : 0d, 5));
                    Limit(keys.Ticks, ZDOVars.s_worldTimeHash, Math.Max(0d, character.m_regenAllHPTime));
                    Tameable tameable = prefab.GetComponent<Tameable>();
                    if (tameable) Limit(keys.Ticks, ZDOVars.s_tameLastFeeding, Math.Max(0d, tameable.m_fedDuration));
                }
                if (keys.Ticks.Count > 0 || keys.Seconds.Count > 0) catalog.Add(namedPrefab.Key, keys);
            }
        }

        /// <summary>
        /// True when the object's prefab is catalogued and, for creatures, untamed and, for neutral
        /// ones, aggravated.
        /// </summary>
        private static bool ClockOwner(ZDO data, out NativeClockKeys keys) => ClockOwner(data, NativeClocks, out keys);
        private static bool ClockOwner(ZDO data, Dictionary<int, NativeClockKeys> catalog, out NativeClockKeys keys)
        {
            return catalog.TryGetValue(data.GetPrefab(), out keys)
                && (!keys.Character || !data.GetBool(ZDOVars.s_tamed)
                    && (!keys.Neutral || data.GetBool(ZDOVars.s_aggravated)));
        }

        /// <summary>
        /// Records every positive catalogued clock of one object from the raw stores. It is called
        /// for frozen objects, blocked producers, index hits and objects changed during an indexed
        /// sleep, and does nothing outside a suspended sleep.
        /// </summary>
        private static void RememberEntityClocks(ZDO data)
        {
            if (!spawningSuspended || data == null || !ClockOwner(data, out NativeClockKeys keys)) return;
            if (keys.Ticks.Count > 0 && storedLongs != null && storedLongs.TryGetValue(data.m_uid, out BinarySearchDictionary<int, long> longs)) RememberTicks(data, keys, longs);
            if (keys.Seconds.Count > 0 && storedFloats != null && storedFloats.TryGetValue(data.m_uid, out BinarySearchDictionary<int, float> floats)) RememberSeconds(data, keys, floats);
        }

        private static void RememberTicks(ZDO data, NativeClockKeys keys, BinarySearchDictionary<int, long> longs)
        {
            int[] dataKeys = LongKeys(longs);
            long[] values = LongValues(longs);
            // Only the first m_length slots are read; ContainsKey skips clocks already captured.
            for (int index = LongCount(longs) - 1; index >= 0; index--)
                if (values[index] > 0 && keys.Ticks.ContainsKey(dataKeys[index]) && !SpawnClocks.ContainsKey((data.m_uid, dataKeys[index]))) SpawnClocks.Add((data.m_uid, dataKeys[index]), data);
        }
        private static void RememberSeconds(ZDO data, NativeClockKeys keys, BinarySearchDictionary<int, float> floats)
        {
            int[] dataKeys = FloatKeys(floats);
            float[] values = FloatValues(floats);
            for (int index = FloatCount(floats) - 1; index >= 0; index--)
                if (values[index] > 0 && keys.Seconds.ContainsKey(dataKeys[index]) && !SpawnSecondClocks.ContainsKey((data.m_uid, dataKeys[index]))) SpawnSecondClocks.Add((data.m_uid, dataKeys[index]), data);
        }

        // Scan the whole saved world when no clock index is ready.
        private static void RememberWorldClocks()
        {
            // Fallback scan over every object with stored longs; floats are scanned only when some
            // prefab has a seconds clock.
            if (ZDOMan.instance == null) return;
            Dictionary<ZDOID, ZDO> objects = WorldObjects(ZDOMan.instance);
            foreach (var longs in storedLongs)
                if (objects.TryGetValue(longs.Key, out ZDO data) && ClockOwner(data, out NativeClockKeys keys) && keys.Ticks.Count > 0) RememberTicks(data, keys, longs.Value);
            if (!NativeClocks.Values.Any(keys => keys.Seconds.Count > 0)) return;
            foreach (var floats in storedFloats)
                if (objects.TryGetValue(floats.Key, out ZDO data) && ClockOwner(data, out NativeClockKeys keys) && keys.Seconds.Count > 0) RememberSeconds(data, keys, floats.Value);
        }

        /// <summary>
        /// Longest interval for a key, or infinity when the key is unknown, which means the clock
        /// is never settled.
        /// </summary>
        private static double TickLimit(ZDO data, int key) => NativeClocks.TryGetValue(data.GetPrefab(), out NativeClockKeys keys) && keys.Ticks.TryGetValue(key, out double seconds) ? seconds : double.PositiveInfinity;
        private static double SecondLimit(ZDO data, int key) => NativeClocks.TryGetValue(data.GetPrefab(), out NativeClockKeys keys) && keys.Seconds.TryGetValue(key, out double seconds) ? seconds : double.PositiveInfinity;

        /// <summary>
        /// With a 60 s limit, an age of 61 s is settled and 60.5 s is not.
        /// </summary>
        private static bool Settled(double ageSeconds, double limitSeconds) => ageSeconds >= limitSeconds + SettledMarginSeconds;

        // Keeps an index of world objects whose spawn clocks are still running, so a sleep need not scan every save.
        private static class ActiveSpawnClocks
        {
            /// <summary>
            /// catalog is the index's own prefab catalog, and watched holds the value keys whose
            /// change can alter activity. active holds ids with an unsettled clock, dirty holds ids
            /// to re-check, and changedDuringSleep holds ids already remembered in the current
            /// indexed sleep.
            /// </summary>
            private static readonly Dictionary<int, NativeClockKeys> catalog = new Dictionary<int, NativeClockKeys>();
            private static readonly HashSet<int> watched = new HashSet<int>();
            private static readonly HashSet<ZDOID> active = new HashSet<ZDOID>();
            private static readonly HashSet<ZDOID> dirty = new HashSet<ZDOID>();
            private static readonly HashSet<ZDOID> changedDuringSleep = new HashSet<ZDOID>();
            /// <summary>
            /// Delegate to ZDO's non-public SaveClone getter.
            /// </summary>
            private static readonly Func<ZDO, bool> IsSaveClone = AccessTools.MethodDelegate<Func<ZDO, bool>>(AccessTools.PropertyGetter(typeof(ZDO), "SaveClone"));
            private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> longs;
            private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> floats;
            private static ZDOMan world;
            /// <summary>
            /// Id snapshots that Update consumes in slices; both are null once seeding finishes.
            /// </summary>
            private static ZDOID[] longSeed, floatSeed;
            private static int cursor;
            private static long lastTime;
            /// <summary>
            /// indexedSleep is true between Select and Finish; reseedAfterWake defers a reseed
            /// needed during that time.
            /// </summary>
            private static bool indexedSleep, reseedAfterWake;
            internal static bool Installed { get; private set; }
            /// <summary>
            /// Number of sleeps served by the index.
            /// </summary>
            internal static int IndexedSleeps { get; private set; }

            /// <summary>
            /// Hooks every path that writes or removes a clock value or replaces an object's
            /// record, so the index learns of changes. When it returns early, Installed stays false
            /// and Update does nothing.
            /// </summary>
            internal static void Install(IntegrationPatches patches)
            {
                // Local helper: before-hooks get priority 800, and a null name leaves that side
                // unhooked.
                void Hook(Type type, string name, Type[] args, string before, string after) => patches.Patch(AccessTools.Method(type, name, args), before == null ? null : new HarmonyMethod(typeof(ActiveSpawnClocks), before) { priority = 800 }, after == null ? null : new HarmonyMethod(typeof(ActiveSpawnClocks), after));
                MethodInfo platform = AccessTools.Method(typeof(ZNet), nameof(ZNet.IsDedicated));
                // A build whose IsDedicated always returns false never needs the index.
                byte[] body = platform.GetMethodBody()?.GetILAsByteArray();
                if (body != null && body.Length == 2 && body[0] == OpCodes.Ldc_I4_0.Value && body[1] == OpCodes.Ret.Value) return;
                foreach (Type value in new[] { typeof(long), typeof(float), typeof(int) })
                {
                    Hook(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new[] { typeof(ZDOID), typeof(int), value }, nameof(BeforeValue), nameof(AfterValue));
                    string remove = value == typeof(long) ? nameof(ZDOExtraData.RemoveLong) : value == typeof(float) ? nameof(ZDOExtraData.RemoveFloat) : nameof(ZDOExtraData.RemoveInt);
                    Hook(typeof(ZDOExtraData), remove, new[] { typeof(ZDOID), typeof(int) }, nameof(BeforeValue), nameof(AfterValue));
                }
                // ZDO.Set is hooked before the write, so the old value can still be remembered.
                Hook(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(long) }, nameof(BeforeLocal), null);
                Hook(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(float) }, nameof(BeforeLocal), null);
                Hook(typeof(ZDO), nameof(ZDO.Deserialize), null, nameof(BeforeRecord), nameof(AfterRecord));
                Hook(typeof(ZDO), nameof(ZDO.SetPrefab), null, nameof(BeforeRecord), nameof(AfterRecord));
                // Object resets remove ids from the index; LoadChunks clears the whole index.
                Hook(typeof(ZDO), nameof(ZDO.Reset), null, nameof(Removed), null);
                Hook(typeof(ZDOMan), nameof(ZDOMan.LoadChunks), null, nameof(Clear), null);
                Installed = true;
            }
            internal static void Clear()
            {
                world = null;
                longs = null; floats = null;
                floatSeed = longSeed = null;
                catalog.Clear();
                watched.Clear();
                active.Clear();
                dirty.Clear();
                changedDuringSleep.Clear();
                indexedSleep = reseedAfterWake = false;
                lastTime = 0;
            }
            /// <summary>
            /// Before a watched value changes during an indexed sleep, the object's clocks are
            /// remembered from the value still stored.
            /// </summary>
            private static void BeforeValue(ZDOID __0, int __1) { if (indexedSleep && watched.Contains(__1)) RememberBeforeChange(__0); }
            private static void BeforeLocal(ZDO __instance, int __0) => BeforeValue(__instance.m_uid, __0);
            private static void BeforeRecord(ZDO __instance) { if (indexedSleep) RememberBeforeChange(__instance.m_uid); }
            /// <summary>
            /// After a successful write of a watched key, the object is queued for a re-check.
            /// </summary>
            private static void AfterValue(ZDOID __0, int __1, bool __result) { if (longs != null && __result && watched.Contains(__1)) dirty.Add(__0); }
            /// <summary>
            /// An object that is deserialised or given a new prefab is re-checked if it was active
            /// or its prefab is catalogued.
            /// </summary>
            private static void AfterRecord(ZDO __instance) { if (longs != null && (active.Contains(__instance.m_uid) || catalog.ContainsKey(__instance.GetPrefab()))) dirty.Add(__instance.m_uid); }
            /// <summary>
            /// Resetting a save clone leaves the index untouched.
            /// </summary>
            private static void Removed(ZDO __instance) { if (!IsSaveClone(__instance)) active.Remove(__instance.m_uid); }
            /// <summary>
            /// Each object is remembered at most once per sleep.
            /// </summary>
            private static void RememberBeforeChange(ZDOID id)
            {
                if (!changedDuringSleep.Add(id)) return;
                SleepEnemyPause.RememberEntityClocks(world.GetZDO(id));
            }

            /// <summary>
            /// Compares catalogs by flags and exact limits, to detect a catalog different from the
            /// one the index was built on.
            /// </summary>
            private static bool Same(Dictionary<int, double> left, Dictionary<int, double> right) => left.Count == right.Count && left.All(pair => right.TryGetValue(pair.Key, out double value) && value == pair.Value);
            private static bool SameCatalog() => catalog.Count == NativeClocks.Count && NativeClocks.All(pair => catalog.TryGetValue(pair.Key, out NativeClockKeys keys) && keys.Character == pair.Value.Character && keys.Neutral == pair.Value.Neutral && Same(keys.Ticks, pair.Value.Ticks) && Same(keys.Seconds, pair.Value.Seconds));

            /// <summary>
            /// Restarts the index. Watched keys become the tamed and aggravated flags plus every
            /// catalog key. Every object with stored longs is queued for a check, and so is every
            /// object with stored floats when some prefab has a seconds clock.
            /// </summary>
            private static void Seed()
            {
                active.Clear();
                dirty.Clear();
                watched.Clear();
                watched.Add(ZDOVars.s_tamed);
                watched.Add(ZDOVars.s_aggravated);
                foreach (NativeClockKeys keys in catalog.Values)
                {
                    watched.UnionWith(keys.Ticks.Keys);
                    watched.UnionWith(keys.Seconds.Keys);
                }
                longSeed = longs.Keys.ToArray();
                floatSeed = catalog.Values.Any(keys => keys.Seconds.Count > 0) ? floats.Keys.ToArray() : Array.Empty<ZDOID>();
                cursor = 0;
            }
            /// <summary>
            /// True when the object is a clock owner with an unsettled positive tick clock at now,
            /// or any positive seconds clock; seconds clocks are never treated as settled here.
            /// </summary>
            private static bool HasActiveClock(ZDOID id, long now)
            {
                ZDO data = world.GetZDO(id);
                if (data == null || !SleepEnemyPause.ClockOwner(data, catalog, out NativeClockKeys keys)) return false;
                if (keys.Ticks.Count > 0 && longs.TryGetValue(id, out BinarySearchDictionary<int, long> longClocks))
                {
                    int[] dataKeys = SleepEnemyPause.LongKeys(longClocks);
                    long[] values = SleepEnemyPause.LongValues(longClocks);
                    for (int index = 0; index < SleepEnemyPause.LongCount(longClocks); index++)
                        if (values[index] > 0 && keys.Ticks.TryGetValue(dataKeys[index], out double limit) && !SleepEnemyPause.Settled((now - values[index]) / (double)TimeSpan.TicksPerSecond, limit)) return true;
                }
                if (keys.Seconds.Count > 0 && floats.TryGetValue(id, out BinarySearchDictionary<int, float> floatClocks))
                {
                    int[] dataKeys = SleepEnemyPause.FloatKeys(floatClocks);
                    float[] values = SleepEnemyPause.FloatValues(floatClocks);
                    for (int index = 0; index < SleepEnemyPause.FloatCount(floatClocks); index++)
                        if (values[index] > 0 && keys.Seconds.ContainsKey(dataKeys[index])) return true;
                }
                return false;
            }
            private static void Refresh(ZDOID id, long now)
            {
                if (HasActiveClock(id, now)) active.Add(id); else active.Remove(id);
            }
            private static void Flush(long now)
            {
                foreach (ZDOID id in dirty) Refresh(id, now);
                dirty.Clear();
            }

            /// <summary>
            /// Runs after each network update on a dedicated host with a loaded world. It rebuilds
            /// the index for a new world and reseeds when world time goes backwards. It then checks
            /// queued ids within a time budget and re-checks dirty ids.
            /// </summary>
            internal static void Update()
            {
                if (!Installed || !ZNet.instance.IsDedicated() || ZDOMan.instance == null || !ZNetScene.instance || !ObjectDB.instance) return;
                long now = ZNet.instance.GetTime().Ticks;
                // A new world rebuilds the catalog and reseeds.
                if (world != ZDOMan.instance)
                {
                    // Leaving a sleeping cached world must not repeatedly replace its pristine storage.
                    if (SleepEnemyPause.spawningSuspended) return;
                    Clear();
                    world = ZDOMan.instance;
                    longs = (Dictionary<ZDOID, BinarySearchDictionary<int, long>>)StoredLongsField.GetValue(null);
                    floats = (Dictionary<ZDOID, BinarySearchDictionary<int, float>>)StoredFloatsField.GetValue(null);
                    BuildClockCatalog(catalog);
                    Seed();
                }
                else if (now < lastTime)
                {
                    // Time going backwards invalidates earlier settled tests; during an indexed
                    // sleep the reseed waits for Finish.
                    if (indexedSleep) reseedAfterWake = true;
                    else Seed();
                }
                lastTime = now;
                // During an indexed sleep, test activity against the time the sleep began.
                long visible = indexedSleep ? worldStarted : now;
                if (longSeed != null)
                {
                    // Seed in slices of about 1.5 ms per frame.
                    long started = System.Diagnostics.Stopwatch.GetTimestamp();
                    // The budget is checked every 32 ids and stops after 1.5 ms, so a large save
                    // seeds over many frames.
                    int items = longSeed.Length + floatSeed.Length;
                    while (cursor < items)
                    {
                        Refresh(cursor < longSeed.Length ? longSeed[cursor] : floatSeed[cursor - longSeed.Length], visible);
                        // (++cursor & 31) == 0 holds at every 32nd id, and Stopwatch.Frequency *
                        // 0.0015 is 1.5 ms in timestamp units.
                        if ((++cursor & 31) == 0 && System.Diagnostics.Stopwatch.GetTimestamp() - started >= System.Diagnostics.Stopwatch.Frequency * 0.0015)
                            break;
                    }
                    if (cursor == items) { longSeed = null; floatSeed = null; }
                }
                // Dirty ids are re-checked against the same time as seeding.
                Flush(visible);
            }

            /// <summary>
            /// Called at sleep start. It returns false, leaving this sleep to the full scan, when
            /// the index belongs to another world, is still seeding, or had to be rebuilt because
            /// the stores, the catalog or the time base changed. Otherwise it drops inactive ids,
            /// remembers the clocks of active ones as of worldStarted, and starts an indexed sleep.
            /// </summary>
            internal static bool Select()
            {
                if (longs == null || world != ZDOMan.instance) return false;
                // A worldStarted below the last seen time means time went back.
                if (longs != SleepEnemyPause.storedLongs || floats != SleepEnemyPause.storedFloats || SleepEnemyPause.worldStarted < lastTime || !SameCatalog())
                {
                    longs = SleepEnemyPause.storedLongs;
                    floats = SleepEnemyPause.storedFloats;
                    catalog.Clear();
                    foreach (var pair in SleepEnemyPause.NativeClocks) catalog.Add(pair.Key, pair.Value);
                    Seed();
                }
                if (longSeed != null) return false;
                Flush(SleepEnemyPause.worldStarted);
                // Ids that have settled since they were indexed are dropped, so only live clocks
                // are remembered.
                active.RemoveWhere(id => !HasActiveClock(id, SleepEnemyPause.worldStarted));
                foreach (ZDOID id in active) SleepEnemyPause.RememberEntityClocks(world.GetZDO(id));
                changedDuringSleep.Clear();
                indexedSleep = true;
                IndexedSleeps++;
                return true;
            }
            /// <summary>
            /// Called at the start of ResumeSpawning to end an indexed sleep.
            /// </summary>
            internal static void Finish(long started, long stopped)
            {
                if (!indexedSleep) return;
                indexedSleep = false;
                // When the stop is earlier than the start, every object not yet captured is
                // remembered too, and the index is reseeded.
                if (stopped < started)
                {
                    foreach (ZDOID id in longs.Keys)
                        if (!changedDuringSleep.Contains(id)) SleepEnemyPause.RememberEntityClocks(world.GetZDO(id));
                    if (catalog.Values.Any(keys => keys.Seconds.Count != 0))
                        foreach (ZDOID id in floats.Keys)
                            if (!changedDuringSleep.Contains(id)) SleepEnemyPause.RememberEntityClocks(world.GetZDO(id));
                    reseedAfterWake = true;
                }
                if (reseedAfterWake)
                {
                    Seed();
                    reseedAfterWake = false;
                }
                changedDuringSleep.Clear();
            }
        }

        /// <summary>
        /// Prefix on native list evaluation: while Paused, the clocks of the list about to run are
        /// captured with the caller's salt.
        /// </summary>
        private static void ObserveSpawnClocks(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners, string groupSalt)
        {
            if (Paused) RememberClocks(__instance, spawners, groupSalt);
        }

        /// <summary>
        /// Enemy test for a component: a tracked visual, part of an enemy projectile or area
        /// effect, or attached to a hostile character.
        /// </summary>
        private static bool EnemyComponent(Component component)
        {
            if (!component) return false;
            if (EnemyVisuals.Contains(component.gameObject)) return true;
            Projectile projectile = component.GetComponentInParent<Projectile>();
            if (projectile) return EnemyAttack(projectile);
            Aoe area = component.GetComponentInParent<Aoe>();
            if (area) return EnemyAttack(area);
            return Hostile(component.GetComponentInParent<Character>());
        }

        /// <summary>
        /// Hooks StarLevelSystem modifier behaviours by type name; GetType with true throws when a
        /// type is absent.
        /// </summary>
        private static void InitializeModifierPauses(IntegrationPatches patches)
        {
            Assembly assembly = StarLevelSystem.Assembly;
            earthCallerType = assembly.GetType("StarLevelSystem.Modifiers.SLSEarthCaller", true);
            shieldType = assembly.GetType("StarLevelSystem.Modifiers.SLSShield", true);
            spikeVisualType = assembly.GetType("StarLevelSystem.Modifiers.EarthSpikeVisual", true);
            spikeRiseType = assembly.GetType("StarLevelSystem.Modifiers.EarthSpikeRise", true);
            HarmonyMethod global = new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSpawnProcedure)) { priority = 800 };
            // Earth caller ticks and casts and shield updates are gated like spawn procedures.
            foreach ((Type type, string method) in new[] { (earthCallerType, "Tick"), (earthCallerType, "Cast"), (shieldType, "Update"), (shieldType, "Tick") })
                patches.Patch(AccessTools.Method(type, method), global);
            // Private modifier clocks restart from their preserved remainder.
            patches.Patch(AccessTools.Method(earthCallerType, "Configure"), null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(TrackSpawnInvokes)));
            // Spike visuals open a scope classified by their owner and are frozen while Paused;
            // EndAttack restores the scope.
            foreach ((Type type, string method) in new[] { (spikeVisualType, "Update"), (spikeVisualType, "Erupt"), (spikeRiseType, "Update") })
                patches.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowModifierVisual)) { priority = 800 }, null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(EndAttack)));
            // Redirects the spike's delayed Destroy so its lifetime leaves out paused time.
            patches.Patch(AccessTools.Method(spikeVisualType, "Raise"), null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(SpikeExpiry)));

            // The modifier's reflection prefix gets its own prefix, which skips it while Paused
            // for hits on hostile targets. A postfix re-classifies the projectile by its owner
            // after reflection.
            Type reflection = assembly.GetType("StarLevelSystem.Modifiers.Reflection+ReflectProjectile", true);
            MethodInfo reflectionHit = AccessTools.Method(reflection, "Prefix");
            patches.Patch(reflectionHit, new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowReflection)) { priority = 800 }, new HarmonyMethod(typeof(SleepEnemyPause), nameof(ReflectedOwner)));

            // The death prefix runs inside a scope classified by the dying character, so objects
            // created there take that classification.
            Type death = assembly.GetType("StarLevelSystem.Modifiers.DeathNova+DeathNovaOnDeathPatch", true);
            patches.Patch(AccessTools.Method(death, "Prefix"), new HarmonyMethod(typeof(SleepEnemyPause), nameof(BeginDeathAttack)) { priority = 800 }, null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(EndAttack)));
        }
        /// <summary>
        /// Prefix on the modifier's death prefix, which skips it while Paused when the character is
        /// hostile.
        /// </summary>
        private static bool BeginDeathAttack(Character __0, out Emission __state)
        {
            BeginEmission(Hostile(__0), out __state);
            return !Paused || !EnemyEmission();
        }
        /// <summary>
        /// __1 is the reflection prefix's collider argument, and __result is that prefix's return
        /// value.
        /// </summary>
        private static bool AllowReflection(Collider __1, ref bool __result)
        {
            if (!Paused || !__1) return true;
            GameObject hit = Projectile.FindHitObject(__1);
            if (!hit || !Hostile(hit.GetComponent<Character>())) return true;
            // Stop the native loop without reversing enemy shots into the defender's team.
            __result = true;
            return false;
        }
        /// <summary>
        /// Postfix that re-records the classification from the owner left after reflection.
        /// </summary>
        private static void ReflectedOwner(Projectile __0) { if (__0) RememberAttack(__0, ProjectileOwner(__0)); }
        private static bool AllowModifierVisual(MonoBehaviour __instance, out Emission __state)
        {
            BeginEmission(EnemyComponent(__instance), out __state);
            if (!Paused || !EnemyEmission()) return true;
            Freeze(__instance.gameObject);
            return false;
        }
        /// <summary>
        /// Transpiler that requires exactly one Destroy(Object, float) call in Raise; the
        /// replacement takes the same two arguments.
        /// </summary>
        private static IEnumerable<CodeInstruction> SpikeExpiry(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo destroy = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Destroy), new[] { typeof(UnityEngine.Object), typeof(float) });
            var calls = code.Where(instruction => instruction.Calls(destroy)).ToArray();
            if (calls.Length != 1) throw new InvalidOperationException("StarLevelSystem's ground-spike lifetime changed.");
            calls[0].opcode = OpCodes.Call;
            calls[0].operand = AccessTools.Method(typeof(SleepEnemyPause), nameof(ExpireAttackVisual));
            return code;
        }
        /// <summary>
        /// Non-enemy targets keep the native delayed destroy; enemy spike objects are tracked and
        /// destroyed by a coroutine.
        /// </summary>
        private static void ExpireAttackVisual(UnityEngine.Object target, float delay)
        {
            if (!EnemyEmission() || !(target is GameObject instance)) { UnityEngine.Object.Destroy(target, delay); return; }
            EnemyVisuals.Add(instance);
            runner.StartCoroutine(ExpireVisual(instance, delay, ZNet.instance));
        }
        // Exclude frozen time without changing a live spike outside sleep.
        private static IEnumerator ExpireVisual(GameObject instance, float remaining, ZNet network)
        {
            // Counts down only unpaused frames and stops early if the object is gone or the world
            // changes; the finally removes the tracking entry in every case. A 3 s lifetime
            // spanning a 20 s pause lasts about 23 s.
            try
            {
                while (instance && network == ZNet.instance && remaining > 0)
                {
                    yield return null;
                    if (!Paused) remaining -= Time.deltaTime;
                }
                if (instance) UnityEngine.Object.Destroy(instance);
            }
            finally
            {
                EnemyVisuals.Remove(instance);
            }
        }

        /// <summary>
        /// Records modifier clocks of enemy components as game-time clocks.
        /// </summary>
        private static void CaptureModifierClocks()
        {
            foreach ((Type type, string clock) in new[] { (earthCallerType, "nextCast"), (shieldType, "nextTick"), (spikeVisualType, "eruptAt"), (spikeRiseType, "start") })
                foreach (MonoBehaviour behaviour in Loaded(type))
                    if (EnemyComponent(behaviour)) RememberNumber(behaviour, AccessTools.Field(type, clock), false);
            foreach (MonoBehaviour shield in Loaded(shieldType))
            {
                if (!EnemyComponent(shield)) continue;
                FieldInfo lastHit = AccessTools.Field(shieldType, "lastHit");
                // A shield's last-hit time moves by the frozen game time, but never past now: last
                // hit at 50 s, 30 s frozen and now 70 s gives 70 s.
                ModClocks.Add((world, game) =>
                {
                    if (!shield) return;
                    float hit = (float)lastHit.GetValue(shield);
                    lastHit.SetValue(shield, hit + Mathf.Min(game, Mathf.Max(0f, Time.time - hit)));
                });
            }
        }

        /// <summary>
        /// Destroys tracked enemy spike visuals when leaving a world.
        /// </summary>
        private static void ClearModifierClocks()
        {
            foreach (GameObject visual in EnemyVisuals.ToArray())
                if (visual) UnityEngine.Object.Destroy(visual);
            EnemyVisuals.Clear();
        }

        /// <summary>
        /// Hooks bounty controllers and StarLevelSystem spawning. Event-like methods are refused
        /// while Paused, spawn procedures are gated, and coroutines are held. Invoke schedules are
        /// tracked, spawn multipliers deferred and raid clocks compensated. Bounty hooks always
        /// install; the rest install only when StarLevelSystem.Installed is true.
        /// </summary>
        private static void InitializeModSpawning(IntegrationPatches patches)
        {
            HarmonyMethod enemyEvent = new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowEnemyEvent)) { priority = 800 };
            HarmonyMethod procedure = new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowSpawnProcedure)) { priority = 800 };
            HarmonyMethod hold = new HarmonyMethod(typeof(SleepEnemyPause), nameof(HoldEnemyRoutine));
            // GetType with true throws when the type is missing.
            bountyControllerType = typeof(EpicLoot.EpicLoot).Assembly.GetType("EpicLoot.Adventure.AdventureSpawnController", true);
            patches.Patch(AccessTools.Method(bountyControllerType, "Update"), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowBounty)) { priority = 800 });
            patches.Patch(AccessTools.Method(bountyControllerType, "SpawnBountyTargets"), enemyEvent);
            patches.Patch(AccessTools.Method(bountyControllerType, "DeterminespawnPoint"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(HoldBountyRoutine)));
            // The nested type named after DeterminespawnPoint runs that method's body, and
            // BountySearchClock rewrites its MoveNext.
            Type search = bountyControllerType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).Single(type => type.Name.Contains("<DeterminespawnPoint>"));
            patches.Patch(AccessTools.Method(search, "MoveNext"), null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(BountySearchClock)));
            if (!StarLevelSystem.Installed) return;
            Assembly assembly = StarLevelSystem.Assembly;
            Type ModType(string name) => assembly.GetType(name, true);
            Type actions = ModType("StarLevelSystem.modules.NemesisSystem.NemesisActions");
            remoteManagerType = ModType("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnManager");
            Type remoteControl = ModType("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl");
            Type remoteSpawner = ModType("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawner");
            Type raidManager = ModType("StarLevelSystem.modules.Raids.RaidManager");
            raidRunnerType = ModType("StarLevelSystem.modules.Raids.RaidRunner");
            raidControlType = ModType("StarLevelSystem.modules.Raids.RaidControl");
            // Configuration entry that decides whether raids follow the native configuration;
            // capture and resume both read it.
            useVanillaRaids = (ConfigEntry<bool>)AccessTools.Field(ModType("StarLevelSystem.common.ValConfig"), "UseVanillaRaidConfiguration").GetValue(null);
            nemesisManagerType = ModType("StarLevelSystem.modules.NemesisSystem.NemesisManager");
            Type summoner = ModType("StarLevelSystem.Modifiers.Summoner+SLSSummoner");
            Type splitter = ModType("StarLevelSystem.Modifiers.Splitter+CharacterOnDeath");
            // The mod's egg hatching is refused for enemy eggs.
            patches.Patch(AccessTools.Method(ModType("StarLevelSystem.modules.LevelSystem.LevelPatches+EggHatchSpawnPatch"), "Prefix"), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowModEggHatch)) { priority = 800 });
            // Every instance of these types counts as an enemy producer in EnemyProducer.
            foreach (Type producer in new[] { remoteManagerType, remoteSpawner, raidManager, raidRunnerType })
                GlobalSpawnProducers.Add(producer);
            patches.Patch(AccessTools.Method(actions, "NemesisRandomSpawner"), enemyEvent);
            foreach ((Type type, string method) in new[] { (remoteManagerType, "CheckRemoteSpawns"), (remoteSpawner, "Update"), (remoteSpawner, "SpawnAndDestroy"), (raidManager, "CheckForRaidUpdate"), (raidRunnerType, "Update"), (summoner, "SpawnCreaturesBatch"), (summoner, "SpawnCreatureRandomly") })
                patches.Patch(AccessTools.Method(type, method), procedure);
            foreach ((Type type, string method) in new[] { (remoteManagerType, "ForceSpawnForBiome"), (raidManager, "RunRaidCheck"), (raidControlType, "DispatchForcedRaid"), (raidControlType, "StartNetworkedRaidForPeer") })
                patches.Patch(AccessTools.Method(type, method), enemyEvent);
            // Coroutines of the remote spawn manager and control are held while Paused.
            foreach ((Type type, string method) in new[] { (remoteManagerType, "RunSpawnCycleAsync"), (remoteManagerType, "ScoutAndPlace"), (remoteControl, "ScoutBiomeLocation"), (remoteControl, "ReconcileFromSpawnerZDOs") })
                patches.Patch(AccessTools.Method(type, method), null, hold);
            // Splitting on death is refused for hostile characters, and split coroutines for
            // untamed enemy prefabs are held.
            patches.Patch(AccessTools.Method(splitter, "Prefix"), new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowReactiveDeath)) { priority = 800 });
            patches.Patch(AccessTools.Method(splitter, "SpawnSplitsAsync"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(HoldSplits)));
            foreach ((Type type, string method) in new[] { (remoteManagerType, "Awake"), (raidManager, "Awake"), (summoner, "SetupSummoner") })
                patches.Patch(AccessTools.Method(type, method), null, null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(TrackSpawnInvokes)));
            Type spawnrate = ModType("StarLevelSystem.modules.Spawnrate");
            multiplySpawn = AccessTools.Method(spawnrate, "CheckSetApplySpawnrate");
            creatureCache = AccessTools.Method(ModType("StarLevelSystem.Data.CompositeLazyCache"), "GetCacheEntry", new[] { typeof(Character) });
            // Spawn-rate multiplication is deferred until after the sleep, and removal coroutines
            // of hostile creatures are held.
            patches.Patch(multiplySpawn, new HarmonyMethod(typeof(SleepEnemyPause), nameof(DeferMultiplier)) { priority = 800 });
            patches.Patch(AccessTools.Method(spawnrate, "DestroyCoroutine"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(HoldRemoval)));
            accrueRaidTime = AccessTools.Method(raidControlType, "AccruePlayerTime");
            raidAccrualTime = AccessTools.Field(raidControlType, "lastPlayTimeAccrual");
            // Raid playtime accrual is blocked while Paused, and raid ages leave out the sleep.
            patches.Patch(accrueRaidTime, new HarmonyMethod(typeof(SleepEnemyPause), nameof(AllowRaidAccrual)));
            patches.Patch(AccessTools.PropertyGetter(raidRunnerType, "SecondsSinceStart"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(RaidAge)));
            InitializeRaidClocks(patches);
            InitializeModifierPauses(patches);
        }

        /// <summary>
        /// A bounty controller is recognised by the "isBounty" flag on its ZDO.
        /// </summary>
        private static bool IsBounty(MonoBehaviour controller)
        {
            ZNetView view = controller ? controller.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetBool("isBounty");
        }
        private static bool AllowBounty(MonoBehaviour __instance) => !Paused || !IsBounty(__instance);
        /// <summary>
        /// Postfix that wraps the search coroutine for bounties only.
        /// </summary>
        private static void HoldBountyRoutine(MonoBehaviour __instance, ref IEnumerator __result)
        {
            if (IsBounty(__instance)) __result = HoldSpawnRoutine(__result, () => IsBounty(__instance));
        }
        /// <summary>
        /// Holds the coroutine whenever Paused.
        /// </summary>
        private static void HoldEnemyRoutine(ref IEnumerator __result) => __result = HoldSpawnRoutine(__result, () => true);
        private static bool AllowReactiveDeath(Character __0) => !Paused || !Hostile(__0);
        /// <summary>
        /// Prefix on the mod's egg prefix: while Paused, an enemy egg skips it and reports false.
        /// </summary>
        private static bool AllowModEggHatch(EggHatch __0, ref bool __result)
        {
            if (!Paused || !EnemyProducer(__0)) return true;
            __result = false;
            return false;
        }
        private static void HoldSplits(GameObject prefab, bool shouldTame, ref IEnumerator __result)
        {
            if (!shouldTame && EnemyPrefab(prefab)) __result = HoldSpawnRoutine(__result, () => true);
        }
        private static void HoldRemoval(GameObject go, ref IEnumerator __result)
        {
            if (go && Hostile(go.GetComponent<Character>())) __result = HoldSpawnRoutine(__result, () => true);
        }

        // Apply a paused creature's spawn multiplier once the sleep is over.
        private static bool DeferMultiplier(Character __0)
        {
            // Only hostile creatures are deferred, with one coroutine per object id.
            if (!Paused || !Hostile(__0)) return true;
            ZDOID id = __0.GetZDOID();
            if (!DeferredMultipliers.ContainsKey(id))
            {
                // The key is claimed before the coroutine starts.
                DeferredMultipliers.Add(id, null);
                DeferredMultipliers[id] = runner.StartCoroutine(FinishMultiplier(__0, id, ZNet.instance));
            }
            return false;
        }
        /// <summary>
        /// Waits until Paused ends in the same world. It then applies the multiplier if the
        /// creature still exists and this peer still owns it, and the finally frees the id.
        /// </summary>
        private static IEnumerator FinishMultiplier(Character character, ZDOID id, ZNet network)
        {
            try
            {
                while (Paused && network == ZNet.instance) yield return null;
                if (!character || network != ZNet.instance || !character.IsOwner()) yield break;
                object entry = creatureCache.Invoke(null, new object[] { character });
                if (entry != null) multiplySpawn.Invoke(null, new object[] { character, entry });
            }
            finally
            {
                DeferredMultipliers.Remove(id);
            }
        }

        /// <summary>
        /// Transpiler on the bounty search iterator. Each Time.unscaledTime read becomes
        /// BountyUnscaledTime(controller), with the controller loaded from the iterator's field of
        /// the bounty controller type; exactly two reads are expected.
        /// </summary>
        private static IEnumerable<CodeInstruction> BountySearchClock(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo unscaled = AccessTools.PropertyGetter(typeof(Time), nameof(Time.unscaledTime));
            FieldInfo controller = __originalMethod.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Single(field => field.FieldType == bountyControllerType);
            int changed = 0;
            for (int index = 0; index < code.Count; index++)
            {
                if (!code[index].Calls(unscaled)) continue;
                // Labels move to the new first instruction, so branches aimed at the old read
                // still run the loads.
                CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]);
                code.InsertRange(index, new[] { load, new CodeInstruction(OpCodes.Ldfld, controller) });
                // Steps over the two inserted instructions to reach the original call.
                index += 2;
                code[index].opcode = OpCodes.Call;
                code[index].operand = AccessTools.Method(typeof(SleepEnemyPause), nameof(BountyUnscaledTime));
                changed++;
            }
            if (changed != 2) throw new InvalidOperationException("EpicLoot's bounty search deadline changed.");
            return code;
        }
        /// <summary>
        /// Unscaled time for bounties with all sleep time removed: held at the sleep start while
        /// Active, minus the total of completed sleeps. A sleep begun at 500 s after 40 s of
        /// earlier sleeps reads 460 s throughout. After it lasts 100 s, a real 700 s reads 560 s.
        /// </summary>
        private static float BountyUnscaledTime(MonoBehaviour controller)
        {
            if (!IsBounty(controller)) return Time.unscaledTime;
            return (Active ? unscaledStarted : Time.unscaledTime) - pausedUnscaledSeconds;
        }

        /// <summary>
        /// Accrual runs outside Paused, or inside the single boundary call.
        /// </summary>
        private static bool AllowRaidAccrual() => !Paused || accruingBoundary;
        /// <summary>
        /// Postfix: during an Active sleep, raid age leaves out the world time since the sleep
        /// began, so 300 s of age with 200 s of sleep reads 100 s, never below zero.
        /// </summary>
        private static void RaidAge(ref double __result)
        {
            if (Active) __result = Math.Max(0d, __result - Math.Max(0d, ZNet.instance.GetTimeSeconds() - worldStarted / 1e7d));
        }

        /// <summary>
        /// Captures one positive numeric field or property and adds a shift for resume. The shift
        /// applies only if the target still exists and still holds the captured value. worldClock
        /// picks the skipped world seconds or the game seconds since capture; 5000 s with a 600 s
        /// night becomes 5600 s.
        /// </summary>
        private static void RememberNumber(object target, MemberInfo member, bool worldClock)
        {
            object Current() => member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target);
            void Set(object value) { if (member is FieldInfo field) field.SetValue(target, value); else ((PropertyInfo)member).SetValue(target, value); }
            object original = Current();
            if (Convert.ToDouble(original) <= 0) return;
            ModClocks.Add((world, game) =>
            {
                // Re-read so a client replacing a patched network list cannot preserve a stale copy.
                if (target is UnityEngine.Object owner && !owner || !Equals(Current(), original)) return;
                double value = Convert.ToDouble(original) + (worldClock ? world : game);
                // Floats stay floats; any other value is written back as a double.
                Set(original is float ? (object)(float)value : value);
            });
        }

        // Mod schedules are stored as absolute times; remember them so they can be shifted by the sleep.
        private static void CaptureModClocks()
        {
            // Start points for game and unscaled shifts.
            modGameStarted = Time.time;
            unscaledStarted = Time.unscaledTime;
            ModClocks.Clear();
            foreach (MonoBehaviour controller in Loaded(bountyControllerType))
                if (IsBounty(controller))
                    foreach (string name in new[] { "nextSearchTime", "searchStartTime", "areaReadyTime" })
                        RememberNumber(controller, AccessTools.Field(bountyControllerType, name), false);
            if (!StarLevelSystem.Installed) return;
            // Raid runner clocks are captured only when raids do not follow the native
            // configuration.
            foreach ((Type type, string clock, bool worldClock) in new[] { (remoteManagerType, "nextCheckTime", true), (nemesisManagerType, "nextNemeisActionTime", true), (raidRunnerType, "Endtime", true), (raidRunnerType, "nextDefeatCheck", false) })
                if (type != raidRunnerType || !useVanillaRaids.Value)
                    foreach (UnityEngine.Object behaviour in Loaded(type))
                        RememberNumber(behaviour, AccessTools.Field(type, clock), worldClock);
            if (!useVanillaRaids.Value) CaptureRaidClocks();
            CaptureModifierClocks();
            // The remaining raid capture runs only on the host with mod raids.
            if (!ZNet.instance.IsServer() || useVanillaRaids.Value) return;
            AccessTools.Method(raidControlType, "EnsureRegistryLoaded").Invoke(null, null);
            try
            {
                // Accrue up to the sleep, not its future stop.
                accruingBoundary = true;
                // Accrues playtime up to now while AllowRaidAccrual lets this call through.
                accrueRaidTime.Invoke(null, null);
            }
            finally
            {
                accruingBoundary = false;
            }
            // Static property, so the target is null.
            RememberNumber(null, AccessTools.Property(raidControlType, "NextRaidCheckTime"), true);
            // Player raid times are shifted only when the mod stamps them in world time.
            if (AccessTools.Property(raidControlType, "StampedClock").GetValue(null).ToString() != "WorldTime") return;
            foreach (object value in ((IDictionary)AccessTools.Property(raidControlType, "ServerPlayerRaidData").GetValue(null)).Values)
            {
                RememberNumber(value, AccessTools.Property(value.GetType(), "NextRaidableTime"), true);
                IDictionary history = (IDictionary)AccessTools.Property(value.GetType(), "LastRaidByName").GetValue(value);
                object[] names = history.Keys.Cast<object>().ToArray();
                for (int i = 0; i < names.Length; i++)
                {
                    object name = names[i];
                    double original = (double)history[name];
                    // Each history entry gets its own shift, applied only if the entry still holds
                    // the captured value.
                    ModClocks.Add((world, game) =>
                    {
                        // Against a server replacing this dictionary, extend its current value rather than reviving the old key.
                        if (history.Contains(name) && (double)history[name] == original) history[name] = original + world;
                    });
                }
            }
        }

        /// <summary>
        /// Applies every captured mod shift with the skipped world seconds and the elapsed game
        /// seconds, and adds the sleep's unscaled time to the bounty total. For mod raids it also
        /// shifts raid clocks, forces raid runners to rescan and resets the accrual point.
        /// </summary>
        private static void ResumeModClocks(long sleepCycle, long started, long stopped)
        {
            // Ticks to seconds: a night of 6,000,000,000 ticks is 600 s.
            double world = Math.Max(0, stopped - started) / (double)TimeSpan.TicksPerSecond;
            float game = Time.time - modGameStarted;
            foreach (Action<double, float> shift in ModClocks) shift(world, game);
            pausedUnscaledSeconds += Time.unscaledTime - unscaledStarted;
            ModClocks.Clear();
            if (!StarLevelSystem.Installed) return;
            // The vanilla raid configuration leaves the mod's raid clocks alone.
            if (useVanillaRaids.Value) return;
            ResumeRaidClocks(sleepCycle, started, stopped);
            foreach (UnityEngine.Object runner in UnityEngine.Object.FindObjectsByType(raidRunnerType, FindObjectsSortMode.None))
            {
                // Force the next spawn scan to rediscover outposts whose saved clocks have now moved.
                AccessTools.Field(raidRunnerType, "cachedDataRevision").SetValue(runner, uint.MaxValue);
                FieldInfo spawners = AccessTools.Field(raidRunnerType, "RaidSpawners");
                // A new instance of the field's own type replaces the spawner collection.
                spawners.SetValue(runner, Activator.CreateInstance(spawners.FieldType));
            }
            // Prevent the entire sleep from being later credited as raid playtime.
            if (ZNet.instance.IsServer())
            {
                // Accrual restarts at the current world time, after the skip.
                raidAccrualTime.SetValue(null, ZNet.instance.GetTimeSeconds());
                AccessTools.Method(raidControlType, "MarkPlayerRaidDataDirty").Invoke(null, null);
            }
        }

        /// <summary>
        /// On leaving a world, stops deferred multiplier coroutines and clears mod state, the
        /// bounty total included.
        /// </summary>
        private static void ClearModSpawns()
        {
            foreach (Coroutine coroutine in DeferredMultipliers.Values.ToArray())
                if (coroutine != null) runner.StopCoroutine(coroutine);
            DeferredMultipliers.Clear();
            ModClocks.Clear();
            pausedUnscaledSeconds = 0;
            ClearRaidClocks();
            ClearModifierClocks();
        }

        /// <summary>
        /// Pending deferred multipliers by object id; the value is null while a coroutine is being
        /// started.
        /// </summary>
        private static readonly Dictionary<ZDOID, Coroutine> DeferredMultipliers = new Dictionary<ZDOID, Coroutine>();
        /// <summary>
        /// Shift actions captured for the current sleep; each takes the skipped world seconds and
        /// the elapsed game seconds.
        /// </summary>
        private static readonly List<Action<double, float>> ModClocks = new List<Action<double, float>>();

        /// <summary>
        /// Per-key ZDO entries: the pending offset in ticks to add on read, and the world time of a
        /// write made during the sleep.
        /// </summary>
        private static string RaidOffset(string key) => "valheim.epiclootprogressionfix.sleep-offset." + key;
        private static string RaidWritten(string key) => "valheim.epiclootprogressionfix.sleep-written." + key;

        /// <summary>
        /// Resolves StarLevelSystem's networked property types by reflection and checks their
        /// shapes. Postfixes on Get apply pending offsets, and postfixes on SetValue reset them.
        /// </summary>
        private static void InitializeRaidClocks(IntegrationPatches patches)
        {
            Type data = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects", true);
            raidDoubleProperty = data.GetNestedType("DoubleZNetProperty");
            raidListProperty = data.GetNestedType("RaidMonitorListZNetProperty");
            raidDoubleView = AccessTools.Field(raidDoubleProperty, "zNetView");
            raidListView = AccessTools.Field(raidListProperty, "zNetView");
            raidDoubleKey = AccessTools.Property(raidDoubleProperty, "Key");
            raidListKey = AccessTools.Property(raidListProperty, "Key");
            raidDoubleSet = AccessTools.Method(raidDoubleProperty, "Set");
            raidListSet = AccessTools.Method(raidListProperty, "Set");
            raidNextSpawn = AccessTools.Property(data.GetNestedType("RaidMonitor"), "NextSpawn");
            if (raidDoubleView?.FieldType != typeof(ZNetView) || raidListView?.FieldType != typeof(ZNetView) || raidNextSpawn?.PropertyType != typeof(double))
                throw new InvalidOperationException("StarLevelSystem's raid-clock properties changed.");
            patches.Patch(AccessTools.Method(raidDoubleProperty, "Get"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(ReadRaidTime)));
            patches.Patch(AccessTools.Method(raidListProperty, "Get"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(ReadRaidSpawns)));
            foreach (Type property in new[] { raidDoubleProperty, raidListProperty })
                patches.Patch(AccessTools.Method(property, "SetValue"), null, new HarmonyMethod(typeof(SleepEnemyPause), nameof(RaidTimeWritten)));
        }

        /// <summary>
        /// Per-object stamps of the cycle and stop time for which raid offsets were added, serving
        /// the same purpose as NativeClockCycle.
        /// </summary>
        private const string RaidClockCycle = "valheim.epiclootprogressionfix.sleep-raid-clock-cycle";
        private const string RaidClockUntil = "valheim.epiclootprogressionfix.sleep-raid-clock-until";
        private static Type raidDoubleProperty, raidListProperty;
        private static FieldInfo raidDoubleView, raidListView;
        private static PropertyInfo raidDoubleKey, raidListKey, raidNextSpawn;
        private static MethodInfo raidDoubleSet, raidListSet;
        /// <summary>
        /// Raid keys that hold time values needing compensation.
        /// </summary>
        private static readonly HashSet<string> RaidClockKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "SLS_RAID_START", "SLS_RAID_SPAWN_GEN_START", "SLS_RAID_WINDDOWN", "SLS_RAID_SPAWNS_ACTIVE"
        };
        /// <summary>
        /// Raid objects captured at sleep start by id, with the ZDO seen at capture.
        /// </summary>
        private static readonly Dictionary<ZDOID, ZDO> RaidClockRecords = new Dictionary<ZDOID, ZDO>();
        private static readonly HashSet<int> RaidPrefabs = new HashSet<int>();
        /// <summary>
        /// Raised while this class writes a compensated value, so RaidTimeWritten does not treat it
        /// as a fresh write.
        /// </summary>
        [ThreadStatic] private static bool applyingRaidOffset;

        /// <summary>
        /// Reads the view and key from either property type; only valid views with a raid clock key
        /// qualify.
        /// </summary>
        private static bool RaidProperty(object property, out ZNetView view, out string key)
        {
            bool doubleProperty = raidDoubleProperty.IsInstanceOfType(property);
            view = (ZNetView)(doubleProperty ? raidDoubleView : raidListView).GetValue(property);
            key = (string)(doubleProperty ? raidDoubleKey : raidListKey).GetValue(property);
            return view && view.IsValid() && RaidClockKeys.Contains(key);
        }

        /// <summary>
        /// Writes through the property with applyingRaidOffset raised, then restores the previous
        /// flag so nested writes unwind.
        /// </summary>
        private static void StoreAdjustedRaidTime(object property, object value, MethodInfo write)
        {
            // An owned write replaces the compensated value with a new Valheim sample.
            bool before = applyingRaidOffset;
            try
            {
                applyingRaidOffset = true;
                write.Invoke(property, new[] { value });
            }
            finally
            {
                applyingRaidOffset = before;
            }
        }

        /// <summary>
        /// Postfix on Get: a pending tick offset is added to positive values, and the owner writes
        /// the compensated value back. A start of 4000 s with 6,000,000,000 ticks pending reads
        /// 4600 s. Non-owners add the offset on every read without storing it.
        /// </summary>
        private static void ReadRaidTime(object __instance, ref double __result)
        {
            if (!RaidProperty(__instance, out ZNetView view, out string key)) return;
            long offset = view.GetZDO().GetLong(RaidOffset(key));
            if (offset == 0) return;
            if (__result > 0) __result += offset / (double)TimeSpan.TicksPerSecond;
            if (view.IsOwner()) StoreAdjustedRaidTime(__instance, __result, raidDoubleSet);
        }

        /// <summary>
        /// Does the same for a list of raid monitors: each positive NextSpawn in the returned list
        /// moves by the offset.
        /// </summary>
        private static void ReadRaidSpawns(object __instance, object __result)
        {
            if (!RaidProperty(__instance, out ZNetView view, out string key)) return;
            long offset = view.GetZDO().GetLong(RaidOffset(key));
            if (offset == 0) return;
            foreach (object spawn in (IEnumerable)__result)
            {
                double next = (double)raidNextSpawn.GetValue(spawn);
                if (next > 0) raidNextSpawn.SetValue(spawn, next + offset / (double)TimeSpan.TicksPerSecond);
            }
            if (view.IsOwner()) StoreAdjustedRaidTime(__instance, __result, raidListSet);
        }

        /// <summary>
        /// Postfix on SetValue for owners: any write clears the pending offset. A write during an
        /// Active sleep that is not a compensation also stamps its world time, so resume adds only
        /// the part of the night after it.
        /// </summary>
        private static void RaidTimeWritten(object __instance)
        {
            if (!RaidProperty(__instance, out ZNetView view, out string key) || !view.IsOwner()) return;
            ZDO data = view.GetZDO();
            // A fresh value must never receive the previous cadence offset.
            data.Set(RaidOffset(key), 0L);
            if (!applyingRaidOffset && Active) data.Set(RaidWritten(key), ZNet.instance.GetTime().Ticks);
        }

        /// <summary>
        /// Lists raid prefabs among scene prefabs and captures every world object of those prefabs.
        /// </summary>
        private static void CaptureRaidClocks()
        {
            RaidClockRecords.Clear();
            RaidPrefabs.Clear();
            if (!ZNetScene.instance) return;
            foreach (KeyValuePair<int, GameObject> prefab in ScenePrefabs(ZNetScene.instance))
                if (prefab.Value && prefab.Value.GetComponent(raidRunnerType)) RaidPrefabs.Add(prefab.Key);
            foreach (ZDO data in WorldObjects(ZDOMan.instance).Values) RememberRaidClock(data);
        }

        private static void RememberRaidClock(ZDO data)
        {
            if (spawningSuspended && data != null && RaidPrefabs.Contains(data.GetPrefab())) RaidClockRecords[data.m_uid] = data;
        }

        /// <summary>
        /// Adds to each raid key's pending offset the part of the night not yet covered. That part
        /// runs from the latest of the sleep start, an earlier resume stop for this cycle and the
        /// key's own in-sleep write, up to the stop. With started 1000 s and stopped 1600 s, a key
        /// written at 1400 s gains 200 s and untouched keys gain 600 s.
        /// </summary>
        private static void ResumeRaidClocks(long sleepCycle, long started, long stopped)
        {
            foreach (KeyValuePair<ZDOID, ZDO> pair in RaidClockRecords)
            {
                ZDO data = pair.Value;
                // Clients edit only objects they own; the host edits all of them.
                if (ZDOMan.instance.GetZDO(pair.Key) != data || !ZNet.instance.IsServer() && !data.IsOwner()) continue;
                // Authoritative changes may happen after a client's clock edit.
                long edited = data.GetLong(RaidClockCycle) == sleepCycle ? data.GetLong(RaidClockUntil) : started;
                foreach (string key in RaidClockKeys)
                {
                    // Vanilla remote data can still be mid-deserialization here.
                    // Never infer that an absent active clock is a zero deadline.
                    if (data.GetByteArray(key) == null) continue;
                    long addition = Math.Max(0, stopped - Math.Max(Math.Max(started, edited), data.GetLong(RaidWritten(key))));
                    data.Set(RaidOffset(key), data.GetLong(RaidOffset(key)) + addition);
                }
                data.Set(RaidClockCycle, sleepCycle);
                data.Set(RaidClockUntil, stopped);
            }
            RaidClockRecords.Clear();
        }

        /// <summary>
        /// Clears raid capture when leaving a world.
        /// </summary>
        private static void ClearRaidClocks()
        {
            RaidClockRecords.Clear();
            RaidPrefabs.Clear();
            applyingRaidOffset = false;
        }
    }
}
