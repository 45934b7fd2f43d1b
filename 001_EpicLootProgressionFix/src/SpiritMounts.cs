/*
 * When ZNetScene wakes, the Spirit Caller wolf and bear prefabs get a saddle copied from the
 * Spirit Moose, each attached to a seat transform under a named bone. A saddle without a saddle
 * item marks a spirit prepared this way. Tameable patches then report such a spirit as saddled,
 * send its owner's plain interaction to the saddle, and swap the hover text's pet row for a ride
 * row. A missing prefab, saddle or bone disables the feature through DisabledFeatures.
 */
using System;
using System.Linq;
using System.Reflection;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Lets owners ride their Spirit Caller wolf and bear on a hidden copy of the moose's saddle.
[HarmonyPatch]
internal static class SpiritMounts
{
    /// <summary>
    /// Every failure below records itself under this one key.
    /// </summary>
    private const string Feature = "Riding Spirit Caller animals";

    // The seat bone and offset for each rideable spirit.
    private static readonly (string Spirit, string Trophy, string BoneName, Vector3 SeatOffset)[] Seats =
    {
        ("Wolf_spiritcaller", "TrophyWolf", "Spine1", new(0, 1.0f, 0)),
        ("Bjorn_spiritcaller", "TrophyBjorn", "Spine_02", new(0, 2.15f, -0.3f))
    };

    // A spirit with a saddle but no saddle item was prepared here.
    internal static bool Bare(Tameable animal)
    {
        // Unity's boolean conversion makes a null or destroyed animal or saddle false, so missing
        // and unprepared animals are both not bare.
        return animal && animal.m_saddle && !animal.m_saddleItem;
    }

    // Only the spirit's owner may ride it.
    private static bool CanRide(Tameable animal, Player player)
    {
        // A null player fails before the lookup; otherwise the summon's owner id must equal this
        // player's id.
        return Bare(animal) && player
            && SummonOwnership.TryGet(animal.GetComponent<Character>(), out long owner, out _, player)
            && owner == player.GetPlayerID();
    }

    // The mount icon is the animal's trophy.
    private static Sprite Trophy(ZNetScene scene, string name)
    {
        // A missing prefab, ItemDrop or icon gives null, and MakeBare then stores a null mount
        // icon.
        return scene.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
    }

    // The saddle has no item to drop and shows the trophy icon.
    private static void MakeBare(Tameable animal, Sprite icon)
    {
        // Clearing the saddle item is what Bare detects, and it leaves no saddle to drop on death.
        animal.m_saddleItem = null;
        animal.m_dropSaddleOnDeath = false;
        animal.m_saddle.m_mountIcon = icon;
    }

    // The copy takes every public field of the source saddle, then its own seat.
    private static Sadle CopySaddle(Sadle source, Transform seat)
    {
        GameObject copy = new GameObject(source.name);
        // The object is created inactive so the new Sadle isn't awakened before its fields are
        // filled.
        copy.SetActive(false);
        Sadle saddle = copy.AddComponent<Sadle>();
        // Only references are copied, so reference-typed fields point at the same objects as the
        // moose saddle's.
        foreach (FieldInfo field in typeof(Sadle).GetFields(BindingFlags.Public | BindingFlags.Instance))
            field.SetValue(saddle, field.GetValue(source));
        // Only the attach point differs, which places the rider on this animal's seat.
        saddle.m_attachPoint = seat;
        return saddle;
    }

    // Prefabs are prepared once the scene has loaded them.
    [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
    private static void PrepareAnimals(ZNetScene __instance)
    {
        Tameable wolf = __instance.GetPrefab("Moose_spiritcaller")?.GetComponent<Tameable>();
        // Without the moose's saddle there is no template, so no spirit is prepared.
        if (!wolf || !wolf.m_saddle)
        {
            DisabledFeatures.Set(Feature, "the Spirit Moose lost its saddle");
            return;
        }

        // Hide the moose saddle's visible parts and colliders.
        Sadle template = wolf.m_saddle;
        // Only components on the saddle object itself are disabled, not on its children, which
        // also hides it on the moose.
        foreach (Renderer renderer in template.GetComponents<Renderer>()) renderer.enabled = false;
        foreach (Collider collider in template.GetComponents<Collider>()) collider.enabled = false;
        // The moose becomes bare too, so its owner can ride it through the same patches.
        MakeBare(wolf, Trophy(__instance, "TrophyMoose"));

        foreach ((string spirit, string trophy, string boneName, Vector3 seatOffset) in Seats)
        {
            GameObject prefab = __instance.GetPrefab(spirit);
            Tameable animal = prefab?.GetComponent<Tameable>();
            // An already prepared spirit is skipped, so a repeated Awake adds no second seat.
            if (Bare(animal)) continue;
            // The bone is searched by name among all descendants, inactive ones included.
            Transform bone = prefab?.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(transform => transform.name == boneName);
            // A missing spirit or bone records the failure and stops the loop, leaving later
            // entries unprepared.
            if (!animal || !bone)
            {
                DisabledFeatures.Set(Feature, $"{spirit}'s {boneName} moved");
                return;
            }

            // The seat moves with the bone.
            Transform seat = new GameObject("Seat").transform;
            seat.SetParent(bone, false);
            // The offset is read in the prefab root's local space; for example, the bear's seat
            // lands 2.15 up and 0.3 back from its root.
            seat.SetPositionAndRotation(prefab.transform.TransformPoint(seatOffset), prefab.transform.rotation);
            animal.m_saddle = CopySaddle(template, seat);
            // Parenting the copy to the prefab root makes instances spawned from the prefab carry
            // it.
            animal.m_saddle.transform.SetParent(prefab.transform, false);
            animal.m_saddle.gameObject.SetActive(true);
            MakeBare(animal, Trophy(__instance, trophy));
        }
    }

    // Interaction checks HaveSaddle before riding.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.HaveSaddle)), HarmonyPostfix]
    private static void AlwaysSaddled(Tameable __instance, ref bool __result)
    {
        // Any bare tameable counts as saddled, whatever the original result.
        __result = __result || Bare(__instance);
    }

    // A plain interaction by the owner rides instead of petting.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact)), HarmonyPrefix]
    private static bool Ride(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        // Holds, alternate interactions and anyone other than the owner fall through to the normal
        // Tameable handling.
        if (hold || alt || !CanRide(__instance, user as Player)) return true;
        // The saddle's own interaction does the mounting, and its result replaces the result of
        // Interact.
        __result = __instance.m_saddle.Interact(user, false, false);
        return false;
    }

    // The hover text offers riding in place of petting.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText)), HarmonyPostfix]
    private static void RideRow(Tameable __instance, ref string __result)
    {
        // Only the local player who owns the spirit sees the ride row.
        if (!CanRide(__instance, Player.m_localPlayer)) return;
        // The match includes the closing tags of the key hint, so the row changes only when that
        // exact markup comes before the localized pet label.
        __result = __result.Replace("</b></color>] " + Localization.instance.Localize("$hud_pet"),
            "</b></color>] " + Localization.instance.Localize("$epiclootprogressionfix_summon_ride"));
    }
}
