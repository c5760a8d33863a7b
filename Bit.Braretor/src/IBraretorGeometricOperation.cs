using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>An operation that moves pixels: it can say where each input point lands in the output.</summary>
public interface IBraretorGeometricOperation : IBraretorImageOperation
{
    /// <summary>The input-to-output mapping for an input of <paramref name="inputSize"/>, or null when it is no affine map.</summary>
    Matrix3x2? GetTransform(Size inputSize);
}
