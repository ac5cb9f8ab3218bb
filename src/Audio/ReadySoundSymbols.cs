using System;

namespace SelroTra.EquipmentTimers.Audio
{
    /// <summary>
    /// The event symbols the mod accepts for Wwise and player-voice cues.
    /// </summary>
    public static class ReadySoundSymbols
    {
        /// <summary>The player-voice scan event.</summary>
        public const string PlayerVoiceScan = "PLAY_CL_SCAN";

        /// <summary>
        /// Entries are upper-case; lookup upper-cases the input, so matching ignores case.
        /// </summary>
        private static readonly string[] Known =
        {
            PlayerVoiceScan,
            "IMPLANTREADY",
            "IMPLANTREADYSMALL",
            "HUD_SCAN_COMPLETE_INDICATION",
            "BUTTONGENERICBLIPACTIVATED",
            "BUTTONGENERICBLIPONE",
        };

        /// <summary>
        /// True for a symbol in the known list; same check as <see cref="IsSafeSymbol"/>.
        /// </summary>
        public static bool IsKnown(string symbol) => IsSafeSymbol(symbol);

        /// <summary>A bounded, unambiguous symbol shape that is also in the known list.</summary>
        public static bool IsSafeSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
                return false;
            var s = symbol.Trim();
            // The 48-character cap and the character check apply after trimming.
            if (s.Length > 48)
                return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok)
                    return false;
            }
            // Shape alone is not enough; the symbol must also be listed.
            return Array.IndexOf(Known, s.ToUpperInvariant()) >= 0;
        }
    }
}
