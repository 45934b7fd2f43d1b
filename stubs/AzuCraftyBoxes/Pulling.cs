// Stand-in for the AzuCraftyBoxes plug-in (Azumatt.AzuCraftyBoxes): each character's pulling mode and its status effects.
using AzuCraftyBoxes.Patches;

namespace AzuCraftyBoxes.Util
{
    public static class PlayerPullingExtensions
    {
        // 0 is Off, 1 is All, 2 is only the player's own chests; All when never set.
        public const string ModeKey = "ACB_PreventPulling";

        public static int GetPullMode(this Player player)
        {
            return player.m_customData.TryGetValue(ModeKey, out string stored) && int.TryParse(stored, out int mode) ? mode : 1;
        }

        public static void SetPullMode(this Player player, int mode)
        {
            player.m_customData[ModeKey] = mode.ToString();
        }

        public static bool IsPullingAllowed(this Player player) => player.GetPullMode() != 0;

        public static void ApplyPullingStatusEffect(this Player player)
        {
            bool shown = AzuCraftyBoxesPlugin.preventPullingStatus.Value == AzuCraftyBoxesPlugin.Toggle.On;
            int mode = player.GetPullMode();
            if (shown && mode == 0) player.GetSEMan().AddStatusEffect(SE_ContainerPull.SE_ContainerPulling);
            else player.GetSEMan().RemoveStatusEffect(SE_ContainerPull.SE_ContainerPulling);
            if (shown && mode == 2) player.GetSEMan().AddStatusEffect(SE_ContainerPull.SE_MineOnly);
            else player.GetSEMan().RemoveStatusEffect(SE_ContainerPull.SE_MineOnly);
        }
    }
}
