/*
 * Style snapshot that the field writer reads, applies as its healthy style and writes back on
 * release; Valid false marks a snapshot that was never captured.
 */
using TMPro;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Native ammo-field styling read from the field: font size, autosize, alignment,
/// RectTransform placement, color and face color.
/// </summary>
internal struct NativeAmmoFieldStyle
{
    internal bool Valid;
    internal float FontSize;
    internal bool AutoSize;
    internal TextAlignmentOptions Alignment;
    internal Vector2 AnchoredPosition;
    internal Color Color;
    /// <summary>
    /// Stored as bytes, so ReassertStyle compares its alpha in 0–255 steps.
    /// </summary>
    internal Color32 FaceColor;
}
