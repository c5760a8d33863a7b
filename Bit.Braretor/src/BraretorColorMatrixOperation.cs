using System;
using System.Numerics;

namespace Bit.Braretor;

public class BraretorColorMatrixOperation : BraretorPointOperation
{
    private readonly string _name;

    public BraretorColorMatrixOperation(BraretorColorMatrix matrix, string? name = null)
    {
        Matrix = matrix;
        _name = name ?? "Color matrix";
    }

    public BraretorColorMatrix Matrix { get; }

    public override string Name => _name;

    public override bool IsIdentity => Matrix.IsIdentity;

    /// <summary>
    /// Limited to built-in types because a subclass may override ProcessRow, so a diagonal matrix
    /// alone would not prove that channels stay independent.
    /// </summary>
    internal override bool IsChannelSeparable => IsBuiltIn && Matrix.IsDiagonal;

    public override void ProcessRow(Span<Vector4> pixels)
    {
        var matrix = Matrix;
        // This path copies alpha through unchanged, but the R, G and B rows still weigh the input
        // alpha through their W component.
        if (!matrix.AffectsAlpha)
        {
            // Inline the affine transform for the common alpha-preserving case.
            var r = matrix.R;
            var g = matrix.G;
            var b = matrix.B;
            var offset = matrix.Offset;
            for (var i = 0; i < pixels.Length; i++)
            {
                var pixel = pixels[i];
                pixels[i] = new Vector4(
                    Vector4.Dot(r, pixel) + offset.X,
                    Vector4.Dot(g, pixel) + offset.Y,
                    Vector4.Dot(b, pixel) + offset.Z,
                    pixel.W);
            }

            return;
        }

        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = matrix.Transform(pixels[i]);
        }
    }

    public override BraretorPointOperation? TryFuse(BraretorPointOperation next)
    {
        // Fusion requires this matrix to preserve range, and both operations to be built in, so a
        // subclass's own row processing is not lost. Otherwise null keeps the two steps separate.
        if (next is not BraretorColorMatrixOperation matrixOperation || !Matrix.PreservesRange
            || !IsBuiltIn || !matrixOperation.IsBuiltIn)
        {
            return null;
        }

        return new BraretorColorMatrixOperation(
            BraretorColorMatrix.Concat(Matrix, matrixOperation.Matrix),
            Name == matrixOperation.Name ? Name : "Color matrix");
    }
}
