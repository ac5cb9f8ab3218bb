/*
 * Pointer comparisons that tell the text-drawing code whether a font, material or shader differs
 * from the one it last applied. A zero native pointer never asks for a sync.
 */
namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// A reused text component cannot be trusted by its owned pointer alone: its font, material
/// or shader may be replaced while the component stays alive. These checks detect such
/// changes so the text mesh can be rebuilt after writing.
/// </summary>
internal static class SurfaceSync
{
    public static bool NeedsSync(long currentPointer, long nativePointer)
    {
        return nativePointer != 0 && currentPointer != nativePointer;
    }

    public static bool NeedsShaderSync(long currentShaderPointer, long nativeShaderPointer)
    {
        // Unlike NeedsSync, a zero current shader pointer also suppresses the shader sync, so both
        // sides must be known before a difference counts.
        return nativeShaderPointer != 0 && currentShaderPointer != 0 &&
            currentShaderPointer != nativeShaderPointer;
    }

    public static bool CanApplyLayout(bool labelRectPresent)
    {
        // Layout is applied only when the label's rect exists.
        return labelRectPresent;
    }

    /// <summary>
    /// A changed font, material or shader requires a mesh rebuild rather than drawing stale
    /// glyph references.
    /// </summary>
    public static bool RequiresMeshRebuild(bool fontChanged, bool materialChanged, bool shaderChanged)
    {
        return fontChanged || materialChanged || shaderChanged;
    }
}
