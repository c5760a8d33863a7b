using System.Drawing;

namespace Bit.Braretor;

/// <summary>One step of an image pipeline.</summary>
public interface IBraretorImageOperation
{
    string Name { get; }

    /// <summary>
    /// Produces the result. The source is returned or written over only when the context allows
    /// mutating it; otherwise the result is a new buffer owned by the caller.
    /// </summary>
    BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context);

    Size GetOutputSize(Size inputSize);

    /// <summary>The same operation for an image scaled by <paramref name="scale"/> (pixel distances scale with it).</summary>
    IBraretorImageOperation ForScale(double scale);

    /// <summary>True when the operation is known to leave the image unchanged.</summary>
    bool IsIdentity { get; }
}
