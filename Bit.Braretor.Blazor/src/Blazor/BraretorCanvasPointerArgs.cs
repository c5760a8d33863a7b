using System.Numerics;

namespace Bit.Braretor.Blazor;

/// <summary>
/// A pointer event on the editor canvas: the position in image space, the modifier keys, the
/// pointer kind and pressure, and the crop handle the drag started on.
/// </summary>
public sealed record BraretorCanvasPointerArgs(
    Vector2 Point,
    bool ShiftKey,
    bool AltKey,
    bool CtrlKey,
    string PointerType,
    float Pressure,
    BraretorCropHandle? Handle)
{
    /// <summary>The position in client (viewport) pixels, used for panning.</summary>
    public Vector2 Screen { get; init; }

    /// <summary>Whether a pen drives the pointer, so its pressure is meaningful.</summary>
    public bool IsPen => PointerType == "pen";
}

/// <summary>A press on one of the crop frame's handles.</summary>
public sealed record BraretorCropHandleArgs(BraretorCropHandle Handle, BraretorCanvasPointerArgs Pointer);
