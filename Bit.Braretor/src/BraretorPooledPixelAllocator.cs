/*
 * Rents pixel arrays from an ArrayPool, the shared one unless another is given, and handles zero
 * lengths without the pool.
 */
using System.Buffers;

namespace Bit.Braretor;

/// <summary>An allocator over an <see cref="ArrayPool{T}"/>.</summary>
public sealed class BraretorPooledPixelAllocator : IBraretorPixelAllocator
{
    private readonly ArrayPool<byte> _pool;

    public BraretorPooledPixelAllocator(ArrayPool<byte>? pool = null) => _pool = pool ?? ArrayPool<byte>.Shared;

    public static BraretorPooledPixelAllocator Shared { get; } = new();

    /// <summary>
    /// A pooled array may be longer than requested. A zero-length request gets a new empty array,
    /// which Return does not hand back to the pool.
    /// </summary>
    public byte[] Rent(int length) => length == 0 ? [] : _pool.Rent(length);

    public void Return(byte[] array)
    {
        if (array.Length > 0)
        {
            _pool.Return(array);
        }
    }
}
