using System.Buffers;

namespace Bit.Braretor;

/// <summary>One plane of AV1 samples, 16 bits each, in a pooled buffer.</summary>
internal sealed class BraretorAv1Plane : IDisposable
{
    public BraretorAv1Plane(int width, int height)
    {
        Width = width;
        Height = height;
        Stride = width;
        Data = ArrayPool<ushort>.Shared.Rent(Math.Max(1, width * height));
    }

    public int Width { get; }

    public int Height { get; }

    public int Stride { get; }

    public ushort[] Data { get; private set; }

    public BraretorAv1Plane Clone()
    {
        var copy = new BraretorAv1Plane(Width, Height);
        Data.AsSpan(0, Stride * Height).CopyTo(copy.Data);
        return copy;
    }

    public void Dispose()
    {
        if (Data.Length > 0)
        {
            ArrayPool<ushort>.Shared.Return(Data);
            Data = [];
        }
    }
}
