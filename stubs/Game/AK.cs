// Stand-in for the game's Wwise event id table AK.EVENTS (not the real assembly): distinct made-up
// ids for the events the plug-in names. Const, so they can be compared and switched on.
namespace AK
{
    public static class EVENTS
    {
        public const uint IMPLANTREADY = 1001u;
        public const uint IMPLANTREADYSMALL = 1002u;
        public const uint HUD_SCAN_COMPLETE_INDICATION = 1003u;
        public const uint BUTTONGENERICBLIPACTIVATED = 1004u;
        public const uint BUTTONGENERICBLIPONE = 1005u;
        public const uint PLAY_CL_SCAN = 2001u;
        public const uint PLAY_CL_ONME = 2002u;
    }
}
