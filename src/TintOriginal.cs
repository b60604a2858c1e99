using UnityEngine;

namespace TheDeadRemain;

/// <summary>A renderer's colour as it was before tinting, so it can be restored.</summary>
internal struct TintOriginal
{
    /// <summary>
    /// There is one entry per tinted renderer, holding its values from before tinting.
    /// </summary>
    internal Renderer Renderer;
    internal bool Hsv;
    internal float Value;
    internal float Saturation;
    internal Color Color;
}
