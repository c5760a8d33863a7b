using System;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Base class for executable buffer passes that read and write each pixel
/// independently. Apply runs the operation through the public pipeline
/// executor; implementations only provide <see cref="ProcessRow"/>.
/// </summary>
public abstract class BraretorPointOperation : BraretorImageOperation
{
    /// <summary>
    /// Processes an entire scan row in place.
    /// </summary>
    public abstract void ProcessRow(Span<Vector4> pixels);

    /// <summary>
    /// Called by the optimizer with the next step in the pipeline. When
    /// implemented, returns a single fused operation covering both steps;
    /// the default returns null.
    /// </summary>
    public virtual BraretorPointOperation? TryFuse(BraretorPointOperation next) => null;

    /// <summary>
    /// True when each output channel depends only on the same input channel.
    /// </summary>
    internal virtual bool IsChannelSeparable => false;

    /// <summary>
    /// Whether the operation ships with the library, as opposed to callers
    /// plugging their own BraretorPointOperation into the pipeline.
    /// </summary>
    private protected bool IsBuiltIn => GetType().Assembly == typeof(BraretorPointOperation).Assembly;

    /// <summary>
    /// Whether <see cref="ProcessRow"/> may be called on disjoint row bands
    /// concurrently. Built-in point operations qualify; custom ones default
    /// to serial execution.
    /// </summary>
    public virtual bool CanProcessRowsConcurrently => IsBuiltIn;

    /// <summary>
    /// Sealed so every point operation runs through the executor. Subclasses change behaviour only
    /// through ProcessRow, TryFuse and the flags above.
    /// </summary>
    public sealed override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context) =>
        BraretorPointOperationExecutor.Run(source, context, this);
}
