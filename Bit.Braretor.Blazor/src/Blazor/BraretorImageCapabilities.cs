namespace Bit.Braretor.Blazor;

/// <summary>Where images are decoded and encoded.</summary>
public enum BraretorImageEnvironment
{
    /// <summary>.NET does the work with the managed codecs (interactive server, or no browser codecs).</summary>
    DotNet,
    /// <summary>The browser decodes and encodes every format it can; managed codecs fill the gaps.</summary>
    BrowserAuto,
    /// <summary>The managed codecs decode where they can, the browser where they cannot.</summary>
    BrowserPreferred,
    /// <summary>Server prerendering: no browser is attached yet.</summary>
    Prerender,
}

/// <summary>What the current environment can decode and encode.</summary>
public sealed record BraretorImageCapabilities
{
    /// <summary>Formats only the managed encoders write; the browser's canvas export is never used for them.</summary>
    public static IReadOnlySet<BraretorImageFormat> ManagedOnlyEncodableFormats { get; } =
        new HashSet<BraretorImageFormat> { BraretorImageFormat.Bmp, BraretorImageFormat.Gif, BraretorImageFormat.Ico };

    public BraretorImageEnvironment Environment { get; init; }

    /// <summary>Every format that can be opened.</summary>
    public IReadOnlyList<BraretorImageFormat> DecodableFormats { get; init; } = [];

    /// <summary>Every format that can be exported.</summary>
    public IReadOnlyList<BraretorImageFormat> EncodableFormats { get; init; } = [];

    /// <summary>The formats the browser itself decodes, when probed.</summary>
    public IReadOnlyList<BraretorImageFormat>? NativeDecodableFormats { get; init; }

    /// <summary>The formats the browser itself encodes, when probed.</summary>
    public IReadOnlyList<BraretorImageFormat>? NativeEncodableFormats { get; init; }

    /// <summary>Whether an image can be written to the system clipboard.</summary>
    public bool SupportsClipboardWrite { get; init; }
}

/// <summary>Reports what the current environment can do with images.</summary>
public interface IBraretorImageCapabilityProvider
{
    ValueTask<BraretorImageCapabilities> GetAsync(CancellationToken cancellationToken = default);
}

/// <summary>Thrown when the browser lacks a feature an operation needs (or no browser is attached).</summary>
public class BraretorImageCapabilityException : BraretorImageException
{
    public BraretorImageCapabilityException(string message) : base(message) { }

    public BraretorImageCapabilityException(string message, Exception? innerException) : base(message, innerException) { }
}
