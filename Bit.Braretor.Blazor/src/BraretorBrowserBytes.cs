namespace Bit.Braretor;

/// <summary>
/// Pairs opaque browser decode metadata with encoded bytes held in a pooled buffer.
/// </summary>
public readonly struct BraretorBrowserBytes<TInfo> : IDisposable
    where TInfo : class
{
    public BraretorBrowserBytes(TInfo info, BraretorPooledBytes bytes)
    {
        Info = info;
        Bytes = bytes;
    }

    /// <summary>
    /// Has a null Info, so HasValue is false.
    /// </summary>
    public static BraretorBrowserBytes<TInfo> Empty => new(null!, default);

    public TInfo Info { get; }

    public BraretorPooledBytes Bytes { get; }

    public bool HasValue => Info is not null;

    public void Dispose() => Bytes.Dispose();
}
