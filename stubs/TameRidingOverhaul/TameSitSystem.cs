// Stand-in for the TameRidingOverhaul plug-in (uk.ainzworth.valheim.tameridingoverhaul): tamed animals that sit.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Ainzworth.TameRidingOverhaul.Runtime
{
    public static class TameSitSystem
    {
        public static readonly int SitKey = "uk.ainzworth.tameridingoverhaul.sit".GetStableHashCode();

        // The sit key toggles sit on the tame the player looks at.
        public static void UpdateManualInput(Player player)
        {
            if (!TameRidingOverhaulPlugin.SitEnabled.Value || !TameRidingOverhaulPlugin.SitKeybind.Value.IsDown()) return;
            GameObject hovering = player.GetHoverObject();
            Tameable tame = hovering ? hovering.GetComponentInParent<Tameable>() : null;
            Character character = tame ? ResolveRideableTame(tame) : null;
            if (character) SetSitting(character, !IsSitting(character), player, true);
        }

        public static Character ResolveRideableTame(Tameable tameable)
        {
            Character character = tameable.GetComponent<Character>();
            return character && character.IsTamed() && !character.HaveRider() ? character : null;
        }

        public static bool IsSitting(Character character)
        {
            var view = character.GetComponent<ZNetView>();
            return view && view.IsValid() && view.GetZDO().GetBool(SitKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetSitting(Character character, bool sitting, Player player, bool showMessage)
        {
            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !character.IsTamed()) return;
            view.GetZDO().Set(SitKey, sitting);
            if (showMessage && player) player.Message(MessageHud.MessageType.Center, character.GetHoverName() + ": " + (sitting ? "Sit" : "Sit released"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string AppendHoverText(Character character, string text)
        {
            if (!TameRidingOverhaulPlugin.SitEnabled.Value || !ResolveRideableTame(character.GetComponent<Tameable>())) return text;
            return text + "\n[<color=yellow><b>" + TameRidingOverhaulPlugin.SitKeybind.Value + "</b></color>] " + (IsSitting(character) ? "Release Sit" : "Sit");
        }

        // A sitting tame stays where it is.
        public static void Update(Character character)
        {
            if (!IsSitting(character)) return;
            character.SetMoveDir(Vector3.zero);
        }
    }
}
