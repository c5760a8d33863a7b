using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A 4×5 colour matrix over straight RGBA in 0..1: each output channel is the dot product of its
/// row with the input plus an offset.
/// </summary>
public readonly struct BraretorColorMatrix : IEquatable<BraretorColorMatrix>
{
    // Rec. 709 luma weights, as in the filter effects of CSS.
    private const float LumR = 0.2126F, LumG = 0.7152F, LumB = 0.0722F;

    public BraretorColorMatrix(Vector4 r, Vector4 g, Vector4 b, Vector4 a, Vector4 offset)
    {
        R = r;
        G = g;
        B = b;
        A = a;
        Offset = offset;
    }

    /// <summary>Twenty values, row by row: four weights and the offset of R, then of G, B and A.</summary>
    public BraretorColorMatrix(ReadOnlySpan<float> values)
    {
        if (values.Length != 20) throw new ArgumentException("A colour matrix has twenty values.", nameof(values));
        R = new(values[0], values[1], values[2], values[3]);
        G = new(values[5], values[6], values[7], values[8]);
        B = new(values[10], values[11], values[12], values[13]);
        A = new(values[15], values[16], values[17], values[18]);
        Offset = new(values[4], values[9], values[14], values[19]);
    }

    public BraretorColorMatrix(float[] values) : this((ReadOnlySpan<float>)values) { }

    public static BraretorColorMatrix Identity { get; } = new(Vector4.UnitX, Vector4.UnitY, Vector4.UnitZ, Vector4.UnitW, Vector4.Zero);

    public Vector4 R { get; }

    public Vector4 G { get; }

    public Vector4 B { get; }

    public Vector4 A { get; }

    public Vector4 Offset { get; }

    public bool IsIdentity => Equals(Identity);

    /// <summary>True when each channel depends only on itself.</summary>
    public bool IsDiagonal =>
        R.Y == 0 && R.Z == 0 && R.W == 0 && G.X == 0 && G.Z == 0 && G.W == 0 &&
        B.X == 0 && B.Y == 0 && B.W == 0 && A.X == 0 && A.Y == 0 && A.Z == 0;

    public bool AffectsAlpha => A != Vector4.UnitW || Offset.W != 0;

    /// <summary>True when every input in 0..1 gives outputs in 0..1, so no clamping is lost by fusing.</summary>
    public bool PreservesRange => InRange(R, Offset.X) && InRange(G, Offset.Y) && InRange(B, Offset.Z) && InRange(A, Offset.W);

    private static bool InRange(Vector4 row, float offset)
    {
        var low = offset + MathF.Min(row.X, 0) + MathF.Min(row.Y, 0) + MathF.Min(row.Z, 0) + MathF.Min(row.W, 0);
        var high = offset + MathF.Max(row.X, 0) + MathF.Max(row.Y, 0) + MathF.Max(row.Z, 0) + MathF.Max(row.W, 0);
        return low >= -1e-6F && high <= 1 + 1e-6F;
    }

    public Vector4 Transform(Vector4 pixel) => new(
        Vector4.Dot(R, pixel) + Offset.X,
        Vector4.Dot(G, pixel) + Offset.Y,
        Vector4.Dot(B, pixel) + Offset.Z,
        Vector4.Dot(A, pixel) + Offset.W);

    public float[] ToArray() =>
    [
        R.X, R.Y, R.Z, R.W, Offset.X,
        G.X, G.Y, G.Z, G.W, Offset.Y,
        B.X, B.Y, B.Z, B.W, Offset.Z,
        A.X, A.Y, A.Z, A.W, Offset.W,
    ];

    /// <summary>The matrix that applies <paramref name="first"/> and then <paramref name="second"/>.</summary>
    public static BraretorColorMatrix Concat(BraretorColorMatrix first, BraretorColorMatrix second)
    {
        Vector4 Row(Vector4 row) => row.X * first.R + row.Y * first.G + row.Z * first.B + row.W * first.A;
        return new(Row(second.R), Row(second.G), Row(second.B), Row(second.A), second.Transform(first.Offset));
    }

    public static BraretorColorMatrix Scale(float r, float g, float b, float a) =>
        new(new(r, 0, 0, 0), new(0, g, 0, 0), new(0, 0, b, 0), new(0, 0, 0, a), Vector4.Zero);

    public static BraretorColorMatrix Translate(float r, float g, float b, float a) =>
        new(Vector4.UnitX, Vector4.UnitY, Vector4.UnitZ, Vector4.UnitW, new(r, g, b, a));

    /// <summary>Scales the distance from mid grey: 1 is unchanged, 0 is flat grey.</summary>
    public static BraretorColorMatrix Contrast(float amount)
    {
        var offset = 0.5F - 0.5F * amount;
        return new(new(amount, 0, 0, 0), new(0, amount, 0, 0), new(0, 0, amount, 0), Vector4.UnitW, new(offset, offset, offset, 0));
    }

    /// <summary>Saturation: 1 is unchanged, 0 is grey, above 1 more saturated.</summary>
    public static BraretorColorMatrix Saturate(float s) => new(
        new(LumR + (1 - LumR) * s, LumG - LumG * s, LumB - LumB * s, 0),
        new(LumR - LumR * s, LumG + (1 - LumG) * s, LumB - LumB * s, 0),
        new(LumR - LumR * s, LumG - LumG * s, LumB + (1 - LumB) * s, 0),
        Vector4.UnitW, Vector4.Zero);

    public static BraretorColorMatrix Grayscale(float amount) => Saturate(1 - Math.Clamp(amount, 0, 1));

    /// <summary>Turns the hue by <paramref name="degrees"/> keeping luma.</summary>
    public static BraretorColorMatrix HueRotate(float degrees)
    {
        var radians = degrees * MathF.PI / 180F;
        var c = MathF.Cos(radians);
        var s = MathF.Sin(radians);
        return new(
            new(LumR + c * (1 - LumR) - s * LumR, LumG - c * LumG - s * LumG, LumB - c * LumB + s * (1 - LumB), 0),
            new(LumR - c * LumR + s * 0.143F, LumG + c * (1 - LumG) + s * 0.140F, LumB - c * LumB - s * 0.283F, 0),
            new(LumR - c * LumR - s * (1 - LumR), LumG - c * LumG + s * LumG, LumB + c * (1 - LumB) + s * LumB, 0),
            Vector4.UnitW, Vector4.Zero);
    }

    public static BraretorColorMatrix Sepia(float amount)
    {
        var k = 1 - Math.Clamp(amount, 0, 1);
        return new(
            new(0.393F + 0.607F * k, 0.769F - 0.769F * k, 0.189F - 0.189F * k, 0),
            new(0.349F - 0.349F * k, 0.686F + 0.314F * k, 0.168F - 0.168F * k, 0),
            new(0.272F - 0.272F * k, 0.534F - 0.534F * k, 0.131F + 0.869F * k, 0),
            Vector4.UnitW, Vector4.Zero);
    }

    /// <summary>Blends each colour channel toward its inverse by <paramref name="amount"/>.</summary>
    public static BraretorColorMatrix Invert(float amount)
    {
        var a = Math.Clamp(amount, 0, 1);
        var scale = 1 - 2 * a;
        return new(new(scale, 0, 0, 0), new(0, scale, 0, 0), new(0, 0, scale, 0), Vector4.UnitW, new(a, a, a, 0));
    }

    public bool Equals(BraretorColorMatrix other) => R == other.R && G == other.G && B == other.B && A == other.A && Offset == other.Offset;

    public override bool Equals(object? obj) => obj is BraretorColorMatrix other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(R, G, B, A, Offset);

    public static bool operator ==(BraretorColorMatrix left, BraretorColorMatrix right) => left.Equals(right);

    public static bool operator !=(BraretorColorMatrix left, BraretorColorMatrix right) => !left.Equals(right);
}
