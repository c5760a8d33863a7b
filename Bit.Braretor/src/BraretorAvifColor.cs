/*
 * Converts decoded AV1 planes into 8-bit RGBA pixels of a shared image buffer, along with the AVIF
 * alpha and premultiplied-alpha steps. WriteRgb first maps the luma and chroma code ranges to
 * 0..255 scale factors and builds 16-fractional-bit integer coefficients from the matrix id. It
 * then upsamples subsampled chroma by weighting neighbouring samples and converts each pixel with
 * integer arithmetic. WriteRgb writes opaque pixels, so WriteAlpha must run after it to overwrite
 * only the alpha byte. Unpremultiply runs last, over the whole buffer.
 */
namespace Bit.Braretor;

using System;
using System.Buffers.Binary;

/// <summary>YCbCr/YCgCo/Identity colour matrices and alpha handling, for AVIF's YUV → RGBA32 write.</summary>
internal static class BraretorAvifColor
{
    /// <summary>
    /// Converts one decoded AV1 <c>image</c> (luma/chroma planes) to RGBA32 and writes it into the part of
    /// <paramref name="dst"/> starting at (<paramref name="dstX"/>, <paramref name="dstY"/>), one row at a time
    /// like <see cref="WriteAlpha"/>.
    /// </summary>
    public static void WriteRgb(BraretorAv1Image image, BraretorAvifNclx color, BraretorImageBuffer dst, int dstX, int dstY, bool nearestChroma = false)
    {
        // The copied area is clipped to whatever fits in dst from (dstX, dstY). An origin at or
        // past dst's right or bottom edge gives zero or negative size, and nothing is written.
        int w = Math.Min(image.Width, dst.Width - dstX), h = Math.Min(image.Height, dst.Height - dstY);
        if (w <= 0 || h <= 0) return;

        int bd = image.BitDepth;
        // This is the largest sample code, for example 255 at 8 bits and 1023 at 10 bits.
        int peak = (1 << bd) - 1;

        double yInvScale, uvInvScale;
        int yOffset, uvOffset;
        // In full range, codes 0..peak map to 0..255 and chroma is centred on half the code range.
        // At 8 bits that gives a scale of exactly 1 and a chroma offset of 128.
        if (color.FullRange)
        {
            yOffset = 0;
            yInvScale = 255.0 / peak;
            uvOffset = 1 << (bd - 1);
            uvInvScale = 255.0 / peak;
        }
        else
        {
            // In limited range, the 8-bit bounds 16, 219 and 224 are shifted up by the extra bits.
            // At 10 bits, luma starts at 64 and 876 luma steps span 0..255.
            yOffset = 16 << (bd - 8);
            yInvScale = 255.0 / (219 << (bd - 8));
            uvOffset = 128 << (bd - 8);
            uvInvScale = 255.0 / (224 << (bd - 8));
        }

        var y = image.Planes[0];

        // Monochrome: the luma plane alone gives a grey pixel.
        if (image.MonoChrome || image.Planes.Length < 3)
        {
            // For 8-bit full range, grayScale is 65536, so (Y * 65536 + 32768) >> 16 returns Y
            // unchanged.
            long grayScale = (long)Math.Round(yInvScale * 65536);
            for (int yy = 0; yy < h; yy++)
            {
                var src = y.Data.AsSpan(yy * y.Stride, w);
                var outRow = dst.GetRow(dstY + yy).Slice(dstX, w);
                for (int x = 0; x < w; x++)
                {
                    // Adding 32768 before the 16-bit shift rounds to nearest instead of
                    // truncating.
                    byte lum = Clamp8((src[x] - yOffset) * grayScale + 32768 >> 16);
                    outRow[x] = new BraretorRgba32(lum, lum, lum, 255);
                }
            }

            return;
        }

        int mc = color.MatrixCoefficients;
        // Matrix id 0 means the planes hold G, B, R directly, and id 8 means YCgCo. Every other id
        // goes through Kr/Kb.
        bool identity = mc == 0, ycgco = mc == 8;

        // 16-fractional-bit integer coefficients.
        long LInvScale, rLInvScale, bbLInvScale, bgLInvScale, grLInvScale;
        // Identity and YCgCo need only the luma scale, because their chroma planes are recombined
        // without Kr/Kb weights.
        if (identity || ycgco)
        {
            LInvScale = (long)Math.Round(yInvScale * 65536);
            rLInvScale = bbLInvScale = bgLInvScale = grLInvScale = LInvScale;
        }
        else
        {
            var (kr, kb) = KrKb(mc, color.ColorPrimaries);
            double kg = 1 - kr - kb;
            LInvScale = (long)Math.Round(yInvScale * 65536);
            // These are the inverse YCbCr terms 2(1-Kr), 2(1-Kb), 2Kb(1-Kb)/Kg and 2Kr(1-Kr)/Kg,
            // scaled by 65536. For BT.709 at 8-bit full range, the red term is 2 * 0.7874 =
            // 1.5748, about 103206.
            rLInvScale = (long)Math.Round(uvInvScale * 2 * (1 - kr) * 65536);
            bbLInvScale = (long)Math.Round(uvInvScale * 2 * (1 - kb) * 65536);
            bgLInvScale = (long)Math.Round(uvInvScale * 2 * kb * (1 - kb) / kg * 65536);
            grLInvScale = (long)Math.Round(uvInvScale * 2 * kr * (1 - kr) / kg * 65536);
        }

        var u = image.Planes[1];
        var v = image.Planes[2];
        int subX = image.SubX, subY = image.SubY;

        // Chroma rows of one destination row, blended vertically and then horizontally to 16x scale.
        int chromaW = (image.Width + subX) >> subX, chromaH = (image.Height + subY) >> subY;
        var blendedU = new int[chromaW];
        var blendedV = new int[chromaW];
        var combinedU = new int[w];
        var combinedV = new int[w];
        // The combined chroma values are at 16x scale, so the offset is scaled to match. Identity
        // uses the luma offset because all three of its planes are coded like luma.
        long yOffsetLL = (identity ? yOffset : uvOffset) * 16;

        for (int yy = 0; yy < h; yy++)
        {
            if (subY == 1)
            {
                // With vertical subsampling, an even row pairs its chroma row with the one above
                // and an odd row with the one below, clamped at the edges. For example, rows 4 and
                // 5 both use chroma row 2, paired with row 1 and row 3.
                int ySrc = Math.Min(yy >> 1, chromaH - 1);
                // nearestChroma picks this row's single source row instead of the (3 * near + far) / 4 pair.
                int ySrc2 = nearestChroma ? ySrc : (yy & 1) == 0 ? Math.Max(ySrc - 1, 0) : Math.Min(ySrc + 1, chromaH - 1);
                BlendRows(u, ySrc, ySrc2, chromaW, blendedU);
                BlendRows(v, ySrc, ySrc2, chromaW, blendedV);
            }
            else
            {
                CopyRow(u, yy, chromaW, blendedU);
                CopyRow(v, yy, chromaW, blendedV);
            }

            if (subX == 1)
            {
                for (int i = 0; i < w; i++)
                {
                    // Horizontal pairing works the same way: pixel 4 blends column 2 with column
                    // 1, and pixel 5 blends column 2 with column 3. The 3:1 weighting multiplies
                    // the 4x vertical scale up to 16x.
                    int src = Math.Min(i >> 1, chromaW - 1),
                        other = nearestChroma ? src : (i & 1) == 0 ? Math.Max(src - 1, 0) : Math.Min(src + 1, chromaW - 1);
                    combinedU[i] = 3 * blendedU[src] + blendedU[other];
                    combinedV[i] = 3 * blendedV[src] + blendedV[other];
                }
            }
            else
            {
                for (int i = 0; i < w; i++)
                {
                    // Without horizontal subsampling, multiplying by 4 keeps the same 16x scale as
                    // the 3:1 path.
                    combinedU[i] = blendedU[i] * 4;
                    combinedV[i] = blendedV[i] * 4;
                }
            }

            var yRow = y.Data.AsSpan(yy * y.Stride, w);
            var dstRow = dst.GetRow(dstY + yy).Slice(dstX, w);
            for (int i = 0; i < w; i++)
            {
                long U = combinedU[i] - yOffsetLL, V = combinedV[i] - yOffsetLL;
                byte r, g, b;
                if (identity)
                {
                    // Luma is shifted left by 4 to match the 16x chroma. Multiplying by the 2^16
                    // scale then leaves 20 fractional bits, and adding 524288 (2^19) rounds before
                    // the shift. Plane 1 becomes blue and plane 2 red.
                    g = Clamp8(((long)(yRow[i] - yOffset) << 4) * LInvScale + 524288 >> 20);
                    b = Clamp8(U * LInvScale + 524288 >> 20);
                    r = Clamp8(V * LInvScale + 524288 >> 20);
                }
                else if (ycgco)
                {
                    // Here U holds Cg and V holds Co: green is Y + Cg, and red and blue share Y -
                    // Cg, plus or minus Co.
                    long Y = (long)(yRow[i] - yOffset) << 4;
                    long t = Y - U;
                    g = Clamp8((Y + U) * LInvScale + 524288 >> 20);
                    b = Clamp8((t - V) * LInvScale + 524288 >> 20);
                    r = Clamp8((t + V) * LInvScale + 524288 >> 20);
                }
                else
                {
                    // Luma is scaled first and then shifted left by 4, reaching the same 2^20
                    // scale as the chroma products.
                    long Y = (long)(yRow[i] - yOffset) * LInvScale << 4;
                    r = Clamp8(Y + V * rLInvScale + 524288 >> 20);
                    g = Clamp8(Y - U * bgLInvScale - V * grLInvScale + 524288 >> 20);
                    b = Clamp8(Y + U * bbLInvScale + 524288 >> 20);
                }

                dstRow[i] = new BraretorRgba32(r, g, b, 255);
            }
        }
    }

    /// <summary>Alpha plane: plain <c>alpha / peak</c> scaling.</summary>
    public static void WriteAlpha(BraretorAv1Image alpha, BraretorImageBuffer dst, int dstX, int dstY)
    {
        // The area is clipped the same way as in WriteRgb, so the alpha lands on the same pixels.
        int w = Math.Min(alpha.Width, dst.Width - dstX), h = Math.Min(alpha.Height, dst.Height - dstY);
        if (w <= 0 || h <= 0) return;

        int peak = (1 << alpha.BitDepth) - 1;
        var p = alpha.Planes[0];
        for (int yy = 0; yy < h; yy++)
        {
            var src = p.Data.AsSpan(yy * p.Stride, w);
            // Each pixel is 4 bytes, and only byte 3 (alpha) is written. A 10-bit sample of 512
            // becomes (512 * 255 + 511) / 1023 = 128.
            var outRow = dst.GetRowBytes(dstY + yy).Slice((dstX * 4), w * 4);
            for (int x = 0; x < w; x++)
                outRow[x * 4 + 3] = (byte)((src[x] * 255 + peak / 2) / peak);
        }
    }

    /// <summary>
    /// The "divide RGB by A" step for AVIF's <c>prem</c> (premultiplied alpha). A pixel whose alpha is
    /// zero or 255 is left alone.
    /// </summary>
    public static void Unpremultiply(BraretorImageBuffer image)
    {
        var data = image.Bytes;
        // A pixel is 4 consecutive bytes with alpha last, and the whole byte array is walked.
        for (int i = 0; i < data.Length; i += 4)
        {
            int a = data[i + 3];
            switch (a)
            {
                case 0: continue;
                case 255: continue;
            }
            // Each channel becomes round(c * 255 / a), capped at 255 when a channel exceeds its
            // alpha. For example, r = 64 with a = 128 gives (16320 + 64) / 128 = 128.
            data[i] = (byte)Math.Min(255, (data[i] * 255 + a / 2) / a);
            data[i + 1] = (byte)Math.Min(255, (data[i + 1] * 255 + a / 2) / a);
            data[i + 2] = (byte)Math.Min(255, (data[i + 2] * 255 + a / 2) / a);
        }
    }

    /// <summary>
    /// Weights the near row 3:1 against the far row, giving a 4x-scaled sum. When c0 equals c1,
    /// this is simply 4 times one row.
    /// </summary>
    private static void BlendRows(BraretorAv1Plane plane, int c0, int c1, int width, int[] dst)
    {
        int row0 = c0 * plane.Stride, row1 = c1 * plane.Stride;
        var data = plane.Data;
        for (int i = 0; i < width; i++)
            dst[i] = 3 * data[row0 + i] + data[row1 + i];
    }

    /// <summary>
    /// Multiplies by 4 so unsubsampled chroma rows match the scale that BlendRows produces.
    /// </summary>
    private static void CopyRow(BraretorAv1Plane plane, int y, int width, int[] dst)
    {
        int row = y * plane.Stride;
        var data = plane.Data;
        for (int i = 0; i < width; i++) dst[i] = data[row + i] * 4;
    }

    /// <summary>
    /// Saturates a rounded result into 0..255.
    /// </summary>
    private static byte Clamp8(long v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    // MatrixCoefficients 12/13 derive Kr/Kb from the colour primaries.
    private static (double Kr, double Kb) KrKb(int matrix, int primaries) => matrix switch
    {
        1 => (0.2126, 0.0722),              // BT.709
        4 => (0.30, 0.11),                  // FCC
        5 or 6 => (0.299, 0.114),           // BT.601
        7 => (0.212, 0.087),                // SMPTE 240
        9 or 10 => (0.2627, 0.0593),        // BT.2020
        12 or 13 => FromPrimaries(primaries),
        _ => (0.299, 0.114),                // BT.601 as the safest generic default
    };

    // CIE xy chromaticities of the red, green and blue primaries and the white point for each
    // colour_primaries id; an unrecognised id falls back to BT.709.
    private static (double Kr, double Kb) FromPrimaries(int primaries)
    {
        double rx, ry, gx, gy, bx, by, wx, wy;
        switch (primaries)
        {
            case 4: // BT.470-4/System M
                (rx, ry, gx, gy, bx, by, wx, wy) = (0.67, 0.33, 0.21, 0.71, 0.14, 0.08, 0.310, 0.316);
                break;
            case 5: // BT.470-6/System B
                (rx, ry, gx, gy, bx, by, wx, wy) = (0.64, 0.33, 0.29, 0.60, 0.15, 0.06, 0.3127, 0.329);
                break;
            case 6: // BT.601
            case 7: // SMPTE-240M
                (rx, ry, gx, gy, bx, by, wx, wy) = (0.63, 0.34, 0.31, 0.595, 0.155, 0.07, 0.3127, 0.329);
                break;
            case 9: // BT.2020
                (rx, ry, gx, gy, bx, by, wx, wy) = (0.708, 0.292, 0.17, 0.797, 0.131, 0.046, 0.3127, 0.329);
                break;
            case 11: // DCI-P3
                (rx, ry, gx, gy, bx, by, wx, wy) = (0.68, 0.32, 0.265, 0.69, 0.15, 0.06, 0.314, 0.351);
                break;
            case 12: // Display P3
                (rx, ry, gx, gy, bx, by, wx, wy) = (0.68, 0.32, 0.265, 0.69, 0.15, 0.06, 0.3127, 0.329);
                break;
            default: // BT.709
                (rx, ry, gx, gy, bx, by, wx, wy) = (0.64, 0.33, 0.30, 0.60, 0.15, 0.06, 0.3127, 0.329);
                break;
        }
        // Kr and Kb are the luminance (Y) shares of red and blue. The primaries are scaled so that
        // equal R, G and B reproduce the white point, and the common denominator belongs to that
        // 3x3 solve.
        double rz = 1 - rx - ry, gz = 1 - gx - gy, bz = 1 - bx - by, wz = 1 - wx - wy;
        double denom = wy * (rx * (gy * bz - by * gz) + gx * (by * rz - ry * bz) + bx * (ry * gz - gy * rz));
        double kr = ry * (wx * (gy * bz - by * gz) + wy * (bx * gz - gx * bz) + wz * (gx * by - bx * gy)) / denom;
        double kb = by * (wx * (ry * gz - gy * rz) + wy * (gx * rz - rx * gz) + wz * (rx * gy - gx * ry)) / denom;
        return (kr, kb);
    }
}
