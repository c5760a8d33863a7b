namespace Bit.Braretor;

/// <summary>Writes pixels in one or more formats.</summary>
public interface IBraretorImageEncoder
{
    IReadOnlyCollection<BraretorImageFormat> Formats { get; }

    ValueTask<BraretorEncodedImage> EncodeAsync(
        BraretorImageBuffer image,
        BraretorImageExportOptions options,
        CancellationToken cancellationToken = default);
}
