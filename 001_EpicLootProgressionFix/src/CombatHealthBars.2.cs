/*
 * Decides which creature health bars the enemy HUD keeps visible and pins the bar of the creature
 * under the crosshair in front of the camera. The Prefix runs before each HUD update and visits
 * every tracked creature. For each one that is alive, awake and either an alerted enemy or a known
 * animal, it writes the HUD entry's hover timer. A creature stays shown if it targets the player
 * within range, or if the line from the camera to its centre or eye point is clear. The Postfix
 * runs after the update and forces one bar on. CombatTargets copies each AI's target into the
 * creature's networked object data under TargetKey, and the Prefix reads that value back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Show health bars for creatures aimed at us, the ones attacking us, and the ones that
/// were animals when we met them.
/// </summary>
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class CombatHealthBars
{
    /// <summary>
    /// HudData is a nested type the patch cannot name, so these field refs take the dictionary
    /// value as object and reach its fields by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<object, float> HoverTimer =
        AccessTools.FieldRefAccess<float>(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_hoverTimer");
    private static readonly AccessTools.FieldRef<object, GameObject> Display =
        AccessTools.FieldRefAccess<GameObject>(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");

    /// <summary>
    /// Only colliders on these layers can stop the obstruction ray, and the queries below skip
    /// trigger colliders.
    /// </summary>
    private static readonly int ObstructionMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
    /// <summary>
    /// Shared by every Obstructed call, this buffer grows when a cast fills it and never shrinks.
    /// </summary>
    private static RaycastHit[] obstructionHits = new RaycastHit[32];

    /// <summary>
    /// Whether anything between the two points blocks the view. Terrain always does;
    /// structures, plants, pickables and trees never do.
    /// </summary>
    private static bool Obstructed(Vector3 origin, Vector3 destination)
    {
        Vector3 direction = destination - origin;
        int count = Physics.RaycastNonAlloc(origin, direction, obstructionHits, direction.magnitude,
            ObstructionMask, QueryTriggerInteraction.Ignore);
        // A full buffer may mean hits were cut off, so the size doubles and the ray is cast again
        // until there is spare room; 32 hits grow the buffer to 64 slots.
        while (count == obstructionHits.Length)
        {
            Array.Resize(ref obstructionHits, obstructionHits.Length * 2);
            count = Physics.RaycastNonAlloc(origin, direction, obstructionHits, direction.magnitude,
                ObstructionMask, QueryTriggerInteraction.Ignore);
        }
        // The hits come back in no set order, but the first blocking collider found settles the
        // answer, so order does not change the result.
        for (int i = 0; i < count; i++)
        {
            Collider hit = obstructionHits[i].collider;
            if (hit.GetComponentInParent<Heightmap>())
            {
                return true;
            }
            if (hit.GetComponentInParent<Piece>() || hit.GetComponentInParent<Plant>() ||
                hit.GetComponentInParent<Pickable>())
            {
                continue;
            }
            // Trees are found by testing the Tree flag in the destructible type bitmask, so a type
            // carrying several flags still counts.
            IDestructible destructible = hit.GetComponentInParent<IDestructible>();
            if (destructible != null && (destructible.GetDestructibleType() &
                                         DestructibleType.Tree) != DestructibleType.None)
            {
                continue;
            }
            // Any other collider on a listed layer, for example a rock, blocks the view.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Harmony injects the private m_huds dictionary, typed as IDictionary because its values are
    /// HudData; its keys are the tracked Characters.
    /// </summary>
    private static void Prefix(EnemyHud __instance, Player player, IDictionary ___m_huds)
    {
        Camera camera = Utils.GetMainCamera();
        if (!player || player.IsDead() || !camera)
        {
            return;
        }
        ZDOID playerId = player.GetZDOID();
        foreach (DictionaryEntry row in ___m_huds)
        {
            Character character = (Character)row.Key;
            if (!character || character.IsPlayer() || character.IsBoss() || character.m_hideHud ||
                character.IsDead() || FreshCreatureSpawns.Waiting(character))
            {
                continue;
            }
            BaseAI ai = character.GetBaseAI();
            if (!ai || ai.IsSleeping())
            {
                continue;
            }
            // A creature that is not an alerted enemy of the player gets a bar only if
            // CreatureHover lists it as a known animal.
            bool attacking = ai.IsAlerted() && BaseAI.IsEnemy(player, character);
            if (!attacking && !CreatureHover.KnownAnimal(character))
            {
                continue;
            }
            ZNetView view = GameFields.CharacterView.Invoke(character);
            ZDO zdo = view.GetZDO();
            // The IsNone check stops an unset stored target from matching a player who has no ID
            // yet; the distance limit comes from the AttackerHealthBarRange setting.
            bool targetingPlayer = !playerId.IsNone() && zdo != null &&
                                   zdo.GetZDOID(CombatTargets.TargetKey) == playerId &&
                                   Vector3.Distance(player.transform.position, character.transform.position) <=
                                       Plugin.AttackerHealthBarRange.Value;
            // A zero hover timer shows the bar; a full one lets it hide.
            bool hidden = !targetingPlayer &&
                          Obstructed(camera.transform.position, character.GetCenterPoint()) &&
                          Obstructed(camera.transform.position, character.GetEyePoint());
            // A bar is hidden only when both rays are blocked and the creature is not targeting
            // the player, and the timer is rewritten on each call, so a bar comes back as soon as
            // either ray clears.
            HoverTimer.Invoke(row.Value) = hidden ? __instance.m_hoverShowDuration : 0f;
        }
    }

    /// <summary>
    /// Show the bar of the creature under the crosshair, placed just ahead of the camera.
    /// </summary>
    private static void Postfix(Player player, IDictionary ___m_huds)
    {
        Character character = CreatureHover.BodyHover;
        Camera camera = Utils.GetMainCamera();
        // Each check must pass, including a match with the game's own hover creature and a HUD
        // entry, because m_huds[character] is read right after.
        if (!player || player.IsDead() || player.GetDoodadController() != null || !camera ||
            !character || character.IsDead() || character.IsBoss() || character.m_hideHud ||
            FreshCreatureSpawns.Waiting(character) || player.GetHoverCreature() != character ||
            Vector3.Distance(player.transform.position, character.transform.position) >=
                EnemyHud.instance.m_maxShowDistance || !___m_huds.Contains(character))
        {
            return;
        }
        GameObject gui = Display.Invoke(___m_huds[character]);
        // The point two units ahead of the camera and 0.15 up projects to just above screen
        // centre, so the bar sits by the crosshair whatever the creature's distance.
        gui.transform.position = Utils.WorldToScreenPointScaled(camera, camera.transform.position +
            camera.transform.forward * 2f + camera.transform.up * 0.15f);
        gui.SetActive(true);
    }
}

/// <summary>
/// Record each creature's current attack target to synchronised state it already owns.
/// </summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetTargetInfo))]
internal static class CombatTargets
{
    /// <summary>
    /// The setter and the Prefix both use this hashed key pair, so both read and write the same
    /// field.
    /// </summary>
    internal static readonly KeyValuePair<int, int> TargetKey = ZDO.GetHashZDOID(
        "valheim.epiclootprogressionfix.combat-target");

    private static void Postfix(ZNetView ___m_nview, ZDOID targetID)
    {
        ZDO zdo = ___m_nview.GetZDO();
        // The value is written only when it changes, so an unchanged target is not rewritten on
        // every call.
        if (zdo.GetZDOID(TargetKey) != targetID)
        {
            zdo.Set(TargetKey, targetID);
        }
    }
}
