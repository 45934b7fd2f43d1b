// Stand-in for the ComfortMe plug-in: its "This room" panel.
namespace ComfortMe
{
    public static class HudUi
    {
        // The panel shows while the local player holds a building tool.
        public static bool HoldingPlaceTool()
        {
            Player player = Player.m_localPlayer;
            return player && player.InPlaceMode();
        }
    }
}
