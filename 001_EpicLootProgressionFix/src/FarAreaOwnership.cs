/*
 * Hooks ZDOMan.ReleaseNearbyZDOS with a postfix that runs Release with the same position and
 * player id.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// After the nearby objects of a player are released, also releases the persistent objects that player owns in
/// the far simulation area around the same position, so that the next player to arrive can claim them.
/// </summary>
[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
internal static class FarAreaOwnership
{
	private static void Postfix(ZDOMan __instance, Vector3 refPosition, long uid) => Release(__instance, refPosition, uid);

	private static readonly List<ZDO> Near = new(), Far = new();

	internal static void Release(ZDOMan manager, Vector3 refPosition, long uid)
	{
		// Release stops early for a local id on a dedicated server, or for a peer id with no known
		// peer.
		bool local = uid == ZDOMan.GetSessionID();
		if (local && ZNet.instance.IsDedicated()) return;

		ZNetPeer peer = local ? null : ZNet.instance.GetPeer(uid);
		if (!local && peer == null) return;

		SimulationDistance sync = ZNet.instance.GetSyncedSimulationDistance();
		// The far ring is the player's total simulation distance minus the synced near distance. A
		// total of 5 with a near distance of 2 gives 3, and a result of 0 or less means there is
		// no far area.
		int outer = (local ? sync : peer.m_simulationDistance).TotalSimulationDistance - sync.NearSimulationDistance;
		if (outer <= 0) return;

		manager.FindSectorObjects(ZoneSystem.GetZone(refPosition), new SimulationDistance(sync.NearSimulationDistance, outer, sync.IsClassic), Near, Far);
		foreach (ZDO zdo in Far)
		{
			if (zdo.Persistent && zdo.GetOwner() == uid) zdo.SetOwner(0);
		}

		// Near and Far are shared buffers that are emptied after each call.
		Near.Clear();
		Far.Clear();
	}
}
