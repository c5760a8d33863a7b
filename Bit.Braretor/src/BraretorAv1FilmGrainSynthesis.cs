/*
 * Carries a frame's film grain parameters in BraretorAv1FilmGrain, and Apply adds synthesized
 * grain to a decoded image in place. Apply builds an 82 by 73 luma grain template, plus two chroma
 * templates for colour images, from a Gaussian table indexed by a 16-bit shift register, then
 * filters each template auto-regressively. It turns the piecewise-linear scaling points into
 * 256-entry lookup tables and copies randomly offset blocks of the templates into per-stripe noise
 * buffers with blended edges. Scaled noise is added to chroma first and then to luma, because
 * chroma scaling reads luma samples that must not yet carry grain.
 */
using System;
using System.Threading;

namespace Bit.Braretor;

/// <summary>
/// The AV1 film grain parameters, from the AV1 bitstream (section 5.9.30).
/// </summary>
internal sealed class BraretorAv1FilmGrain
{
    public bool ApplyGrain;
    public int GrainSeed;
    public int NumYPoints;
    public bool ChromaScalingFromLuma;
    public int NumCbPoints;
    public int NumCrPoints;
    public int GrainScalingMinus8;
    public int ArCoeffLag;
    public int ArCoeffShiftMinus6;
    public int GrainScaleShift;
    public int CbMult;
    public int CbLumaMult;
    public int CbOffset;
    public int CrMult;
    public int CrLumaMult;
    public int CrOffset;
    public bool OverlapFlag;
    public bool ClipToRestrictedRange;

    /// <summary>
    /// Up to 16 scaling points per plane; the 24 luma coefficients cover a lag of 3, (2 * 3 + 1) *
    /// 3 + 3 earlier samples, and each chroma set has one more entry that weighs the co-located
    /// luma grain.
    /// </summary>
    public readonly int[] PointYValue = new int[16];
    public readonly int[] PointYScaling = new int[16];
    public readonly int[] PointCbValue = new int[16];
    public readonly int[] PointCbScaling = new int[16];
    public readonly int[] PointCrValue = new int[16];
    public readonly int[] PointCrScaling = new int[16];
    public readonly int[] ArCoeffsYPlus128 = new int[24];
    public readonly int[] ArCoeffsCbPlus128 = new int[25];
    public readonly int[] ArCoeffsCrPlus128 = new int[25];
}

/// <summary>
/// Film grain synthesis for AV1 images, after the AV1 specification (section 7.18.3).
/// </summary>
internal static class BraretorAv1FilmGrainSynthesis
{
    public static void Apply(BraretorAv1Image image, BraretorAv1FilmGrain g, CancellationToken cancellationToken)
    {
        int[,] scalingLut;
        int[] stripeW;
        int[] stripeH;
        int[][] noiseStripes;
        int bitDepth = image.BitDepth;
        bool monoChrome = image.MonoChrome;
        int subX = image.SubX;
        int subY = image.SubY;
        int numPlanes = image.Planes.Length;
        int width = image.Width;
        int height = image.Height;

        // The shared shift register state; each template and each stripe reseeds it before
        // drawing.
        int random = g.GrainSeed;

        // The range of synthesized grain: 128 around zero at 8-bit, scaled up for high bit depths.
        int halfRange = 128 << (bitDepth - 8);
        int grainMin = -halfRange;
        // At 10-bit, halfRange is 512, so grain spans -512 to 511.
        int grainMax = (256 << (bitDepth - 8)) - 1 - halfRange;

        // Steps a 16-bit linear feedback shift register with taps at bits 0, 1, 3 and 12, and
        // returns the top bits bits of the new state; Random(11) yields an index from 0 to 2047.
        int Random(int bits)
        {
            int shiftReg = random;
            int feedbackBit = ((shiftReg >> 0) ^ (shiftReg >> 1) ^ (shiftReg >> 3) ^ (shiftReg >> 12)) & 1;
            shiftReg = (shiftReg >> 1) | (feedbackBit << 15);
            random = shiftReg;
            return (shiftReg >> (16 - bits)) & ((1 << bits) - 1);
        }

        // Looks up the scaling for a full bit depth sample. The tables have 256 entries, so higher
        // depths interpolate between neighbours: at 10-bit, index 514 gives x = 128 and rem = 2,
        // so v0 plus half of v1 - v0, rounded. Entry 255 has no neighbour and is returned as is.
        int ScaleLut(int plane, int index)
        {
            int shift = bitDepth - 8;
            int x = index >> shift;
            int rem = index - (x << shift);
            if (bitDepth == 8 || x == 255)
            {
                return scalingLut[plane, x];
            }

            int v0 = scalingLut[plane, x];
            int v1 = scalingLut[plane, x + 1];
            return v0 + Round2((v1 - v0) * rem, shift);
        }

        // Vertical block overlap: the first rows of a stripe are blended with the end of the previous stripe.
        int Noise(int plane, int row, int column)
        {
            // A stripe covers 32 luma rows, or 16 rows of vertically subsampled chroma, so bx is
            // the stripe index and offsetY the row inside it.
            int sub = plane > 0 ? subY : 0;
            int bx = row >> (5 - sub);
            int offsetY = row - (bx << (5 - sub));
            int pw = stripeW[plane];
            int ph = stripeH[plane];
            int[] stripe = noiseStripes[plane];

            int n = stripe[bx * ph * pw + offsetY * pw + column];
            if (sub == 0)
            {
                if (offsetY < 2 && bx > 0 && g.OverlapFlag)
                {
                    // Rows 32 and 33 of the previous stripe lie on the same image rows as rows 0
                    // and 1 of this one; they are mixed with weights 27 and 17, then 17 and 27,
                    // rounded down by 5 bits and clamped.
                    int n2 = stripe[(bx - 1) * ph * pw + (offsetY + 32) * pw + column];
                    n = offsetY == 0 ? n2 * 27 + n * 17 : n2 * 17 + n * 27;
                    n = Math.Clamp(Round2(n, 5), grainMin, grainMax);
                }
            }
            else if (offsetY < 1 && bx > 0 && g.OverlapFlag)
            {
                n = stripe[(bx - 1) * ph * pw + (offsetY + 16) * pw + column] * 23 + n * 22;
                n = Math.Clamp(Round2(n, 5), grainMin, grainMax);
            }

            return n;
        }

        var gaussian = BraretorAv1Tables.GaussianSequence;
        var lumaGrain = new int[82 * 73];
        // At 8-bit with GrainScaleShift 0 the shift is 4, so table values are divided by 16 with
        // rounding.
        int shift = 12 - bitDepth + g.GrainScaleShift;

        for (int y = 0; y < 73; y++)
        {
            for (int x = 0; x < 82; x++)
            {
                // With no luma points the template stays zero and the register is not advanced.
                lumaGrain[(y * 82) + x] = g.NumYPoints > 0 ? Round2(gaussian[Random(11)], shift) : 0;
            }
        }

        int arShift = g.ArCoeffShiftMinus6 + 6;
        int arLag = g.ArCoeffLag;

        // Filtering starts at row 3 and runs over columns 3 to 78, leaving the border as drawn.
        // Each sample adds the weighted earlier samples from up to arLag rows above and arLag
        // columns on each side, with pos stepping through the coefficients in the same raster
        // order.
        for (int y = 3; y < 73; y++)
        {
            for (int x = 3; x < 79; x++)
            {
                int s = 0;
                int pos = 0;
                for (int dy = -arLag; dy <= 0; dy++)
                {
                    for (int dx = -arLag; dx <= arLag; dx++)
                    {
                        // The current sample closes the window; since dy is 0 here, this is also
                        // the window's last row.
                        if (dy == 0 && dx == 0)
                        {
                            break;
                        }

                        // The auto-regressive coefficients are stored biased by +128.
                        int coeff = g.ArCoeffsYPlus128[pos] - 128;
                        s += lumaGrain[((y + dy) * 82) + x + dx] * coeff;
                        pos++;
                    }
                }

                lumaGrain[(y * 82) + x] = Math.Clamp(lumaGrain[(y * 82) + x] + Round2(s, arShift), grainMin, grainMax);
            }
        }

        // With both axes subsampled, the chroma templates are 44 by 38; an unsubsampled axis keeps
        // the luma size.
        int chromaWidth = subX == 1 ? 44 : 82;
        int chromaHeight = subY == 1 ? 38 : 73;
        var cbGrain = new int[chromaHeight * chromaWidth];
        var crGrain = new int[chromaHeight * chromaWidth];
        if (!monoChrome)
        {
            // Cb and Cr reseed from GrainSeed with different constants, so their grain differs.
            random = g.GrainSeed ^ 46372;
            for (int y = 0; y < chromaHeight; y++)
            {
                for (int x = 0; x < chromaWidth; x++)
                {
                    cbGrain[(y * chromaWidth) + x] = g.NumCbPoints > 0 || g.ChromaScalingFromLuma ? Round2(gaussian[Random(11)], shift) : 0;
                }
            }

            random = g.GrainSeed ^ 18904;
            for (int y = 0; y < chromaHeight; y++)
            {
                for (int x = 0; x < chromaWidth; x++)
                {
                    crGrain[(y * chromaWidth) + x] = g.NumCrPoints > 0 || g.ChromaScalingFromLuma ? Round2(gaussian[Random(11)], shift) : 0;
                }
            }

            for (int y = 3; y < chromaHeight; y++)
            {
                for (int x = 3; x < chromaWidth - 3; x++)
                {
                    int sCb = 0;
                    int sCr = 0;
                    int pos = 0;
                    for (int dy = -arLag; dy <= 0; dy++)
                    {
                        for (int dx = -arLag; dx <= arLag; dx++)
                        {
                            // The chroma auto-regressive coefficients are in [-128, 128), biased by +128.
                            int cCb = g.ArCoeffsCbPlus128[pos] - 128;
                            int cCr = g.ArCoeffsCrPlus128[pos] - 128;

                            if (dy == 0 && dx == 0)
                            {
                                // The final coefficient applies to the co-located luma grain;
                                // without luma points that term is skipped.
                                if (g.NumYPoints <= 0)
                                {
                                    break;
                                }

                                // The current luma grain sample, averaged over the subsampled area.
                                int luma = 0;
                                // Chroma position x maps to luma ((x - 3) << subX) + 3; with subX
                                // 1, x = 4 reads luma columns 5 and 6, and Round2 below averages
                                // the box.
                                int baseX = ((x - 3) << subX) + 3;
                                int baseY = ((y - 3) << subY) + 3;
                                for (int i = 0; i <= subY; i++)
                                {
                                    for (int j = 0; j <= subX; j++)
                                    {
                                        luma += lumaGrain[(baseY + i) * 82 + baseX + j];
                                    }
                                }

                                luma = Round2(luma, subX + subY);
                                sCb += luma * cCb;
                                sCr += luma * cCr;
                                break;
                            }

                            sCb += cbGrain[((y + dy) * chromaWidth) + x + dx] * cCb;
                            sCr += crGrain[((y + dy) * chromaWidth) + x + dx] * cCr;
                            pos++;
                        }
                    }

                    cbGrain[(y * chromaWidth) + x] = Math.Clamp(cbGrain[(y * chromaWidth) + x] + Round2(sCb, arShift), grainMin, grainMax);
                    crGrain[(y * chromaWidth) + x] = Math.Clamp(crGrain[(y * chromaWidth) + x] + Round2(sCr, arShift), grainMin, grainMax);
                }
            }
        }

        // The point value to scaling lookup tables, one 8-bit index table per plane.
        scalingLut = new int[3, 256];
        for (int plane = 0; plane < numPlanes; plane++)
        {
            int numPoints;
            int[] values;
            int[] scaling;
            // With chroma scaling from luma, every plane uses the luma points.
            if (plane == 0 || g.ChromaScalingFromLuma)
            {
                numPoints = g.NumYPoints;
                values = g.PointYValue;
                scaling = g.PointYScaling;
            }
            else if (plane == 1)
            {
                numPoints = g.NumCbPoints;
                values = g.PointCbValue;
                scaling = g.PointCbScaling;
            }
            else
            {
                numPoints = g.NumCrPoints;
                values = g.PointCrValue;
                scaling = g.PointCrScaling;
            }

            if (numPoints == 0)
            {
                continue;
            }

            // Below the first point value the table holds the first scaling; above the last value
            // it holds the last.
            for (int i = 0; i < values[0]; i++)
            {
                scalingLut[plane, i] = scaling[0];
            }

            for (int i = 0; i < numPoints - 1; i++)
            {
                int delta = scaling[i + 1] - scaling[i];
                int dx = values[i + 1] - values[i];
                // Point values must strictly increase.
                if (dx <= 0)
                {
                    throw new BraretorImageDecodeException("Invalid AV1 film grain scaling points.");
                }

                // delta2 is the slope in 16.16 fixed point: for points (0, 20) and (64, 40),
                // delta2 is 20 * 1024 = 20480, and x = 32 gives 20 + ((32 * 20480 + 32768) >> 16)
                // = 30.
                int delta2 = delta * ((0x10000 + (dx >> 1)) / dx);
                for (int x = 0; x < dx; x++)
                {
                    scalingLut[plane, values[i] + x] = scaling[i] + (((x * delta2) + 32768) >> 16);
                }
            }

            for (int i = values[numPoints - 1]; i < 256; i++)
            {
                scalingLut[plane, i] = scaling[numPoints - 1];
            }
        }

        // Allocates enough stripes for the loop below, which fills one per 32 luma rows; a height
        // of 64 allocates 3 and fills 2.
        int stripes = (height + 1) / 2 / 16 + 1;
        int paddedWidth = width + 68;

        noiseStripes = new int[numPlanes][];
        stripeW = new int[numPlanes];
        stripeH = new int[numPlanes];
        for (int plane = 0; plane < numPlanes; plane++)
        {
            int sx = plane > 0 ? subX : 0;
            int sy = plane > 0 ? subY : 0;
            stripeW[plane] = (paddedWidth >> sx) + 34;
            // 34 rows, 32 plus 2 that overlap the next stripe, or 17 when vertically subsampled.
            stripeH[plane] = 34 >> sy;
            noiseStripes[plane] = new int[stripes * stripeH[plane] * stripeW[plane]];
        }

        int stripeCount = 0;
        for (int by = 0; by < (height + 1) >> 1; by += 16)
        {
            // Each stripe reseeds from GrainSeed mixed with its index, so its noise does not
            // depend on earlier stripes.
            random = g.GrainSeed;
            random ^= ((stripeCount * 37 + 178) & 255) << 8;
            random ^= (stripeCount * 173 + 105) & 255;

            for (int bx = 0; bx < (width + 1) >> 1; bx += 16)
            {
                // Each 32 by 32 luma block draws 8 bits: the high 4 set the horizontal and the low
                // 4 the vertical template offset. A full-resolution axis uses 9 + 2 * offset, 9 to
                // 39; a subsampled axis uses 6 + offset.
                int rand = Random(8);
                int offsetX = rand >> 4;
                int offsetY = rand & 15;

                for (int plane = 0; plane < numPlanes; plane++)
                {
                    int subPel = plane > 0 ? subX : 0;
                    int subPet = plane > 0 ? subY : 0;
                    int offX = subPel != 0 ? 6 + offsetX : 9 + offsetX * 2;
                    int offY = subPet != 0 ? 6 + offsetY : 9 + offsetY * 2;
                    int[] grain = plane switch
                    {
                        0 => lumaGrain,
                        1 => cbGrain,
                        _ => crGrain
                    };
                    int pitch = plane == 0 ? 82 : chromaWidth;
                    int[] dst = noiseStripes[plane];
                    int dstPitch = stripeW[plane];
                    int dstBase = stripeCount * stripeH[plane] * dstPitch;

                    // The bounds parse as (32 + 2) >> sub, so 34 samples per axis are copied, or
                    // 17 when subsampled, and neighbouring blocks overlap by 2 or 1 columns.
                    for (int y = 0; y < 32 + 2 >> subPet; y++)
                    {
                        for (int x = 0; x < 32 + 2 >> subPel; x++)
                        {
                            int noise = grain[(offY + y) * pitch + offX + x];
                            if (subPel == 0)
                            {
                                // bx counts half-width units, so bx << 1 is the block's luma
                                // column.
                                int idx = dstBase + (y * dstPitch) + (bx << 1) + x;
                                // Overlap columns are blended with what the previous block left
                                // there, using the same weights as the vertical blend.
                                if (x < 2 && g.OverlapFlag && bx > 0)
                                {
                                    int oldNoise = dst[idx];
                                    noise = x == 0 ? oldNoise * 27 + noise * 17 : oldNoise * 17 + noise * 27;
                                    noise = Math.Clamp(Round2(noise, 5), grainMin, grainMax);
                                }

                                dst[idx] = noise;
                            }
                            else
                            {
                                // For a subsampled plane, bx already equals the chroma column.
                                int idx = dstBase + (y * dstPitch) + bx + x;
                                if (x == 0 && g.OverlapFlag && bx > 0)
                                {
                                    int oldNoise = dst[idx];
                                    noise = oldNoise * 23 + noise * 22;
                                    noise = Math.Clamp(Round2(noise, 5), grainMin, grainMax);
                                }

                                dst[idx] = noise;
                            }
                        }
                    }
                }
            }

            stripeCount++;
        }

        int low;
        int high;
        int max;
        if (g.ClipToRestrictedRange)
        {
            // The restricted ranges; identity matrix coefficients clip chroma like luma.
            low = 16 << (bitDepth - 8);
            // At 8-bit the restricted range is 16 to 235 for luma and 16 to 240 for chroma; higher
            // depths shift both ends up.
            high = 235 << (bitDepth - 8);
            max = image.Seq.MatrixCoefficients == 0 ? high : 240 << (bitDepth - 8);
        }
        else
        {
            low = 0;
            max = (256 << (bitDepth - 8)) - 1;
            high = max;
        }

        int scaleShift = g.GrainScalingMinus8 + 8;
        int pixelMax = (1 << bitDepth) - 1;
        var lumaPlane = image.Planes[0];

        if (numPlanes > 1)
        {
            var cb = image.Planes[1];
            var cr = image.Planes[2];
            // The bound parses as (height + subY) >> subY, the chroma height rounded up.
            for (int y = 0; y < height + subY >> subY; y++)
            {
                if ((y & 15) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                for (int x = 0; x < width + subX >> subX; x++)
                {
                    // Chroma sample (x, y) maps to luma (x << subX, y << subY); luma is still free
                    // of grain because it is processed after this loop.
                    int lx = x << subX;
                    int ly = y << subY;
                    // The box filtered luma, the right pixel repeated at the image edge.
                    int nx = Math.Min(lx + 1, width - 1);
                    int luma = subX != 0
                        ? Round2(lumaPlane.Data[ly * lumaPlane.Stride + lx] + lumaPlane.Data[ly * lumaPlane.Stride + nx], 1)
                        : lumaPlane.Data[ly * lumaPlane.Stride + lx];

                    if (g.NumCbPoints > 0 || g.ChromaScalingFromLuma)
                    {
                        int orig = cb.Data[y * cb.Stride + x];
                        int combined;
                        if (g.ChromaScalingFromLuma)
                        {
                            combined = luma;
                        }
                        else
                        {
                            // Without luma scaling, the lookup index mixes luma and chroma with
                            // multipliers biased by 128 and an offset biased by 256 and scaled to
                            // the bit depth, then is clamped to the sample range so it stays a
                            // valid index.
                            int merged = ((luma * (g.CbLumaMult - 128)) + (orig * (g.CbMult - 128)) >> 6) + (g.CbOffset - 256 << (bitDepth - 8));
                            combined = Math.Clamp(merged, 0, pixelMax);
                        }

                        // Noise is scaled by the lookup value and shifted: a scale of 64, noise of
                        // -20 and scaleShift 8 give Round2(-1280, 8) = -5.
                        int noise = Round2(ScaleLut(1, combined) * Noise(1, y, x), scaleShift);
                        cb.Data[y * cb.Stride + x] = (ushort)Math.Clamp(orig + noise, low, max);
                    }

                    if (g.NumCrPoints > 0 || g.ChromaScalingFromLuma)
                    {
                        int orig = cr.Data[y * cr.Stride + x];
                        int combined;
                        if (g.ChromaScalingFromLuma)
                        {
                            combined = luma;
                        }
                        else
                        {
                            int merged = ((luma * (g.CrLumaMult - 128)) + (orig * (g.CrMult - 128)) >> 6) + (g.CrOffset - 256 << (bitDepth - 8));
                            combined = Math.Clamp(merged, 0, pixelMax);
                        }

                        int noise = Round2(ScaleLut(2, combined) * Noise(2, y, x), scaleShift);
                        cr.Data[y * cr.Stride + x] = (ushort)Math.Clamp(orig + noise, low, max);
                    }
                }
            }
        }

        if (g.NumYPoints > 0)
        {
            for (int y = 0; y < height; y++)
            {
                if ((y & 15) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                for (int x = 0; x < width; x++)
                {
                    int orig = lumaPlane.Data[y * lumaPlane.Stride + x];
                    // Luma scaling is indexed by the sample itself, and the result is clipped to
                    // high rather than to chroma's max.
                    int noise = Round2(ScaleLut(0, orig) * Noise(0, y, x), scaleShift);
                    lumaPlane.Data[y * lumaPlane.Stride + x] = (ushort)Math.Clamp(orig + noise, low, high);
                }
            }
        }
    }

    /// <summary>
    /// Divides by 2 to the n, rounding halves up, so Round2(14, 2) is 4; n of 0 returns x unchanged
    /// because the rounding term 1 &lt;&lt; (n - 1) needs n of at least 1.
    /// </summary>
    private static int Round2(int x, int n) => n == 0 ? x : (x + (1 << (n - 1))) >> n;
}
