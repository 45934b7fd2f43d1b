/*
 * Adjusts the game and two optional plugins through Harmony patches and reflection. The stamina
 * timer read inside the stamina RPC is scaled down for the local player by a magic-effect value. A
 * global-key gate in creature drop generation is bypassed for level-conditioned drops. The level
 * plugin's per-creature stat RPCs are routed through server validation and approval. Two
 * location-name helpers and one modifier icon are replaced. StarLevelSystem.Initialize must run
 * before the StarLevel* initializers, because each of them returns early unless Installed is
 * already true.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Extensions;
using EpicLoot;


namespace EpicLootProgressionFix
{
    /// <summary>
    /// Rewrites the stamina RPC so that every read of the regeneration delay field passes through
    /// EffectiveDelay before the game uses it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RPC_UseStamina))]
    static class StaminaRegenDelay
    {
        /// <summary>
        /// Only the local player's delay is shortened; other players get the original value. The
        /// effect value is clamped to 0..1 and scaled by the configured reduction. Example:
        /// original 1.0, reduction 0.5, effect 0.4 gives 1.0 × (1 − 0.2) = 0.8.
        /// </summary>
        internal static float EffectiveDelay(float original, Player player)
        {
            if (player == Player.m_localPlayer)
            {
                float value = EpicLoot.MagicItemEffects.ModifyPlayerRegen
                    .GetModifyRegenValue(player, EpicLoot.MagicEffectType.ModifyStaminaRegen);
                return original * (1f - Plugin.StaminaRegenDelayReduction.Value * Mathf.Clamp01(value));
            }
            return original;
        }

        /// <summary>
        /// After the field load, the stack holds [delay]. Pushing arg 0 (the player) and calling
        /// EffectiveDelay consumes [delay, player] and leaves one float, so the surrounding IL
        /// keeps its shape. The order matches the (original, player) parameter order.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var delay = AccessTools.Field(typeof(Player), nameof(Player.m_staminaRegenDelay));
            int changes = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, delay))
                {
                    // [original delay] -> [effective delay].
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(StaminaRegenDelay), nameof(EffectiveDelay)));
                    changes++;
                }
            }
            // Throwing stops the patch when the field is read zero times or several times, instead
            // of applying the scaling to an unknown number of reads.
            if (changes != 1)
                throw new System.InvalidOperationException("Valheim's stamina regeneration delay changed; expected one timer assignment.");
        }
    }

    // Preserve Drop That's new drop instance for its generated star-level conditions.
    static class StarDropRolls
    {
        /// <summary>
        /// Stays null when the drop plugin is absent, and UseIndependentRoll then falls back to the
        /// game's own result.
        /// </summary>
        static object dropInstances;
        static MethodInfo findDrop;
        static PropertyInfo template, conditions, minimumLevel, maximumLevel;

        /// <summary>
        /// Returns with every member null when the plugin is not registered. If the plugin is
        /// present but any member cannot be resolved, it throws rather than running
        /// half-initialized. If the table itself is missing, findDrop is null and this also throws.
        /// </summary>
        internal static void Initialize()
        {
            PluginInfo dropThat;
            if (!PluginIds.TryGet("asharppen.valheim.drop_that", out dropThat)) return;
            Assembly assembly = dropThat.Instance.GetType().Assembly;
            dropInstances = assembly.GetType("DropThat.Drop.CharacterDropSystem.Managers.CharacterDropSessionManager")
                ?.GetProperty("DropInstanceTable")?.GetValue(null);
            findDrop = dropInstances?.GetType().GetMethod("TryGetValue");
            template = assembly.GetType("DropThat.Drop.CharacterDropSystem.Models.DropConfigInfo")?.GetProperty("DropTemplate");
            conditions = assembly.GetType("DropThat.Drop.CharacterDropSystem.Models.CharacterDropDropTemplate")?.GetProperty("Conditions");
            minimumLevel = assembly.GetType("DropThat.Drop.CharacterDropSystem.Conditions.ConditionLevelMin")?.GetProperty("MinLevel");
            maximumLevel = assembly.GetType("DropThat.Drop.CharacterDropSystem.Conditions.ConditionLevelMax")?.GetProperty("MaxLevel");
            if (findDrop == null || template == null || conditions == null || minimumLevel == null || maximumLevel == null)
                throw new InvalidOperationException("Unsupported Drop That API: cannot recognize level-conditioned drop chances.");
        }

        /// <summary>
        /// Takes the bool the game's global-key check just produced, plus the current drop, and
        /// returns the value the game branches on. True comes straight through, as does a drop that
        /// already uses the level multiplier. Otherwise the drop is looked up in the plugin's
        /// instance table. The result is true only when its template carries a min-level or
        /// max-level condition with a value of 0 or more; for example, MinLevel 2 counts and
        /// MinLevel −1 does not.
        /// </summary>
        internal static bool UseIndependentRoll(bool globallyDisabled, CharacterDrop.Drop drop)
        {
            if (globallyDisabled || drop.m_levelMultiplier) return true; if (dropInstances == null) return false;
            // TryGetValue's out parameter comes back in args[1] after Invoke.
            var args = new object[] { drop, null };
            if (!(bool)findDrop.Invoke(dropInstances, args)) return false;
            object configured = template.GetValue(args[1]);
            if (configured == null || !(conditions.GetValue(configured) is IEnumerable entries)) return false;
            foreach (object entry in entries)
            {
                if (minimumLevel.DeclaringType.IsInstanceOfType(entry) && minimumLevel.GetValue(entry) is int minimum && minimum >= 0) return true;
                if (maximumLevel.DeclaringType.IsInstanceOfType(entry) && maximumLevel.GetValue(entry) is int maximum && maximum >= 0) return true;
            }
            return false;
        }
    }

    // Each matching authored row has its own chance.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    static class IndependentStarDropChances
    {
        /// <summary>
        /// Runs after other transpilers on this method, so the pattern search sees their output.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = instructions.ToList(); int changes = 0;
            // Single throws unless the method body has exactly one local of the drop type, and the
            // injected load below depends on that index.
            LocalVariableInfo drop = __originalMethod.GetMethodBody().LocalVariables.Single(x => x.LocalType == typeof(CharacterDrop.Drop));
            var globalKey = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new[] { typeof(GlobalKeys) });
            for (int index = 0; index < code.Count; index++)
            {
                var instruction = code[index]; yield return instruction;
                // Matches only the GetGlobalKey call whose preceding instruction loads the
                // constant 36. The call's bool result is left on the stack, so the next two
                // instructions turn [bool] into [bool, drop] and then into UseIndependentRoll's
                // bool for the original branch.
                if (instruction.Calls(globalKey) && index != 0 && code[index - 1].LoadsConstant(36L))
                {
                    yield return new CodeInstruction(OpCodes.Ldloc, drop.LocalIndex);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(StarDropRolls), nameof(StarDropRolls.UseIndependentRoll)));
                    changes++;
                }
            }
            // Exactly one matching gate is required; any other count aborts the patch.
            if (changes != 1) throw new InvalidOperationException("Valheim's pseudo-drop gate changed; expected one NoPseudoDrops check.");
        }
    }

    /// <summary>
    /// Creature changes the level plugin would send directly between peers go to the server
    /// instead. The server validates them and sends approvals back. Only approved packages reach
    /// the plugin's Receive or Replay methods.
    /// </summary>
    static class StarLevelAuthority
    {
        /// <summary>
        /// Open-instance delegate: the ZNet instance is passed as the first argument on each call.
        /// </summary>
        static readonly Func<ZNet, string, bool> IsAdmin = AccessTools.MethodDelegate<Func<ZNet, string, bool>>(AccessTools.Method(typeof(ZNet), nameof(ZNet.IsAdmin), new[] { typeof(string) }), null, true);
        /// <summary>
        /// Request travels client to server and Approved travels server to client on peer RPCs.
        /// StatRpc and ApiRpc are the plugin's routed RPC names, whose handlers get replaced with
        /// no-ops.
        /// </summary>
        const string Request = "valheim.epiclootprogressionfix.creature-change", Approved = "valheim.epiclootprogressionfix.creature-change-approved", StatRpc = "SLS_SetStat", ApiRpc = "SLS_ApiRelay";
        static MethodInfo receiveStat, replayApi, validateStat; static Type statGroup, apiOperation, baseAttribute, levelAttribute, damageType,  modifierType; static IDictionary modifierDefinitions;

        /// <summary>
        /// Type lookups pass true, so a missing type throws immediately. Send methods are prefixed
        /// to redirect outgoing changes, and the RPC registration methods are postfixed so the
        /// plugin's direct handlers are overwritten after it installs them.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!StarLevelSystem.Installed) return;
            Assembly assembly = StarLevelSystem.Assembly; Type overrides = assembly.GetType("StarLevelSystem.modules.CreatureSetup.CreatureStatOverrides", true), relay = assembly.GetType("StarLevelSystem.APIOwnerRelay") ?? assembly.GetTypes().Single(type => type.Name == "APIOwnerRelay");
            statGroup = assembly.GetType("StarLevelSystem.modules.CreatureSetup.StatGroup", true); apiOperation = relay.GetNestedType("Op", BindingFlags.Public | BindingFlags.NonPublic);
            baseAttribute = assembly.GetType("StarLevelSystem.common.DataObjects+CreatureBaseAttribute", true); levelAttribute = assembly.GetType("StarLevelSystem.common.DataObjects+CreaturePerLevelAttribute", true); damageType = assembly.GetType("StarLevelSystem.common.DataObjects+DamageType", true); modifierType = assembly.GetType("StarLevelSystem.common.DataObjects+ModifierType", true);
            modifierDefinitions = AccessTools.Field(assembly.GetType("StarLevelSystem.Data.CreatureModifiersData", true), "ModifierDefinitions")?.GetValue(null) as IDictionary;
            receiveStat = AccessTools.Method(overrides, "Receive"); replayApi = AccessTools.Method(relay, "Replay"); validateStat = AccessTools.Method(overrides, "Validate");
            if (receiveStat == null || replayApi == null || validateStat == null || apiOperation == null || modifierDefinitions == null) throw new InvalidOperationException("StarLevelSystem's creature command transport changed.");
            Type authority = typeof(StarLevelAuthority);
            harmony.Patch(AccessTools.Method(overrides.GetNestedType("RegisterSetStatRPC", BindingFlags.Public | BindingFlags.NonPublic), "Postfix"), postfix: new HarmonyMethod(authority, nameof(RegisterStat)));
            harmony.Patch(AccessTools.Method(relay.GetNestedType("RegisterApiRelayRPC", BindingFlags.Public | BindingFlags.NonPublic), "Postfix"), postfix: new HarmonyMethod(authority, nameof(RegisterApi)));
            harmony.Patch(AccessTools.Method(overrides, "Send"), new HarmonyMethod(authority, nameof(SendStat)));
            harmony.Patch(AccessTools.Method(relay, "Send"), new HarmonyMethod(authority, nameof(SendApi)));
        }

        static void RegisterStat(Character __0) => Register(__0, StatRpc);
        static void RegisterApi(Character __0) => Register(__0, ApiRpc);
        /// <summary>
        /// Re-registering an empty handler after Unregister makes direct RPCs on non-player
        /// creatures do nothing. Players keep the plugin's handler.
        /// </summary>
        static void Register(Character character, string name)
        {
            ZNetView view = character ? character.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || character.IsPlayer()) return;
            view.Unregister(name); view.Register<ZPackage>(name, (long sender, ZPackage package) => { });
        }

        /// <summary>
        /// Returning false skips the plugin's own Send. The package is written as group, stat,
        /// reset, value, which is the exact order the command branch of ValidPackage reads back.
        /// </summary>
        static bool SendStat(Character __0, object __1, int __2, bool __3, float __4)
        {
            ZNetView view = __0 ? __0.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return false;
            var package = new ZPackage(); package.Write(Convert.ToInt32(__1)); package.Write(__2); package.Write(__3); package.Write(__4);
            Submit(view.GetZDO().m_uid, true, package); return false;
        }

        /// <summary>
        /// The layout is id, operation, nested package, matching the non-command branch of
        /// ValidPackage. As with SendStat, the original Send never runs.
        /// </summary>
        static bool SendApi(ZNetView __0, int __1, object __2, ZPackage __3)
        {
            if (!__0 || !__0.IsValid()) return false;
            var package = new ZPackage(); package.Write(__1); package.Write(Convert.ToInt32(__2)); package.Write(__3);
            Submit(__0.GetZDO().m_uid, false, package); return false;
        }

        /// <summary>
        /// Malformed packages are dropped before anything is sent. On a server, the envelope is
        /// re-wrapped from its bytes so ReceiveRequest reads a fresh package from the start.
        /// Clients send it to the server peer.
        /// </summary>
        static void Submit(ZDOID id, bool command, ZPackage change)
        {
            if (!ValidPackage(command, change) || ZNet.instance == null || ZRoutedRpc.instance == null) return;
            var envelope = new ZPackage(); envelope.Write(id); envelope.Write(command); envelope.Write(change);
            if (ZNet.instance.IsServer()) ReceiveRequest(null, new ZPackage(envelope.GetArray()));
            else ZNet.instance.GetServerPeer()?.m_rpc.Invoke(Request, envelope);
        }


        /// <summary>
        /// Server-side gate. A null peer means the request came from the server itself and skips
        /// the peer checks. Remote requests must come from a ready, connected, non-server peer with
        /// a different session.
        /// </summary>
        static void ReceiveRequest(ZNetPeer peer, ZPackage envelope)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZDOID id; bool command; ZPackage change;
            try { id = envelope.ReadZDOID(); command = envelope.ReadBool(); change = envelope.ReadPackage(); }
            catch (Exception exception) when (exception is EndOfStreamException or IOException or ArgumentException) { return; }
            // The prefab's Character component is used, not a live instance, so the player check
            // works even if the server has not instantiated the creature. An unknown ZDO leaves
            // character null and the request is dropped.
            ZDO zdo = ZDOMan.instance.GetZDO(id); var prefab = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Character character = prefab ? prefab.GetComponent<Character>() : null;
            if (!character || character.IsPlayer() || !ValidPackage(command, change)) return;
            bool local = peer == null; long sender = local ? ZDOMan.GetSessionID() : peer.m_uid;
            if (!local && (!peer.IsReady() || !peer.m_rpc.IsConnected() || peer.m_server || sender == ZDOMan.GetSessionID())) return;
            // Let admins recover an offline player's stuck creature; the approval still goes to the current owner.
            if (!local && !IsAdmin(ZNet.instance, peer.m_socket.GetHostName()) && (command || (zdo.GetOwner() != sender && !CreatureOwnership.CanOwn(zdo, sender)))) return;
            // A creature with no owner is given to the server first, so the owner comparisons
            // below always have a value.
            if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            var approved = new ZPackage(); approved.Write(id); approved.Write(command); approved.Write(change);
            // Command packages apply everywhere: locally and on every ready peer. Relay packages
            // apply only where the ZDO owner is, either on the server or by being sent to that
            // single peer.
            if (command || zdo.GetOwner() == ZDOMan.GetSessionID()) ApplyApproved(new ZPackage(approved.GetArray()));
            foreach (ZNetPeer remote in ZNet.instance.GetPeers())
                if (remote.IsReady() && remote.m_rpc.IsConnected() && (command || remote.m_uid == zdo.GetOwner())) remote.m_rpc.Invoke(Approved, approved);
        }

        /// <summary>
        /// Runs on whichever machine receives an approval. FindInstance returns nothing where the
        /// creature is not loaded, so only machines that hold it apply the change. The package is
        /// validated again before Receive or Replay is invoked with (character, change).
        /// </summary>
        static void ApplyApproved(ZPackage envelope)
        {
            ZDOID id; bool command; ZPackage change;
            try { id = envelope.ReadZDOID(); command = envelope.ReadBool(); change = envelope.ReadPackage(); }
            catch (Exception exception) when (exception is EndOfStreamException or IOException or ArgumentException) { return; }
            GameObject value = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            Character character = value ? value.GetComponent<Character>() : null;
            if (character && !character.IsPlayer() && ValidPackage(command, change))
                (command ? receiveStat : replayApi).Invoke(null, new object[] { character, change });
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Group 0 selects base attributes, group 1 per-level attributes, and any other defined
        /// group damage types. A reset skips the plugin's Validate. Otherwise Validate must return
        /// null for the value to pass.
        /// </summary>
        static bool ValidStat(int group, int stat, float value, bool reset)
        {
            if (!Enum.IsDefined(statGroup, group) || !Finite(value)) return false;
            var enumeration = group == 0 ? baseAttribute : (group == 1 ? levelAttribute : damageType);
            return Enum.IsDefined(enumeration, stat) && (reset || validateStat.Invoke(null, new object[] { Enum.ToObject(statGroup, group), stat, value }) == null);
        }

        /// <summary>
        /// Always parses from position 0 and restores the caller's position in finally, so checking
        /// a package never consumes it for later readers. Any read past the end or a bad value
        /// returns false through the catch.
        /// </summary>
        static bool ValidPackage(bool command, ZPackage package)
        {
            int position = package.GetPos(); package.SetPos(0);
            try
            {
                if (command) { int group = package.ReadInt(), stat = package.ReadInt(); bool reset = package.ReadBool(); return ValidStat(group, stat, package.ReadSingle(), reset); }
                int id = package.ReadInt(), operation = package.ReadInt();
                // The id must be 0..3, and the operation must be defined in the relay's Op enum.
                if (id < 0 || id > 3 || !Enum.IsDefined(apiOperation, operation)) return false;
                var nested = package.ReadPackage();
                switch (operation)
                {
                    case 0: return nested.ReadInt() > 0;
                    case 1: nested.ReadBool(); return true;
                    // The group is (operation − 2) / 2; for example, operation 6 gives group 2,
                    // which checks damage types.
                    case 2: case 4: case 6: case 8: return ValidStat((operation - 2) / 2, nested.ReadInt(), nested.ReadSingle(), false);
                    case 3: case 5: case 7: case 9:
                        // Operation 7 gives group (7 − 3) / 2 = 2. The count may not exceed the
                        // number of stats in that group's enum, and a repeated stat rejects the
                        // whole package.
                        int group = (operation - 3) / 2, count = nested.ReadInt(); Type enumeration = group == 0 ? baseAttribute : (group == 1 ? levelAttribute : damageType);
                        int values = Enum.GetValues(enumeration).Length;
                        if (count < 0 || count > values) return false;
                        var stats = new HashSet<int>();
                        for (int index = 0; index < count; index++) { int stat = nested.ReadInt(); if (!stats.Add(stat) || !ValidStat(group, stat, nested.ReadSingle(), false)) return false; }
                        return true;
                    case 10: return true;
                    // All three fields are read so that a truncated package fails, but the bool is
                    // not checked.
                    case 11: string normal = nested.ReadString(); int type = nested.ReadInt(); nested.ReadBool(); return modifierDefinitions.Contains(normal) && Enum.IsDefined(modifierType, type);
                    case 12: return modifierDefinitions.Contains(nested.ReadString());
                    case 13:
                        // Example: with 23 bytes left after the count, at most 23 / 5 = 4 changes
                        // are accepted.
                        string adjusting = nested.ReadString(); int changes = nested.ReadInt();
                        // Bound the count by the remaining bytes: each entry takes at least a length byte plus a 32-bit value.
                        if (!modifierDefinitions.Contains(adjusting) || changes <= 0 || changes > (nested.Size() - nested.GetPos()) / 5) return false;
                        // Keys compare ordinally. An empty, repeated or non-finite entry rejects
                        // the package.
                        var keys = new HashSet<string>(StringComparer.Ordinal);
                        for (int index = 0; index < changes; index++) { string key = nested.ReadString(); if (string.IsNullOrEmpty(key) || !keys.Add(key) || !Finite(nested.ReadSingle())) return false; }
                        return true;
                    // A forced strip must name a non-empty spawn prefab.
                    case 14: string stripping = nested.ReadString(); bool force = nested.ReadBool(); string spawned = nested.ReadString(); return modifierDefinitions.Contains(stripping) && (!force || !string.IsNullOrEmpty(spawned));
                    default: return false;
                }
            }
            catch (Exception exception) when (exception is EndOfStreamException or IOException or ArgumentException or OverflowException) { return false; }
            finally { package.SetPos(position); }
        }

        /// <summary>
        /// Handlers are attached per connection. The server binds Request to the peer that owns
        /// that RPC, so ReceiveRequest sees the right sender. Clients accept Approved only when it
        /// arrives on the current server peer's RPC.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        static class Registration
        {
            static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!StarLevelSystem.Installed) return;
                if (__instance.IsServer()) peer.m_rpc.Register<ZPackage>(Request, (ZRpc rpc, ZPackage package) => { if (peer.m_rpc == rpc && peer.IsReady()) ReceiveRequest(peer, package); });
                else if (peer.m_server) peer.m_rpc.Register<ZPackage>(Approved, (ZRpc rpc, ZPackage package) => { if (ZNet.instance?.GetServerPeer()?.m_rpc == rpc) ApplyApproved(package); });
            }
        }
    }

    static class StarLevelLocationNames
    {
        /// <summary>
        /// Broken records that a plugin helper still calls the removed getter. Applied follows the
        /// deferred apply and revert actions.
        /// </summary>
        internal static bool Broken, Applied;
        /// <summary>
        /// Prefers the soft reference's asset name and falls back to the stored prefab name when
        /// the reference is invalid, empty or throws.
        /// </summary>
        static string LocationName(ZoneSystem.ZoneLocation location)
        {
            try { if (location.m_prefab.IsValid && !string.IsNullOrEmpty(location.m_prefab.name)) return location.m_prefab.name; }
            catch (Exception) { }
            return location.m_prefabName;
        }

        /// <summary>
        /// The same approach for room references, falling back to the asset id's string form.
        /// </summary>
        static string RoomName(SoftReferenceableAssets.SoftReference<GameObject> prefab)
        {
            try { if (prefab.IsValid && !string.IsNullOrEmpty(prefab.name)) return prefab.name; }
            catch (Exception) { }
            return prefab.m_assetID.ToString();
        }

        /// <summary>
        /// Does nothing unless the plugin is loaded and the game's soft reference has no Name
        /// getter. Each plugin helper whose IL calls get_Name on any SoftReference instantiation is
        /// replaced by the matching local method.
        /// </summary>
        internal static void Initialize(IntegrationPatches patches)
        {
            bool OldName(Mono.Cecil.MethodReference call) => call.Name == "get_Name" &&
                call.DeclaringType.GetElementType().FullName == "SoftReferenceableAssets.SoftReference`1";
            // Both flags are reset first, so a repeated run reflects only the current assemblies.
            Broken = Applied = false; if (!StarLevelSystem.Installed || AccessTools.PropertyGetter(
                typeof(SoftReferenceableAssets.SoftReference<GameObject>), "Name") != null) return;
            bool data = RemovedGameCalls.Calls(StarLevelSystem.Assembly, "StarLevelSystem.Data.LocationResetData", "SafePrefabName", OldName);
            bool preload = RemovedGameCalls.Calls(StarLevelSystem.Assembly, "StarLevelSystem.modules.LocationReset.LocationPreload", "SafeName", OldName);
            Broken = data || preload;
            if (data) RemovedGameCalls.Replace(patches, AccessTools.Method(StarLevelSystem.Assembly.GetType(
                "StarLevelSystem.Data.LocationResetData", true), "SafePrefabName",
                new[] { typeof(ZoneSystem.ZoneLocation) }), AccessTools.Method(typeof(StarLevelLocationNames), nameof(LocationName)));
            if (preload) RemovedGameCalls.Replace(patches, AccessTools.Method(StarLevelSystem.Assembly.GetType(
                "StarLevelSystem.modules.LocationReset.LocationPreload", true), "SafeName",
                new[] { typeof(SoftReferenceableAssets.SoftReference<GameObject>) }), AccessTools.Method(typeof(StarLevelLocationNames), nameof(RoomName)));
            // Applied flips only when the deferred changes are applied or reverted, not at the
            // moment the replacements are registered.
            if (Broken) IntegrationChanges.Defer(() => Applied = true, () => Applied = false);
        }
    }

    /// <summary>
    /// Points the EitrDrain modifier's StarVisual at the "eitreater" sprite. The sprite comes from
    /// the plugin's cache if present, otherwise from its embedded bundle. The work is deferred as a
    /// reversible pair.
    /// </summary>
    static class StarLevelModifierIcons
    {
        internal static void Initialize(ManualLogSource logger)
        {
            if (!StarLevelSystem.Installed) return;
            Type data = StarLevelSystem.Assembly.GetType("StarLevelSystem.Data.CreatureModifiersData"); var definitions = (IDictionary)AccessTools.Field(data, "ModifierDefinitions").GetValue(null);
            object definition = definitions["EitrDrain"]; var icon = AccessTools.Property(definition.GetType(), "StarVisual"); var sprites = AccessTools.Field(data, "LoadedModifierSprites")?.GetValue(null) as IDictionary; var style = AccessTools.Field(data, "SelectedModifierDisplayStyle"); var bundle = AccessTools.Field(StarLevelSystem.Assembly.GetType("StarLevelSystem.StarLevelSystem"), "EmbeddedResourceBundle")?.GetValue(null) as AssetBundle;
            if (icon?.PropertyType != typeof(string) || !icon.CanWrite || sprites == null || style == null || !bundle) throw new InvalidOperationException("StarLevelSystem's modifier icon loading changed.");
            // The display style picks the folder: style 1 loads ".../icons2/eitreater.png" and any
            // other style loads ".../icons/eitreater.png".
            bool existed = sprites.Contains("eitreater"); var sprite = existed ? sprites["eitreater"] as Sprite : bundle.LoadAsset<Sprite>("assets/custom/starlevels/" + (Convert.ToInt32(style.GetValue(null)) == 1 ? "icons2" : "icons") + "/eitreater.png");
            if (!sprite) throw new InvalidOperationException("StarLevelSystem's Eitr modifier icon is unavailable.");
            string previous = (string)icon.GetValue(definition);
            // The revert restores the earlier StarVisual and removes the sprite only if this code
            // added it, so a cached entry owned by the plugin stays in place.
            IntegrationChanges.Defer(() => { icon.SetValue(definition, "eitreater"); if (!existed) sprites.Add("eitreater", sprite); },
                () => { icon.SetValue(definition, previous); if (!existed) sprites.Remove("eitreater"); });
            logger.LogInfo("Eitr-draining creatures use StarLevelSystem's bundled Eitr icon.");
        }
    }

    // Optional compatibility boundary for StarLevelSystem creatures.
    static class StarLevelSystem
    {
        /// <summary>
        /// Assigned last, only after every check passes, so Installed stays false when the plugin
        /// is absent or Initialize throws.
        /// </summary>
        internal static Assembly Assembly;
        internal static Type CompositeLazyCache;
        internal static Type CharacterCacheEntry;
        internal static MethodInfo DetermineDamageFactor;
        /// <summary>
        /// Boxed values of the plugin's base-attribute enum, parsed by name.
        /// </summary>
        internal static object BaseHealth, BaseDamage;
        internal static MethodInfo LevelRoll;
        static MethodInfo getCacheEntry;
        static PropertyInfo baseValueModifiers, creatureName;

        internal static void Initialize()
        {
            PluginInfo levels;
            if (!PluginIds.TryGet("MidnightsFX.StarLevelSystem", out levels)) return;
            Assembly value = levels.Instance.GetType().Assembly;
            CompositeLazyCache = value.GetType("StarLevelSystem.Data.CompositeLazyCache");
            getCacheEntry = AccessTools.Method(CompositeLazyCache, "GetCacheEntry", new[] { typeof(Character) });
            // The entry type is taken from GetCacheEntry's return type, so the property lookups
            // after it depend on that method being found.
            CharacterCacheEntry = getCacheEntry?.ReturnType; baseValueModifiers = AccessTools.Property(CharacterCacheEntry, "CreatureBaseValueModifiers"); creatureName = AccessTools.Property(CharacterCacheEntry, "CreatureNameLocalizable");
            Type statistics = value.GetType("StarLevelSystem.common.DataObjects+CreatureBaseAttribute"); BaseHealth = statistics != null && Enum.IsDefined(statistics, "BaseHealth") ? Enum.Parse(statistics, "BaseHealth") : null; BaseDamage = statistics != null && Enum.IsDefined(statistics, "BaseDamage") ? Enum.Parse(statistics, "BaseDamage") : null;
            DetermineDamageFactor = AccessTools.Method(value.GetType("StarLevelSystem.modules.Damage.DamagePatches+ModifyDamagePerLevel"), "DetermineDamageFactor", new[] { typeof(Character) });
            if (baseValueModifiers == null || creatureName?.PropertyType != typeof(string) || BaseHealth == null || BaseDamage == null || DetermineDamageFactor?.ReturnType != typeof(float))
                throw new InvalidOperationException("StarLevelSystem's creature cache or damage factor changed.");
            Type map = typeof(SortedDictionary<,>).MakeGenericType(typeof(int), typeof(float));
            // The parameter types are spelled out because overloads may exist.
            // SortedDictionary<int,float> is built at runtime to match the plugin's map
            // parameters.
            LevelRoll = AccessTools.Method(value.GetType("StarLevelSystem.modules.LevelSystem.LevelSelection"), "DetermineLevelRollResult", new[] { typeof(float), typeof(int), map, map, typeof(float), typeof(float), typeof(float) });
            // Checking the sixth parameter's name rejects a method with the same types but
            // reordered float arguments.
            if (LevelRoll?.ReturnType != typeof(int) || LevelRoll.GetParameters()[5].Name != "nightBonus") throw new InvalidOperationException("StarLevelSystem's level roll changed.");
            Assembly = value;
        }

        internal static bool Installed => Assembly != null;
        /// <summary>
        /// Static invoke; it needs Initialize to have succeeded, because getCacheEntry is otherwise
        /// null.
        /// </summary>
        internal static object CacheEntryOf(Character character) => getCacheEntry.Invoke(null, new object[] { character });
        internal static IDictionary BaseValuesOf(object cacheEntry) => baseValueModifiers.GetValue(cacheEntry) as IDictionary;
        internal static string CreatureNameOf(Character character)
        {
            // Returns null when the character has no cache entry instead of reading the property
            // from null.
            object cache = CacheEntryOf(character); return cache == null ? null : (string)creatureName.GetValue(cache);
        }
    }
}
