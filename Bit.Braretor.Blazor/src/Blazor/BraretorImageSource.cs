using Microsoft.AspNetCore.Components.Forms;

namespace Bit.Braretor.Blazor;

/// <summary>Where an image to open comes from: a picked or dropped file, or bytes already at hand.</summary>
public sealed class BraretorImageSource
{
    private readonly Func<long, CancellationToken, Stream> _open;

    private BraretorImageSource(string? fileName, long? size, Func<long, CancellationToken, Stream> open)
    {
        FileName = fileName;
        Size = size;
        _open = open;
    }

    /// <summary>The file name, when known.</summary>
    public string? FileName { get; }

    /// <summary>The encoded size in bytes, when known.</summary>
    public long? Size { get; }

    public static BraretorImageSource FromBrowserFile(IBrowserFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        return new(file.Name, file.Size, (maxBytes, cancellationToken) => file.OpenReadStream(maxBytes, cancellationToken));
    }

    public static BraretorImageSource FromBytes(ReadOnlyMemory<byte> data, string? fileName = null) =>
        new(fileName, data.Length, (_, _) => new MemoryStream(data.ToArray(), writable: false));

    /// <summary>Opens the encoded bytes; a source larger than <paramref name="maxBytes"/> is refused.</summary>
    internal Stream OpenRead(long maxBytes, CancellationToken cancellationToken)
    {
        if (Size > maxBytes)
        {
            throw new BraretorImageLimitExceededException($"The image exceeds the {maxBytes} byte limit.");
        }

        return _open(maxBytes, cancellationToken);
    }
}
