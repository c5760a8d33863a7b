using System.Buffers;
using System.Globalization;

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

    /// <summary>
    /// Draws text with the browser's own canvas text engine (its fonts, shaping and bidi) into an
    /// RGBA image the size of the text box, or null when there is nothing to draw. Equal requests
    /// are answered from the cache; the caller owns (and disposes) the returned copy.
    /// </summary>
    public async ValueTask<BraretorImageBuffer?> RenderAsync(string text, BraretorTextStyle style, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(style);
        if (string.IsNullOrEmpty(text) || style.FillColor is not { } fill || !(style.FontSize > 0))
        {
            return null;
        }

        var font = string.Create(CultureInfo.InvariantCulture,
            $"{(style.Italic ? "italic " : "")}{(style.Bold ? "bold " : "")}{style.FontSize}px {style.FontFamily}");
        var key = new CacheKey(text, font, fill.ToHex(includeAlpha: true), style.MaxWidth ?? 0F,
                               style.LetterSpacing, style.LineHeight, style.Alignment switch
                               {
                                   BraretorTextAlignment.Center => "center",
                                   BraretorTextAlignment.End => "right",
                                   _ => "left",
                               });
        // A hit moves to the end, so the entry used longest ago is the first evicted.
        if (_cache.Remove(key, out var entry))
        {
            _cache.Add(key, entry);
            return entry.ToImage();
        }

        var drawn = await _interop.InvokeAsync<DrawnText?>("rasterizeText", cancellationToken, key.Text, key.Font, key.Color,
                                                           key.MaxWidth, key.LetterSpacing, key.LineHeight, key.Align).ConfigureAwait(false);
        if (drawn is not { Width: > 0, Height: > 0 } || drawn.Pixels is null)
        {
            return null;
        }

        _limits.Validate(drawn.Width, drawn.Height);
        var length = drawn.Width * drawn.Height * 4;
        if (drawn.Pixels.Length < length)
        {
            throw new BraretorImageDecodeException($"The browser drew {drawn.Pixels.Length} bytes for a {drawn.Width}x{drawn.Height} text image.");
        }

        var owner = MemoryPool<byte>.Shared.Rent(length);
        drawn.Pixels.AsSpan(0, length).CopyTo(owner.Memory.Span);
        entry = new CachedText(new BraretorPooledBytes(owner, length), drawn.Width, drawn.Height);
        _cache.Add(key, entry);
        _cachedBytes += length;
        // The cache holds at most cacheLimit entries and one largest image's worth of pixels.
        while (_cache.Count > 1 && (_cache.Count > _cacheLimit || _cachedBytes > _limits.MaxPixels * 4))
        {
            var (_, oldest) = _cache.GetAt(0);
            _cache.RemoveAt(0);
            _cachedBytes -= oldest.Bytes.Length;
            oldest.Dispose();
        }

        return entry.ToImage();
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

    /// <summary>What the module's <c>rasterizeText</c> returns: the text box's size and its RGBA pixels.</summary>
    private sealed record DrawnText(int Width, int Height, byte[]? Pixels);

    private sealed class CachedText(BraretorPooledBytes bytes, int width, int height) : IDisposable
    {
        public BraretorPooledBytes Bytes { get; } = bytes;

        public BraretorImageBuffer ToImage() => BraretorImageBuffer.FromBytes(width, height, Bytes.Span);

        public void Dispose() => Bytes.Dispose();
    }
}
