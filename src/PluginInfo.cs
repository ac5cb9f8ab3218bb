/*
 * Constant identity strings for the plugin: its GUID, display name and version.
 */
namespace SelroTra.EquipmentTimers
{
    internal static class PluginInfo
    {
        public const string Guid = "SelroTra.EquipmentTimers";
        public const string Name = "EquipmentTimers";
        public const string Version = "1.0.9";
    }
}
