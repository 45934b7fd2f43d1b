/*
 * Tracks Staff of Fracturing bolts and their splinters as they are set up and ties each bolt and
 * its splinters to one cast record. While a tracked projectile is bursting or hitting, static
 * context fields point at its shot. That lets the Character.Damage prefix tell which cast a hit
 * belongs to. The first push on each character per cast goes through and later ones are zeroed.
 * Splinter pushes are aimed away from the burst point.
 */
namespace EpicLootProgressionFix;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

// Limits Staff of Fracturing's knockback to one push per target per cast and pushes
// splinter hits away from the point where the bolt burst.
[HarmonyPatch]
static class FracturingKnockback
{
	const string Bolt = "staff_clusterbombstaff_projectile";
	const string Splinter = "staff_clusterbombstaff_splinter_projectile";

	sealed class Cast
	{
		/// <summary>
		/// Characters already pushed by this cast. The bolt and all of its splinters share this
		/// set.
		/// </summary>
		internal readonly HashSet<Character> Pushed = new();
	}

	sealed class Shot
	{
		internal readonly Cast Cast;
		internal readonly bool IsSplinter;
		internal readonly Vector3 Burst;

		internal Shot(Cast cast, bool isSplinter, Vector3 burst)
		{
			Cast = cast;
			IsSplinter = isSplinter;
			Burst = burst;
		}
	}

	/// <summary>
	/// Keys are held weakly, so destroyed projectiles drop their shots without any cleanup.
	/// </summary>
	static readonly ConditionalWeakTable<Projectile, Shot> Shots = new();
	/// <summary>
	/// Set only during SpawnOnHit, so splinters created inside it pick up the bolt's cast. The
	/// hitting field is likewise set only during OnHit.
	/// </summary>
	static Shot bursting;
	static Shot hitting;

	[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup)), HarmonyPostfix]
	static void Track(Projectile __instance)
	{
		var prefabName = Utils.GetPrefabName(__instance.gameObject);
		Shot shot;
		// A new bolt starts a new cast. A splinter is tracked only when it is created while a bolt
		// is bursting, and then it shares that burst's shot.
		if (prefabName == Bolt)
			shot = new Shot(new Cast(), false, Vector3.zero);
		else if (prefabName == Splinter && bursting != null)
			shot = bursting;
		else
			return;
		// ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed in
		// case Setup runs again on the same projectile.
		Shots.Remove(__instance);
		Shots.Add(__instance, shot);
	}

	[HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
	class SpawnContext
	{
		[HarmonyPrefix]
		static void BurstStart(Projectile __instance, out Shot __state)
		{
			// Keeps the previous value so the finalizer restores it even if the call throws, which
			// keeps nested calls correct.
			__state = bursting;
			// Splinters never start a burst, so anything they spawn stays untracked.
			if (Shots.TryGetValue(__instance, out var shot) && !shot.IsSplinter)
				bursting = new Shot(shot.Cast, true, __instance.transform.position);
		}

		[HarmonyFinalizer]
		static void BurstEnd(Shot __state) => bursting = __state;
	}

	[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
	class HitContext
	{
		[HarmonyPrefix]
		static void ImpactStart(Projectile __instance, out Shot __state)
		{
			__state = hitting;
			hitting = Shots.TryGetValue(__instance, out var shot) ? shot : null;
		}

		[HarmonyFinalizer]
		static void ImpactEnd(Shot __state) => hitting = __state;
	}

	[HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix,
		HarmonyPriority(Priority.First)]
	static void PushOnce(Character __instance, HitData hit)
	{
		var shot = hitting;
		// Hits outside a tracked OnHit, or hits without push force, are left alone.
		if (shot == null || hit.m_pushForce <= 0)
			return;
		// HashSet.Add returns false for a character this cast has already pushed. Its later hits
		// still deal damage but lose their knockback.
		if (!shot.Cast.Pushed.Add(__instance))
		{
			hit.m_pushForce = 0;
			return;
		}
		if (!shot.IsSplinter)
			return;
		var direction = __instance.transform.position - shot.Burst;
		// Flattens the direction so splinters push only horizontally. A target at the burst point,
		// with a squared distance of at most 0.0001, keeps its original direction so a zero vector
		// is never normalized.
		direction.y = 0;
		if (direction.sqrMagnitude > 0.0001f)
			hit.m_dir = direction.normalized;
	}

	// Fails if the staff's bolt no longer bursts into its splinter projectiles.
	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix,
		HarmonyPriority(Priority.Last)]
	static void RequireProjectiles(ZNetScene __instance)
	{
		// Checks at scene load that the bolt prefab spawns the splinter projectile, because the
		// burst tracking relies on that link.
		var bolt = __instance.GetPrefab(Bolt)?.GetComponent<Projectile>();
		if (!bolt || !bolt.m_spawnOnHit || Utils.GetPrefabName(bolt.m_spawnOnHit) != Splinter
			|| !bolt.m_spawnOnHit.GetComponent<Projectile>())
			throw new System.InvalidOperationException(
				"Staff of Fracturing's bolt no longer bursts into its splinters.");
	}
}
