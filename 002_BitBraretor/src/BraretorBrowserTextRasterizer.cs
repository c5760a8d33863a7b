using System.Buffers;

namespace Bit.Braretor;

/// <summary>
/// Copies of this struct share one owner, so dispose only one of them.
/// </summary>
public readonly struct BraretorPooledBytes(IMemoryOwner<byte>? owner, int length) : IDisposable
{
    private readonly IMemoryOwner<byte>? _owner = owner;

    public int Length { get; } = length;

    /// <summary>
    /// The owner's buffer may be longer than Length, so it is sliced. A default instance has no
    /// owner and reads as empty.
    /// </summary>
    public ReadOnlyMemory<byte> Memory => _owner is null ? ReadOnlyMemory<byte>.Empty : _owner.Memory[..Length];

    public ReadOnlySpan<byte> Span => Memory.Span;

    /// <summary>
    /// Copies the bytes so they outlive Dispose.
    /// </summary>
    public byte[] ToArray() => Span.ToArray();

    public void Dispose() => _owner?.Dispose();
}

/// <summary>Text overlay rendering in the browser, with a cache keyed on every input value.</summary>
public sealed class BraretorBrowserTextRasterizer(BraretorBrowserImageInterop interop, int cacheLimit = 64) : IDisposable
{
    private readonly BraretorBrowserImageInterop _interop = interop
                                                         ?? throw new ArgumentNullException(nameof(interop));
    private readonly OrderedDictionary<CacheKey, CachedText> _cache = [];
    /// <summary>
    /// Zero or negative limits become 1.
    /// </summary>
    private readonly int _cacheLimit = Math.Max(1, cacheLimit);
    private long _cachedBytes;

    private BraretorImageLimits _limits = BraretorImageLimits.Default;
    /// <summary>Per-editor limits; a limits change clears the cache.</summary>
    public BraretorImageLimits Limits
    {
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // An equal value keeps the cache.
            if (value == _limits)
            {
                return;
            }

            _limits = value;
            ClearCache();
        }
    }

    public void ClearCache()
    {
        // Entries are disposed before the dictionary drops them.
        foreach (var (_, entry) in _cache)
        {
            entry.Dispose();
        }

        _cache.Clear();
        // Reset together with the entries so the byte count matches an empty cache.
        _cachedBytes = 0;
    }

    public void Dispose() => ClearCache();

    /// <summary>
    /// Holds every input value, so inputs that differ in any field never share an entry.
    /// </summary>
    private readonly record struct CacheKey(string Text, string Font, string Color, float MaxWidth,
                                            float LetterSpacing, float LineHeight, string Align);

    private sealed class CachedText : IDisposable
    {
        public void Dispose() => throw new NotSupportedException("Linked away");
    }
}
