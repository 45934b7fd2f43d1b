/*
 * Keeps each shared ship owned by the game of the player at its helm, and keeps the ship's storage
 * in step as ownership moves. Initialize installs patches that feed three paths: a granted helm
 * request or the owner's fixed update hands the ZDO over through HandOver; incoming ZDO data runs
 * Received, which calls TookOver or Lost; and on the server the send pass runs Guard, which
 * reassigns ships using each character's connection data. Speed key presses on a steered but
 * unowned ship go into the shared pending tuple, so the next owner resumes the speed just asked
 * for. Storage requests from other games are refused by the ship's owner, directly and inside the
 * two storage plugins' checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // The Valheim client that steers a ship predicts its own motion, so the ship's ZDO belongs
    // with the helmsman's game; this keeps it there and keeps the ship's storage consistent.
    internal static class HelmSimulation
    {
        // A helm RPC travels far slower than speed keys arrive, so a second key press never yet
        // shows through the replicated ship state.
        private const float PendingSeconds = 2f;
        // Repeated corrections of one ship within this time are counted instead of logged.
        private const float ReportSeconds = 5f;

        // The speed last asked for on a ship this game steers but does not own.
        private static (Ship ship, Ship.Speed speed, float time) pending;
        /// <summary>
        /// Set by Initialize and written only through Report, so Initialize must run before any
        /// correction is reported.
        /// </summary>
        private static ManualLogSource log;

        /// <summary>
        /// Each patch looks up a game method by name and attaches one prefix or postfix from this
        /// class.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony, ManualLogSource logger)
        {
            log = logger;
            Type type = typeof(HelmSimulation);
            harmony.Patch(AccessTools.Method(typeof(ShipControlls), "RPC_RequestControl"),
                postfix: new HarmonyMethod(type, nameof(Granted)));
            harmony.Patch(AccessTools.Method(typeof(Ship), "CustomFixedUpdate"),
                prefix: new HarmonyMethod(type, nameof(KeepWithHelmsman)));
            harmony.Patch(AccessTools.Method(typeof(Ship), nameof(Ship.Forward)),
                prefix: new HarmonyMethod(type, nameof(BeforeForward)));
            harmony.Patch(AccessTools.Method(typeof(Ship), nameof(Ship.Backward)),
                prefix: new HarmonyMethod(type, nameof(BeforeBackward)));

            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"),
                postfix: new HarmonyMethod(type, nameof(Received)));
            // Priority 800 is above Harmony's default of 400, so Guard runs ahead of normal
            // prefixes on each send pass.
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2"),
                prefix: new HarmonyMethod(type, nameof(Guard)) { priority = 800 });
            HarmonyMethod after = new HarmonyMethod(type, nameof(KeepStorage));
            // Ordered after MultiUserChest's prefixes, so __runOriginal in KeepStorage already
            // reflects that plugin's decision.
            after.after = new[] { "com.maxsch.valheim.MultiUserChest" };
            harmony.Patch(AccessTools.Method(typeof(Container), "RPC_RequestOpen"), prefix: after);
            harmony.Patch(AccessTools.Method(typeof(Container), "RPC_RequestStack"), prefix: after);
        }

        /// <summary>
        /// Matches the controls' user id against the players aboard. Returns null when there are no
        /// controls, when nobody steers (user 0), or when the user is not in the ship's player
        /// list.
        /// </summary>
        private static Player Helmsman(Ship ship)
        {
            long user = ship.m_shipControlls ? ship.m_shipControlls.GetUser() : 0;
            if (user != 0)
            {
                foreach (Player player in Players(ship))
                {
                    if (player && player.GetPlayerID() == user)
                    {
                        return player;
                    }
                }
            }
            return null;
        }

        // MultiUserChest treats a ship's storage as in use for requests from other games, so
        // the ship's owner answers those requests itself.
        [HarmonyPatch]
        internal static class StorageRequests
        {
            /// <summary>
            /// The plugin's own check, kept so the transpiler can find calls to it and SharedUse
            /// can still call it.
            /// </summary>
            private static MethodInfo inUse;
            private static Func<Container, long, bool> sharedUse;

            /// <summary>
            /// When MultiUserChest is not loaded, Harmony skips this whole patch class.
            /// </summary>
            private static bool Prepare()
            {
                return PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out BepInEx.PluginInfo _);
            }

            /// <summary>
            /// This is an iterator, so the lookups before the first yield run only when Harmony
            /// enumerates it. That happens before Transpiler needs inUse. A missing type or method
            /// throws instead of patching the wrong target.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out BepInEx.PluginInfo multiUserChest);
                Type patches = multiUserChest.Instance.GetType().Assembly
                    .GetType("MultiUserChest.Patches.ContainerPatch", true);
                inUse = AccessTools.Method(patches, "IsContainerInUse", new[] { typeof(Container), typeof(long) })
                    ?? throw new MissingMethodException("MultiUserChest.Patches.ContainerPatch", "IsContainerInUse");
                sharedUse = AccessTools.MethodDelegate<Func<Container, long, bool>>(inUse);
                yield return AccessTools.Method(patches, "ContainerRPC_RequestOpenPatch");
                yield return AccessTools.Method(patches, "ContainerRPC_RequestStackPatch");
            }

            // Swaps MultiUserChest's in-use check for SharedUse.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return Transpilers.CallInstead(instructions,
                    instruction => instruction.Calls(inUse),
                    AccessTools.Method(typeof(StorageRequests), nameof(SharedUse)),
                    1, "MultiUserChest's chest request decision changed.");
            }

            /// <summary>
            /// &amp;&amp; binds before ||, so the plugin's answer is kept and one case is added. A
            /// request from another game's uid for ship storage counts as in use. For example,
            /// another player opening a chest on a ship gets true and is treated as busy. This
            /// game's own request gets only the plugin's answer.
            /// </summary>
            private static bool SharedUse(Container container, long uid)
            {
                return sharedUse(container, uid) || uid != ZNet.GetUID() && ShipStorage(container);
            }
        }

        // AzuCraftyBoxes also skips ship storage that this game does not own.
        [HarmonyPatch]
        internal static class StorageSupply
        {
            /// <summary>
            /// Both are filled in TargetMethod before Transpiler runs.
            /// </summary>
            private static MethodInfo openElsewhere;
            private static Func<Container, bool> usedElsewhere;

            private static bool Prepare()
            {
                // When AzuCraftyBoxes is not loaded, Harmony skips this whole patch class.
                return PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo _);
            }

            private static MethodBase TargetMethod()
            {
                PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo plugin);
                Type boxes = plugin.Instance.GetType().Assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes", true);
                openElsewhere = AccessTools.Method(boxes, "OpenedBySomeoneElse", new[] { typeof(Container) })
                    ?? throw new MissingMethodException("AzuCraftyBoxes.Util.Functions.Boxes", "OpenedBySomeoneElse");
                usedElsewhere = AccessTools.MethodDelegate<Func<Container, bool>>(openElsewhere);
                // GetNearbyContainers is generic, so it is closed over Component to give a
                // concrete method to transpile.
                return AccessTools.Method(boxes, "GetNearbyContainers").MakeGenericMethod(typeof(Component));
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return Transpilers.CallInstead(instructions,
                    instruction => instruction.Calls(openElsewhere),
                    AccessTools.Method(typeof(StorageSupply), nameof(UsedElsewhere)),
                    1, "AzuCraftyBoxes' nearby chest selection changed.");
            }

            /// <summary>
            /// Keeps the plugin's answer and also excludes ship storage whose view this game does
            /// not own, so crafting here never draws from a ship another game simulates.
            /// </summary>
            private static bool UsedElsewhere(Container container)
            {
                return usedElsewhere(container) || ShipStorage(container) && !GameFields.ContainerView(container).IsOwner();
            }
        }

        /// <summary>
        /// A null container or an invalid view gives false. Otherwise the result is true when a
        /// Ship sits on the same GameObject as the container's view.
        /// </summary>
        private static bool ShipStorage(Container container)
        {
            ZNetView view = container ? GameFields.ContainerView(container) : null;
            return view && view.IsValid() && view.GetComponent<Ship>();
        }

        /// <summary>
        /// Accessors for private game fields and one private method, built once when the class
        /// initialises.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView =
            AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> Speed =
            AccessTools.FieldRefAccess<Ship, Ship.Speed>("m_speed");
        private static readonly AccessTools.FieldRef<Ship, List<Player>> Players =
            AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");
        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> WasOwner =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_wasOwner");
        private static readonly AccessTools.FieldRef<Player, IDoodadController> Controlled =
            AccessTools.FieldRefAccess<Player, IDoodadController>("m_doodadController");
        private static readonly AccessTools.FieldRef<Container, bool> InUse =
            AccessTools.FieldRefAccess<Container, bool>("m_inUse");
        private static readonly Func<Container, bool> LoadContainer =
            AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

        /// <summary>
        /// Caches, per prefab hash, whether the prefab carries a Ship component. Filled by IsShip
        /// and never cleared.
        /// </summary>
        private static readonly Dictionary<int, bool> ShipPrefabs = new Dictionary<int, bool>();

        // Hands the ship to the game that was just granted its helm.
        private static void Granted(ShipControlls __instance, long sender, long playerID)
        {
            // The postfix runs after the owner handled a helm request. The ship moves only when
            // this game owns it, the controls now name playerID as user (so the request was
            // granted), and the request came from another game.
            Ship ship = __instance.m_ship;
            if (ship.IsOwner() && __instance.GetUser() == playerID && sender != ZDOMan.GetSessionID())
            {
                HandOver(ship, sender);
            }
        }

        // Hands an owned ship to the game of the player steering it.
        private static void KeepWithHelmsman(Ship __instance)
        {
            // Only the owning game can hand the ZDO away.
            if (!__instance.IsOwner())
            {
                return;
            }

            Player player = Helmsman(__instance);
            long owner = player ? player.GetOwner() : 0;
            // Nobody at the helm, or the helmsman's character is owned by this game: nothing to
            // hand over.
            if (owner == 0 || owner == ZDOMan.GetSessionID())
            {
                return;
            }

            ZDO ship = ShipView(__instance).GetZDO();
            // Report merges repeats within five seconds, so a ship handed back every frame does
            // not flood the log.
            Report(ship, "Handed " + Utils.GetPrefabName(__instance.gameObject) + " to its helmsman " +
                player.GetPlayerName() + "; this game was still simulating it.");
            HandOver(__instance, owner);
        }

        private static void HandOver(Ship ship, long owner)
        {
            // Speed and rudder are written while this game still owns the ZDO, so the new owner
            // starts from this game's steering. The forced send pushes the ZDO at once instead of
            // waiting for the regular send, and Lost then drops this game's pending speed and
            // storage hold.
            ZDO zdo = ShipView(ship).GetZDO();
            zdo.Set(ZDOVars.s_forward, (int)ship.GetSpeedSetting());
            zdo.Set(ZDOVars.s_rudder, ship.GetRudderValue());
            ZSyncTransform sync = ship.GetComponent<ZSyncTransform>();
            // The final pose goes out as the transform itself rather than as a velocity that has
            // yet to integrate into it; the next owner then predicts from where this one stops.
            if (sync)
            {
                sync.SyncNow();
            }
            zdo.SetOwner(owner);
            ZDOMan.instance.ForceSendZDO(owner, zdo.m_uid);
            Lost(ship);
        }

        // Reacts to ships whose ownership changed with the ZDO data just received.
        private static void Received()
        {
            // Runs after each received ZDO batch. A difference between ZSyncTransform's m_wasOwner
            // flag and current ownership is taken as an ownership change. Ships without a
            // ZSyncTransform are skipped.
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship ship = (Ship)updater;
                ZSyncTransform sync = ship.GetComponent<ZSyncTransform>();
                if (!sync || WasOwner(sync) == ship.IsOwner())
                {
                    continue;
                }

                if (ship.IsOwner())
                {
                    TookOver(ship, sync);
                }
                else
                {
                    Lost(ship);
                }
            }
        }

        private static void TookOver(Ship ship, ZSyncTransform sync)
        {
            // The ZDO pose is overwritten with the displayed one so this game's simulation
            // continues from what its player sees.
            ZDO zdo = ShipView(ship).GetZDO();
            // Store the pose this game shows, and the velocity where the transform does not sync it.
            zdo.SetPosition(ship.transform.position);
            zdo.SetRotation(ship.transform.rotation);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            if (body && !sync.m_syncBodyVelocity)
            {
                body.linearVelocity = zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero);
            }
            // The replicated setting is used unless this game pressed a speed key on this ship
            // within PendingSeconds. For example, a replicated Half with a Full pressed 0.5 s ago
            // gives Full. The ZDO is then rewritten so other games agree.
            Ship.Speed speed = (Ship.Speed)zdo.GetInt(ZDOVars.s_forward, 0);
            if (pending.ship == ship && Time.time - pending.time < PendingSeconds)
            {
                speed = pending.speed;
            }
            // Cleared whichever value won, so a stale press never applies to a later takeover.
            pending = default;
            Speed(ship) = speed;
            zdo.Set(ZDOVars.s_forward, (int)speed);
            // Reload the ship's storage, keeping it in use only while this game's inventory
            // screen shows it.
            Container container = ship.GetComponentInChildren<Container>();
            if (!container)
            {
                return;
            }
            InventoryGui inventory = InventoryGui.instance;
            bool open = inventory && InventoryGui.IsVisible() && GameFields.CurrentContainer(inventory) == container;
            // Cleared before Load and then restored to whether this game's inventory screen shows
            // the container.
            InUse(container) = false;
            LoadContainer(container);
            InUse(container) = open;
        }

        private static void Lost(Ship ship)
        {
            // Only a pending press for this ship is dropped; one for another ship is kept.
            if (pending.ship == ship)
            {
                pending = default;
            }
            // The ship's storage is no longer this game's to hold open.
            Container container = ship.GetComponentInChildren<Container>();
            if (container)
            {
                InUse(container) = false;
            }
        }

        private static void BeforeForward(Ship __instance)
        {
            Step(__instance, faster: true);
        }

        private static void BeforeBackward(Ship __instance)
        {
            Step(__instance, faster: false);
        }

        // Steering from this game's own predicted speed lets this game run past the setting
        // every other game keeps predicting, so remember what was just asked for.
        private static void Step(Ship ship, bool faster)
        {
            // Acts only on a ship this game does not own whose controls the local player is using.
            // An owner's own speed is already authoritative.
            Player player = Player.m_localPlayer;
            if (ship.IsOwner() || !player || Controlled(player) != (IDoodadController)ship.m_shipControlls)
            {
                return;
            }

            // Consecutive presses build on each other. With a replicated Slow, two Forward presses
            // within two seconds record Half and then Full. A press after the window starts again
            // from the replicated setting.
            Ship.Speed current =
                pending.ship == ship && Time.time - pending.time < PendingSeconds
                    ? pending.speed
                    : ship.GetSpeedSetting();
            pending = (ship, faster ? Faster(current) : Slower(current), Time.time);
        }

        /// <summary>
        /// Steps one notch up the order Back, Stop, Slow, Half, Full; Full stays Full.
        /// </summary>
        private static Ship.Speed Faster(Ship.Speed speed) =>
            speed == Ship.Speed.Stop ? Ship.Speed.Slow :
            speed == Ship.Speed.Back ? Ship.Speed.Stop :
            speed == Ship.Speed.Slow ? Ship.Speed.Half : Ship.Speed.Full;

        /// <summary>
        /// Steps one notch down the same order; Back stays Back.
        /// </summary>
        private static Ship.Speed Slower(Ship.Speed speed) =>
            speed == Ship.Speed.Full ? Ship.Speed.Half :
            speed == Ship.Speed.Half ? Ship.Speed.Slow :
            speed == Ship.Speed.Slow ? Ship.Speed.Stop : Ship.Speed.Back;

        // On the server, gives each ship back to the game of the player recorded as steering it.
        private static void Guard()
        {
            // Only the server reassigns owners this way. It runs before each send pass, so the
            // pass already carries the new owner.
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady())
                {
                    Guard(peer.m_uid, peer.m_characterID, peer.m_playerName);
                }
            }
            // The server's own local player, if any, is checked with the server's session id.
            Player local = Player.m_localPlayer;
            if (local)
            {
                Guard(ZDOMan.GetSessionID(), local.GetZDOID(), local.GetPlayerName());
            }
        }

        private static void Guard(long game, ZDOID character, string name)
        {
            // Follows the character's SyncTransform connection to the vehicle it is attached to.
            // An absent character ZDO, an absent vehicle ZDO, or a ship already owned by that game
            // ends the check.
            ZDO data = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
            if (data == null)
            {
                return;
            }
            ZDOID vehicle = data.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);
            ZDO ship = vehicle.IsNone() ? null : ZDOMan.instance.GetZDO(vehicle);
            if (ship == null || ship.GetOwner() == game)
            {
                return;
            }
            // Only a ship whose recorded user is this player.
            long user = ship.GetLong(ZDOVars.s_user, 0);
            // Requires a nonzero ship user equal to the character's player id, and a ship prefab.
            // For example, player id 42 at the helm of a ship owned by another game gets ownership
            // moved to 42's game, a forced send, and one report.
            if (user == 0 || user != data.GetLong(ZDOVars.s_playerID, 0) || !IsShip(ship))
            {
                return;
            }
            long previous = ship.GetOwner();
            ship.SetOwner(game);
            ZDOMan.instance.ForceSendZDO(game, vehicle);
            Report(ship, "Gave " + PrefabName(ship) + " back to its helmsman " + name + "; " +
                Describe(previous) + " had taken it.");
        }

        /// <summary>
        /// When the scene is not ready, the result is false and is not cached, so the prefab is
        /// checked again later.
        /// </summary>
        private static bool IsShip(ZDO data)
        {
            int prefab = data.GetPrefab();
            if (ShipPrefabs.TryGetValue(prefab, out bool known))
            {
                return known;
            }
            ZNetScene scene = ZNetScene.instance;
            if (!scene)
            {
                return false;
            }
            GameObject candidate = scene.GetPrefab(prefab);
            return ShipPrefabs[prefab] = candidate && candidate.GetComponent<Ship>();
        }

        private static string PrefabName(ZDO data)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(data.GetPrefab()) : null;
            return prefab ? prefab.name : "a ship";
        }

        /// <summary>
        /// Session id 0 means no owner. The server's own id means the server, because Guard runs
        /// only there. A peer that cannot be found is shown by its id.
        /// </summary>
        private static string Describe(long game)
        {
            if (game == 0)
            {
                return "nobody";
            }
            if (game == ZDOMan.GetSessionID())
            {
                return "the server";
            }
            ZNetPeer peer = ZNet.instance.GetPeer(game);
            return peer == null ? "game " + game : peer.m_playerName;
        }

        // When each ship was last reported, and how many corrections followed unreported.
        private static readonly Dictionary<ZDOID, (float time, int repeats)> Reports =
            new Dictionary<ZDOID, (float, int)>();

        /// <summary>
        /// When there is no entry, last defaults to (0, 0) and the plain message is logged. Within
        /// ReportSeconds only the count grows and the timestamp stays put. For example, with a log
        /// at t=0 and corrections at 1 and 3, a correction at t=6 is logged with "2 more
        /// corrections".
        /// </summary>
        private static void Report(ZDO ship, string message)
        {
            if (Reports.TryGetValue(ship.m_uid, out (float time, int repeats) last) &&
                Time.time - last.time < ReportSeconds)
            {
                Reports[ship.m_uid] = (last.time, last.repeats + 1);
                return;
            }
            Reports[ship.m_uid] = (Time.time, 0);
            log.LogInfo(last.repeats > 0
                ? message + " " + last.repeats + " more corrections followed the previous report."
                : message);
        }

        // The ship's owner answers another game's open or stack request for the ship's storage
        // with a refusal, and the original request handling is skipped.
        private static bool KeepStorage(Container __instance, long uid,
            bool __runOriginal, MethodBase __originalMethod)
        {
            // Passes through when an earlier prefix already skipped the original, when the request
            // comes from this game, or when the container is not ship storage.
            if (!__runOriginal || uid == ZNet.GetUID() || !ShipStorage(__instance))
            {
                return true;
            }
            ZNetView view = GameFields.ContainerView(__instance);
            if (!view.IsOwner())
            {
                return true;
            }
            // One prefix serves both methods, so the reply RPC is chosen by the patched method's
            // name. The refusal goes only to the requesting game.
            view.InvokeRPC(uid,
                __originalMethod.Name == "RPC_RequestOpen"
                    ? "RPC_OpenResponse"
                    : "RPC_StackResponse", false);
            return false;
        }
    }
}
