/*
 * Computes a two-dimensional 8x8 forward DCT in place using the AAN factorization. A row pass
 * first replaces each row's eight samples with that row's eight coefficients. A column pass then
 * runs the same butterfly down each column, reading the row results. The block must therefore hold
 * at least 64 floats in row-major order.
 */
namespace Bit.Braretor;

// Floating-point AAN forward DCT, computed in place over a row-major 8x8 block.
// The resulting coefficients are left scaled.
internal static class BraretorFdct
{
    /// <summary>
    /// The row pass must finish before the column pass, because each column mixes outputs from all
    /// eight rows.
    /// </summary>
    public static void Transform(float[] block)
    {
        for (int ctr = 0; ctr < DCTSize; ctr++)
        {
            int p = ctr * DCTSize;
            // Sample i is paired with sample 7-i. The sums feed the even coefficients (0, 2, 4, 6)
            // and the differences feed the odd ones (1, 3, 5, 7).
            float tmp0 = block[p] + block[p + 7];
            float tmp7 = block[p] - block[p + 7];
            float tmp1 = block[p + 1] + block[p + 6];
            float tmp6 = block[p + 1] - block[p + 6];
            float tmp2 = block[p + 2] + block[p + 5];
            float tmp5 = block[p + 2] - block[p + 5];
            float tmp3 = block[p + 3] + block[p + 4];
            float tmp4 = block[p + 3] - block[p + 4];

            float tmp10 = tmp0 + tmp3;
            float tmp13 = tmp0 - tmp3;
            float tmp11 = tmp1 + tmp2;
            float tmp12 = tmp1 - tmp2;

            block[p] = tmp10 + tmp11;
            block[p + 4] = tmp10 - tmp11;

            // The even part needs only this one multiply: coefficients 2 and 6 are tmp13 plus or
            // minus the rotated term.
            float z1 = (tmp12 + tmp13) * 0.707106781f;
            block[p + 2] = tmp13 + z1;
            block[p + 6] = tmp13 - z1;

            tmp10 = tmp4 + tmp5;
            tmp11 = tmp5 + tmp6;
            tmp12 = tmp6 + tmp7;

            // z5 is shared by z2 and z4, so the odd rotation needs three multiplies instead of
            // four.
            float z5 = (tmp10 - tmp12) * 0.382683433f;
            float z2 = (0.541196100f * tmp10) + z5;
            float z4 = (1.306562965f * tmp12) + z5;
            float z3 = tmp11 * 0.707106781f;

            float z11 = tmp7 + z3;
            float z13 = tmp7 - z3;

            block[p + 5] = z13 + z2;
            block[p + 3] = z13 - z2;
            block[p + 1] = z11 + z4;
            block[p + 7] = z11 - z4;
        }

        for (int ctr = 0; ctr < DCTSize; ctr++)
        {
            // The column pass uses stride 8: block[ctr + 8k] is row k of column ctr, so ctr + 56
            // is the last row, paired with the first.
            float tmp0 = block[ctr] + block[ctr + 56];
            float tmp7 = block[ctr] - block[ctr + 56];
            float tmp1 = block[ctr + 8] + block[ctr + 48];
            float tmp6 = block[ctr + 8] - block[ctr + 48];
            float tmp2 = block[ctr + 16] + block[ctr + 40];
            float tmp5 = block[ctr + 16] - block[ctr + 40];
            float tmp3 = block[ctr + 24] + block[ctr + 32];
            float tmp4 = block[ctr + 24] - block[ctr + 32];

            float tmp10 = tmp0 + tmp3;
            float tmp13 = tmp0 - tmp3;
            float tmp11 = tmp1 + tmp2;
            float tmp12 = tmp1 - tmp2;

            block[ctr] = tmp10 + tmp11;
            block[ctr + 32] = tmp10 - tmp11;

            float z1 = (tmp12 + tmp13) * 0.707106781f;
            block[ctr + 16] = tmp13 + z1;
            block[ctr + 48] = tmp13 - z1;

            tmp10 = tmp4 + tmp5;
            tmp11 = tmp5 + tmp6;
            tmp12 = tmp6 + tmp7;

            float z5 = (tmp10 - tmp12) * 0.382683433f;
            float z2 = (0.541196100f * tmp10) + z5;
            float z4 = (1.306562965f * tmp12) + z5;
            float z3 = tmp11 * 0.707106781f;

            float z11 = tmp7 + z3;
            float z13 = tmp7 - z3;

            block[ctr + 40] = z13 + z2;
            block[ctr + 24] = z13 - z2;
            block[ctr + 8] = z11 + z4;
            block[ctr + 56] = z11 - z4;
        }
    }

    private const int DCTSize = 8;
}
