/*
 * Works out which image formats can be decoded and encoded, and whether writing to the clipboard
 * is supported. It first collects the formats the default managed codec registry handles, then
 * asks the browser through the interop's probe call. If that call throws a capability exception,
 * it returns only the managed formats without caching them. It reports Prerender when the inner
 * exception is an InvalidOperationException, and DotNet otherwise. Outside a WebAssembly browser
 * only the managed formats are reported. Inside one, the browser's MIME type lists are mapped to
 * formats and merged with the managed ones.
 */
using System.Text.Json.Serialization;

namespace Bit.Braretor.Blazor;

/// <summary>
/// Probes the browser once per scope. In a browser (WebAssembly) the browser's own codecs take
/// part; everywhere else (interactive server) the managed codecs do the work and the browser only
/// paints, downloads and copies.
/// </summary>
public sealed class BraretorBrowserCapabilityProvider(BraretorBrowserImageInterop interop) : IBraretorImageCapabilityProvider
{
    /// <summary>
    /// Stays null until a result is cached, and the exception path never sets it, so a later call
    /// probes again.
    /// </summary>
    private BraretorImageCapabilities? _capabilities;

    public async ValueTask<BraretorImageCapabilities> GetAsync(CancellationToken cancellationToken = default)
    {
        if (_capabilities is { } known)
        {
            return known;
        }

        var registry = BraretorImageCodecRegistry.CreateDefault();
        var formats = Enum.GetValues<BraretorImageFormat>();
        // A format counts as decodable when the registry returns a decoder for it, and as
        // encodable when the registry's CanEncode accepts it.
        var managedDecodable = formats.Where(format => registry.GetDecoder(format) is not null).ToArray();
        var managedEncodable = formats.Where(registry.CanEncode).ToArray();

        Probe? probe;
        try
        {
            probe = await interop.InvokeAsync<Probe?>("probe", cancellationToken).ConfigureAwait(false);
        }
        catch (BraretorImageCapabilityException exception)
        {
            // Prerendering has no browser yet: report it without caching, the interactive render asks again.
            var environment = exception.InnerException is InvalidOperationException ? BraretorImageEnvironment.Prerender : BraretorImageEnvironment.DotNet;
            return new BraretorImageCapabilities { Environment = environment, DecodableFormats = managedDecodable, EncodableFormats = managedEncodable };
        }

        // Off the browser the probe result only decides clipboard support, and a null probe gives
        // false.
        if (!OperatingSystem.IsBrowser())
        {
            return _capabilities = new BraretorImageCapabilities
            {
                Environment = BraretorImageEnvironment.DotNet,
                DecodableFormats = managedDecodable,
                EncodableFormats = managedEncodable,
                SupportsClipboardWrite = probe?.ClipboardWrite ?? false,
            };
        }

        var nativeDecodable = ToFormats(probe?.Decodable);
        var nativeEncodable = ToFormats(probe?.Encodable);
        // The merged lists hold managed formats plus any that only the browser offers. The Native
        // lists hold just the formats the browser reported.
        return _capabilities = new BraretorImageCapabilities
        {
            Environment = BraretorImageEnvironment.BrowserAuto,
            DecodableFormats = managedDecodable.Union(nativeDecodable).ToArray(),
            EncodableFormats = managedEncodable.Union(nativeEncodable).ToArray(),
            NativeDecodableFormats = nativeDecodable,
            NativeEncodableFormats = nativeEncodable,
            SupportsClipboardWrite = probe?.ClipboardWrite ?? false,
        };
    }

    /// <summary>
    /// Entries for which FromName gives no format are dropped by OfType. For example, two MIME
    /// names that map to the same format come out once after Distinct.
    /// </summary>
    private static BraretorImageFormat[] ToFormats(string[]? mimeTypes) =>
        (mimeTypes ?? []).Select(BraretorImageFormats.FromName).OfType<BraretorImageFormat>().Distinct().ToArray();

    /// <summary>
    /// This is the shape of the probe's JSON reply, with property names set by JsonPropertyName.
    /// Arrays that are missing from the reply stay null, which the callers treat as empty.
    /// </summary>
    private sealed class Probe
    {
        [JsonPropertyName("decodable")] public string[]? Decodable { get; set; }
        [JsonPropertyName("encodable")] public string[]? Encodable { get; set; }
        [JsonPropertyName("clipboardWrite")] public bool ClipboardWrite { get; set; }
    }
}
