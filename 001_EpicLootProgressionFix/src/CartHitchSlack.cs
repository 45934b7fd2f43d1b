/*
 * Lets a cart's hitch point rise while the character pulling it hangs in the air, then reels it
 * back. Static fields track only one cart at a time. A cart is adopted when its hitched character
 * leaves the ground, and its original offset is kept in hip so Release can restore it. Every
 * Update writes the offset to both the cart and the joint's connected anchor.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Vagon), nameof(Vagon.Update))]
static class CartHitchSlack
{
    private const float MaxSlack = 2;
    private const float PayOut = 3;
    private const float TakeIn = 1;
    private const float HangTime = 0.5f;
    private const float HangRange = 0.6f;
    private const float Settle = 1;

    private static Vagon cart;
    private static Vector3 hip;
    /// <summary>
    /// Negative airborne means not in the air; hung starts far in the past so taking in is not
    /// delayed at first.
    /// </summary>
    private static float airborne = -1;
    private static float hung = -100;
    private static float takeoff;
    private static bool hanging;

    private static void Postfix(Vagon __instance)
    {
        if (CartHitch.Joint(__instance) is not {} joint || !joint || !joint.connectedBody)
        {
            if (__instance == cart)
            {
                Release();
            }

            return;
        }

        if (joint.connectedBody.GetComponent<Character>() is not {} character)
        {
            return;
        }

        bool hangingNow = !character.IsOnGround() && !character.IsSwimming() &&
          !character.IsAttached() && !character.IsDebugFlying();

        if (__instance != cart)
        {
            if (!hangingNow)
            {
                return;
            }

            Release();
            cart = __instance;
            hip = __instance.m_attachOffset;
        }

        float time = Time.time;
        float height = character.transform.position.y;

        if (!hangingNow)
        {
            airborne = -1;
            hanging = false;
        }
        else if (airborne < 0)
        {
            airborne = time;
            takeoff = height;
        }
        else if (!hanging)
        {
            // Hanging needs half a second off the ground while staying within 0.6 of the takeoff
            // height; once set, it holds until the character is no longer airborne.
            hanging = time - airborne >= HangTime &&
              Mathf.Abs(height - takeoff) < HangRange;
        }

        var offset = __instance.m_attachOffset;

        if (hanging)
        {
            hung = time;
            // Pays out at 3 per second up to 2 above the original, so full slack takes about 0.67
            // s; taking in at 1 per second needs 2 s, starting only after a second without hanging
            // and while not in water.
            offset.y = Mathf.Min(offset.y + PayOut * Time.deltaTime, hip.y + MaxSlack);
        }
        else if (!character.InWater() && time - hung > Settle)
        {
            offset.y = Mathf.Max(offset.y - TakeIn * Time.deltaTime, hip.y);
        }

        __instance.m_attachOffset = offset;
        joint.connectedAnchor = offset;

        // Once fully reeled in with the character no longer hanging, the cart is released and its
        // original offset restored.
        if (offset.y <= hip.y && !hangingNow)
        {
            Release();
        }
    }

    private static void Release()
    {
        if (cart)
        {
            cart.m_attachOffset = hip;

            if (CartHitch.Joint(cart) is {} joint && joint)
            {
                joint.connectedAnchor = hip;
            }
        }

        cart = null;
        airborne = -1;
        hung = -100;
        hanging = false;
    }
}
