/*
 * Converts a decoded frame's full-size Y plane and half-size U and V planes into RGBA pixels,
 * written into an image buffer at an offset. ToRgba handles one output row at a time. It first
 * blends two chroma rows vertically into temporary arrays, then blends two columns horizontally
 * with 3:1 weights. Each resulting Y, U, V triple goes to ToRgb for fixed-point conversion and
 * clipping.
 */
namespace Bit.Braretor;

/// <summary>
/// VP8 YUV→RGBA conversion with the codec's fancy 2×2 chroma upsampling
/// (matching libwebp's YuvToBgra / FancyUpsample path).
/// </summary>
internal static class BraretorVp8Yuv
{
    /// <summary>Full-size fancy upsample + BT.601 conversion (alpha defaults to opaque).</summary>
    public static void ToRgba(BraretorVp8Frame frame, byte[]? alpha, BraretorImageBuffer image, int x0, int y0, CancellationToken ct)
    {
        int w = frame.Width;
        int h = frame.Height;
        // Chroma dimensions round up, so a width of 5 gives 3 chroma columns.
        int cw = (w + 1) >> 1;
        int ch = (h + 1) >> 1;
        int[] tu = new int[cw];
        int[] tv = new int[cw];

        for (int y = 0; y < h; y++)
        {
            // Cancellation is checked once every 64 rows rather than on every row.
            if ((y & 63) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            int uvRow = y >> 1;
            // Odd rows pair with the chroma row below and even rows with the row above, clamped at
            // the edges; for y = 3, uvRow 1 pairs with row 2.
            int otherRow = Math.Clamp((y & 1) != 0 ? uvRow + 1 : uvRow - 1, 0, ch - 1);
            ReadOnlySpan<byte> uTop = frame.U.AsSpan(uvRow * frame.UVStride, cw);
            ReadOnlySpan<byte> uBottom = frame.U.AsSpan(otherRow * frame.UVStride, cw);
            ReadOnlySpan<byte> vTop = frame.V.AsSpan(uvRow * frame.UVStride, cw);
            ReadOnlySpan<byte> vBottom = frame.V.AsSpan(otherRow * frame.UVStride, cw);
            for (int i = 0; i < cw; i++)
            {
                tu[i] = 3 * uTop[i] + uBottom[i];
                tv[i] = 3 * vTop[i] + vBottom[i];
            }

            ReadOnlySpan<byte> yRow = frame.Y.AsSpan(y * frame.YStride, w);
            Span<BraretorRgba32> outRow = image.GetRow(y0 + y).Slice(x0, w);
            ReadOnlySpan<byte> aRow = alpha is null ? [] : alpha.AsSpan(y * w, w);

            for (int x = 0; x < w; x++)
            {
                int uv = x >> 1;
                int otherX = (x & 1) != 0 ? Math.Min(uv + 1, cw - 1) : Math.Max(uv - 1, 0);
                // The vertical sums already carry weight 4, so a 3:1 horizontal blend gives total
                // weight 16; adding 8 before shifting right by 4 rounds to nearest.
                int cbCol = (((3 * tu[uv]) + tu[otherX]) + 8) >> 4;
                int crCol = (((3 * tv[uv]) + tv[otherX]) + 8) >> 4;
                outRow[x] = ToRgb(yRow[x], cbCol, crCol, alpha is null ? (byte)255 : aRow[x]);
            }
        }
    }

    internal static BraretorRgba32 ToRgb(int y, int u, int v, byte a)
    {
        const int yuvFix2 = 14;
        // Adding 8192, half of 1 << 14, makes the later shifts round to nearest.
        int yscaled = 19077 * (y - 16) + 8192;
        int b = (yscaled + (26149 * (v - 128))) >> yuvFix2;
        int g = (yscaled - (6419 * (u - 128)) - (13320 * (v - 128))) >> yuvFix2;
        int r = (yscaled + (33050 * (u - 128))) >> yuvFix2;
        return new BraretorRgba32(
            BraretorVp8Decoder.Clip8(b),
            BraretorVp8Decoder.Clip8(g),
            BraretorVp8Decoder.Clip8(r),
            a);
    }
}
