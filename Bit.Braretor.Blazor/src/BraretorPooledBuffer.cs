/*
 * Reads a whole stream into an array rented from the shared ArrayPool and owns that array until
 * Dispose returns it. Only the first Length bytes are valid, Memory exposes just those, and Memory
 * becomes empty after disposal.
 */
using System.Buffers;
using System.Text.Json;

namespace Bit.Braretor;

public sealed class BraretorPooledBuffer : IDisposable
{
    private byte[]? _array;

    private BraretorPooledBuffer(byte[] array, int length)
    {
        _array = array;
        Length = length;
    }

    public int Length { get; }

    public ReadOnlyMemory<byte> Memory => _array is null ? ReadOnlyMemory<byte>.Empty : _array.AsMemory(0, Length);

    public static async ValueTask<BraretorPooledBuffer> ReadAllAsync(
        Stream stream, int sizeHint, long maxBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The first rental is at least 4096 bytes, or 65536 when no positive hint is given. The
        // pool may hand back a larger array.
        var capacity = Math.Max(4096, sizeHint > 0 ? sizeHint : 65536);
        var array = ArrayPool<byte>.Shared.Rent(capacity);
        var length = 0;
        try
        {
            while (true)
            {
                if (length == array.Length)
                {
                    if (array.Length >= maxBytes)
                        throw new BraretorImageLimitExceededException(
                            $"The image exceeds the {maxBytes} byte limit.");
                    // Growth doubles but is capped at maxBytes + 1, so one extra byte can show
                    // that the limit was crossed. For example, with maxBytes 100000 and a full
                    // 65536-byte array, 100001 bytes are requested.
                    var requested = Math.Min((long)array.Length * 2, maxBytes + 1);
                    var larger = ArrayPool<byte>.Shared.Rent(requested > int.MaxValue ? int.MaxValue : (int)requested);
                    array.AsSpan(0, length).CopyTo(larger);
                    ArrayPool<byte>.Shared.Return(array);
                    array = larger;
                }
                var read = await stream.ReadAsync(array.AsMemory(length), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;
                length += read;
                // Checked after each read, since a single read can pass the limit.
                if (length > maxBytes)
                    throw new BraretorImageLimitExceededException($"The image exceeds the {maxBytes} byte limit.");
            }
            return new(array, length);
        }
        catch
        {
            // On any failure, including cancellation, the array currently held is returned before
            // rethrowing.
            ArrayPool<byte>.Shared.Return(array);
            throw;
        }
    }

    public void Dispose()
    {
        // Exchange makes repeated or concurrent Dispose calls return the array to the pool at most
        // once.
        var array = Interlocked.Exchange(ref _array, null);
        if (array is not null)
            ArrayPool<byte>.Shared.Return(array);
    }
}
