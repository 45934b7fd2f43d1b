/*
 * Harmony patches installed by Initialize change combat while the local player's Hexen form is
 * active. The GetDamage postfix scales the form's blast and bolt by a fixed factor times the
 * growth of the right-hand elemental staff. The blocker postfix swaps a form item for that staff,
 * and the movement postfix keeps some speed while casting in flight. The blink runs in order: the
 * Dodge postfix records the dodge attack and its start time, IsDodgeInvincible stays true for half
 * a second after that, and the UpdateDodge prefix and postfix carry the hit-while-dodging flag
 * across the game's update and mirror invulnerability into the ZDO. The static dodgeAttack and
 * dodgeStarted are written only for the local player.
 */
using System;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.Transformation;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Hexen's staff attacks grow with the equipped staff, the equipped staff blocks
// in place of the form's items, and the blink keeps its dodge invulnerability.
internal static class HexenFormCombat
{
    /// <summary>
    /// Blast damage is multiplied by 3 and bolt by 2.4 on top of staff growth, so a staff at 1.5
    /// times its base gives blast 4.5 times its own damage.
    /// </summary>
    internal const float BlastFactor = 3f;
    internal const float BoltFactor = 2.4f;
    internal const float DodgeInvulnerableSeconds = 0.5f;
    /// <summary>
    /// Lowest movement factor kept while flying and casting; the game's value is kept when it is
    /// already at least this high.
    /// </summary>
    internal const float CastingFlightSpeed = 0.5f;

    /// <summary>
    /// Reads and writes the player's private hit-while-dodging flag by reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, bool> BeenHitWhileDodging =
        AccessTools.FieldRefAccess<Player, bool>("m_beenHitWhileDodging");

    private static readonly AccessTools.FieldRef<HexenForm, Player> FormPlayer =
        AccessTools.FieldRefAccess<HexenForm, Player>("_player");

    private static readonly AccessTools.FieldRef<HexenForm, ItemDrop.ItemData> Blast =
        AccessTools.FieldRefAccess<HexenForm, ItemDrop.ItemData>("_blast");

    private static readonly AccessTools.FieldRef<HexenForm, ItemDrop.ItemData> Bolt =
        AccessTools.FieldRefAccess<HexenForm, ItemDrop.ItemData>("_bolt");

    /// <summary>
    /// Any of the four directional dodge items counts as a blink.
    /// </summary>
    private static readonly AccessTools.FieldRef<HexenForm, ItemDrop.ItemData>[] Dodges =
    [
        AccessTools.FieldRefAccess<HexenForm, ItemDrop.ItemData>("_dodgeLeft"),
        AccessTools.FieldRefAccess<HexenForm, ItemDrop.ItemData>("_dodgeRight"),
        AccessTools.FieldRefAccess<HexenForm, ItemDrop.ItemData>("_dodgeUp"),
        AccessTools.FieldRefAccess<HexenForm, ItemDrop.ItemData>("_dodgeDown")
    ];

    /// <summary>
    /// The attack already counted as a blink, so repeated Dodge calls during that attack do not
    /// restart the timer or raise the skill again.
    /// </summary>
    private static Attack dodgeAttack;
    /// <summary>
    /// Starts at float.MinValue so InBlink stays false until the first dodge.
    /// </summary>
    private static float dodgeStarted = float.MinValue;

    internal static void Initialize(IntegrationPatches harmony)
    {
        Type patches = typeof(HexenFormCombat);

        // Targets the GetDamage(int, float) overload and runs last, so the scale also applies to
        // other postfixes' changes.
        harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), [typeof(int), typeof(float)]),
            postfix: new HarmonyMethod(patches, nameof(GrowWithStaff)) { priority = Priority.Last });

        harmony.Patch(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"),
            postfix: new HarmonyMethod(patches, nameof(BlockWithStaff)));

        harmony.Patch(AccessTools.Method(typeof(Humanoid), "GetAttackSpeedFactorMovement"),
            postfix: new HarmonyMethod(patches, nameof(FlyWhileCasting)));

        harmony.Patch(AccessTools.Method(typeof(HexenForm), "Dodge"),
            postfix: new HarmonyMethod(patches, nameof(DodgeStarted)));

        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.IsDodgeInvincible)),
            postfix: new HarmonyMethod(patches, nameof(DodgeInvulnerable)));

        harmony.Patch(AccessTools.Method(typeof(Player), "UpdateDodge"),
            prefix: new HarmonyMethod(patches, nameof(RememberPerfectDodge)),
            postfix: new HarmonyMethod(patches, nameof(ShareBlink)));
    }

    private static HexenForm ActiveForm(Character character)
    {
        // Null for non-players, players without the form component, or an inactive form.
        return character is Player player
            && HexenForm.TryGet(character, out HexenForm form)
            && form.Active
                ? form
                : null;
    }

    // How far the staff's damage has grown past its base damage.
    internal static float StaffGrowth(ItemDrop.ItemData staff)
    {
        // Growth is 1 without a staff or for a staff outside Elemental Magic.
        if (staff == null || staff.m_shared.m_skillType != Skills.SkillType.ElementalMagic)
        {
            return 1f;
        }

        float baseline = staff.m_shared.m_damages.GetTotalDamage();
        // Written as a negated comparison so that NaN also falls back to 1, along with zero and
        // negative baselines.
        if (!(baseline > 0f))
        {
            return 1f;
        }

        // Current total damage over the shared base total, never below 1; for example, a base of
        // 60 and a current 90 give 1.5, and a current below 60 gives 1.
        return Mathf.Max(1f, staff.GetDamage().GetTotalDamage() / baseline);
    }

    private static void GrowWithStaff(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        // Always checks the local player's form, whichever character asks for the item's damage.
        HexenForm form = ActiveForm(Player.m_localPlayer);
        if (form == null)
        {
            return;
        }

        // Items are matched by reference, so only the form's own blast and bolt objects get a
        // factor; every other item gets 0 and is left unchanged.
        float factor = ReferenceEquals(__instance, Blast(form)) ? BlastFactor :
            ReferenceEquals(__instance, Bolt(form)) ? BoltFactor : 0f;
        if (factor > 0f)
        {
            __result.Modify(factor * StaffGrowth(GameFields.RightItem(Player.m_localPlayer)));
        }
    }

    private static bool IsWitchItem(HexenForm form, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }

        // True only for the exact item objects the form holds: blast, bolt or any dodge.
        if (ReferenceEquals(item, Blast(form)) || ReferenceEquals(item, Bolt(form)))
        {
            return true;
        }

        foreach (AccessTools.FieldRef<HexenForm, ItemDrop.ItemData> dodge in Dodges)
        {
            if (ReferenceEquals(item, dodge(form)))
            {
                return true;
            }
        }

        return false;
    }

    // While one of the form's items would block, the equipped staff blocks instead.
    private static void BlockWithStaff(Humanoid __instance, ref ItemDrop.ItemData __result)
    {
        HexenForm form = ActiveForm(__instance);
        // Nothing changes when the form is inactive or the right hand is empty.
        ItemDrop.ItemData staff = form != null ? GameFields.RightItem(__instance) : null;
        if (staff != null && IsWitchItem(form, __result))
        {
            __result = staff;
        }
    }

    private static void FlyWhileCasting(Humanoid __instance, ref float __result)
    {
        // The cheap checks come first: the speed is already high enough, or the character is not
        // flying.
        if (__result >= CastingFlightSpeed || !__instance.IsFlying())
        {
            return;
        }

        HexenForm form = ActiveForm(__instance);
        Attack current = form != null ? GameFields.CurrentAttack(__instance) : null;
        ItemDrop.ItemData attack = current != null ? GameFields.AttackWeapon(current) : null;
        // Only casts of the form's blast or bolt keep flight speed; dodges and other attacks keep
        // the game's value.
        if (attack != null && (ReferenceEquals(attack, Blast(form)) || ReferenceEquals(attack, Bolt(form))))
        {
            __result = CastingFlightSpeed;
        }
    }

    private static void DodgeStarted(HexenForm __instance)
    {
        Player player = FormPlayer(__instance);
        // Only the local player's dodges are tracked, since the shared timer belongs to them.
        Attack attack = player == Player.m_localPlayer
            ? GameFields.CurrentAttack(player)
            : null;
        if (attack == null)
        {
            return;
        }

        ItemDrop.ItemData weapon = GameFields.AttackWeapon(attack);
        // The same attack object was already registered, so the timer is not reset.
        if (ReferenceEquals(attack, dodgeAttack))
        {
            return;
        }

        foreach (AccessTools.FieldRef<HexenForm, ItemDrop.ItemData> dodge in Dodges)
        {
            // A dodge item used as the attack weapon starts the blink: time stamped, hit flag
            // cleared, Dodge skill raised by 0.1.
            if (ReferenceEquals(weapon, dodge(__instance)))
            {
                dodgeAttack = attack;
                dodgeStarted = Time.time;
                BeenHitWhileDodging(player) = false;
                player.GetSkills().RaiseSkill(Skills.SkillType.Dodge, 0.1f);
            }
        }
    }

    private static bool InBlink(Player player)
    {
        // True within 0.5 s of the dodge start, while the form is active and the player is still
        // in the attack.
        return Time.time - dodgeStarted <= DodgeInvulnerableSeconds
            && ActiveForm(player) != null
            && player.InAttack();
    }

    private static void DodgeInvulnerable(Player __instance, ref bool __result)
    {
        // Only ever turns false into true, and only for the local player.
        if (!__result && ReferenceEquals(__instance, Player.m_localPlayer))
        {
            __result = InBlink(__instance);
        }
    }

    private static void RememberPerfectDodge(Player __instance, out bool __state)
    {
        // The flag's value before UpdateDodge runs, passed to ShareBlink as __state.
        __state = BeenHitWhileDodging(__instance);
    }

    // Refresh the iframe every frame of the blink, its field and its network
    // copy, so a hit arriving anywhere in it is refused.
    private static void ShareBlink(Player __instance, bool __state)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer))
        {
            return;
        }

        // If the flag was set before the update and the blink is still running, it is set again
        // after the game's update.
        if (__state && InBlink(__instance))
        {
            BeenHitWhileDodging(__instance) = true;
        }

        ZNetView view = GameFields.CharacterView(__instance);
        // The view may be missing or destroyed; the Unity bool test covers both.
        ZDO zdo = view ? view.GetZDO() : null;
        bool invincible = __instance.IsDodgeInvincible();
        // The ZDO is written only when its value differs from the current invulnerability.
        if (zdo != null && zdo.GetBool(ZDOVars.s_dodgeinv) != invincible)
        {
            zdo.Set(ZDOVars.s_dodgeinv, invincible);
        }
    }
}
