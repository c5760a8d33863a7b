/*
 * Moves four-byte-per-pixel image data between .NET buffers and a browser JavaScript module,
 * either rescaling an existing buffer or decoding encoded image bytes. Each operation loads the
 * module through the interop object, stages the input in JavaScript under an integer handle,
 * awaits the JavaScript work, checks the reported width, height and byte length, then copies the
 * pixels into a newly allocated buffer. The finally blocks call Release only while the handle is
 * non-zero, and both methods reset it to zero after a successful Read.
 */
using Microsoft.JSInterop;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Braretor;

[SupportedOSPlatform("browser")]
internal static partial class BraretorBrowserPixels
{
    /// <summary>
    /// Returns null instead of throwing when the JavaScript result has the wrong size or a
    /// capability exception is raised. For example, a 100x50 target needs Length to report 20000
    /// bytes.
    /// </summary>
    public static async ValueTask<BraretorImageBuffer?> ScaleAsync(
        BraretorBrowserImageInterop interop,
        BraretorImageBuffer source,
        Size size,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken)
    {
        // Zero means nothing is staged, so the finally block skips Release.
        var id = 0;
        try
        {
            await interop.GetModuleAsync(cancellationToken).ConfigureAwait(false);
            id = Stage(source.Bytes, source.Width, source.Height);
            await Scale(id, size.Width, size.Height).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (Width(id) != size.Width || Height(id) != size.Height || Length(id) != size.Width * size.Height * 4)
            {
                return null;
            }

            // The scaled buffer is created with null limits, unlike the decode path.
            BraretorImageBuffer result = BraretorImageBuffer.Create(size.Width, size.Height, allocator, false, null);
            try
            {
                Read(id, result.Bytes);
            }
            catch
            {
                // Disposing here returns the freshly allocated buffer before the exception leaves
                // the method.
                result.Dispose();
                throw;
            }

            // Clearing the handle keeps the finally block from calling Release.
            id = 0;
            // Metadata is carried over from the source because scaling keeps the same image.
            result.Metadata = source.Metadata;
            return result;
        }
        // Browser canvas support is optional; other native failures stay visible.
        catch (Exception exception) when (exception is BraretorImageCapabilityException)
        {
            return null;
        }
        finally
        {
            if (id != 0)
            {
                Release(id);
            }
        }
    }

    /// <summary>
    /// Unlike ScaleAsync, failures throw. GetModuleAsync runs before the try block, so its errors
    /// are not converted by the JSException handler.
    /// </summary>
    public static async ValueTask<BraretorImageBuffer> DecodeAsync(
        BraretorBrowserImageInterop interop,
        ReadOnlyMemory<byte> data,
        string mimeType,
        bool autoOrient,
        int maxWidth,
        int maxHeight,
        long maxPixels,
        int sourceWidth,
        int sourceHeight,
        bool resizeRequired,
        BraretorImageLimits limits,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken)
    {
        await interop.GetModuleAsync(cancellationToken).ConfigureAwait(false);
        var id = 0;
        try
        {
            // AsMemory is needed because Stage takes a Span<byte>. Zero width and height are
            // passed because the staged bytes are encoded data, not pixels.
            id = Stage(MemoryMarshal.AsMemory(data).Span, 0, 0);
            await Decode(id, mimeType, autoOrient, maxWidth, maxHeight, maxPixels, sourceWidth, sourceHeight, resizeRequired).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var width = Width(id);
            var height = Height(id);
            if (width <= 0 || height <= 0)
            {
                throw new BraretorImageDecodeException("The browser returned no image data.");
            }

            // Limits are checked before allocation, so an oversized result fails without reserving
            // memory.
            limits.Validate(width, height);
            // The long math prevents overflow. For example, 50000x50000x4 is 10,000,000,000, which
            // is beyond int range, so it can never equal the int Length and throws.
            var expectedLength = (long)width * height * 4;
            if (Length(id) != expectedLength)
            {
                throw new BraretorImageDecodeException($"The browser returned {Length(id)} pixel bytes for a {width}x{height} image, expected {expectedLength}.");
            }

            var result = BraretorImageBuffer.Create(width, height, allocator, false, limits);
            try
            {
                Read(id, result.Bytes);
            }
            catch
            {
                result.Dispose();
                throw;
            }

            id = 0;
            return result;
        }
        catch (System.Runtime.InteropServices.JavaScript.JSException exception)
        {
            // Callers see the Microsoft.JSInterop exception type, with the original exception kept
            // as the inner exception.
            throw AsInteropException(exception);
        }
        finally
        {
            if (id != 0)
            {
                Release(id);
            }
        }
    }

    private static Microsoft.JSInterop.JSException AsInteropException(System.Runtime.InteropServices.JavaScript.JSException exception)
    {
        return new Microsoft.JSInterop.JSException(exception.Message, exception);
    }

    [JSImport("globalThis.BitBraretorPixels.stage")]
    private static partial int Stage([JSMarshalAs<JSType.MemoryView>] Span<byte> data, int width, int height);

    [JSImport("globalThis.BitBraretorPixels.scale")]
    private static partial Task Scale(int id, int width, int height);

    /// <summary>
    /// maxPixels is passed to JavaScript as a Number.
    /// </summary>
    [JSImport("globalThis.BitBraretorPixels.decode")]
    private static partial Task Decode(
        int id,
        string mimeType,
        bool autoOrient,
        int maxWidth,
        int maxHeight,
        [JSMarshalAs<JSType.Number>] long maxPixels,
        int sourceWidth,
        int sourceHeight,
        bool resizeRequired);

    [JSImport("globalThis.BitBraretorPixels.width")]
    private static partial int Width(int id);

    [JSImport("globalThis.BitBraretorPixels.height")]
    private static partial int Height(int id);

    [JSImport("globalThis.BitBraretorPixels.length")]
    private static partial int Length(int id);

    [JSImport("globalThis.BitBraretorPixels.read")]
    private static partial void Read(int id, [JSMarshalAs<JSType.MemoryView>] Span<byte> destination);

    [JSImport("globalThis.BitBraretorPixels.release")]
    private static partial void Release(int id);
}
