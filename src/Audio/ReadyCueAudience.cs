/*
 * Who hears a character voice line: the local player only, or every player through the game's
 * voice system.
 */
namespace SelroTra.EquipmentTimers.Audio;

public enum ReadyCueAudience
{
    LocalOnly = 0,
    Everyone = 1,
}
