/*
 * Runs the AV1 inverse one-dimensional DCT (4 to 64 points) and ADST (8 and 16 points) in place on
 * the first 2^n entries of a caller's span. Dct first reorders its inputs by bit reversal, then
 * applies a fixed sequence of rotation steps B and sum/difference steps H; each stage is gated by
 * n, so smaller sizes run only the stages whose indices fit. The ADSTs wrap their own B/H
 * sequences between an input and an output permutation. Every H clamps its results to the caller's
 * min and max, and every B rounds away 12 fractional bits, so the same span carries intermediate
 * values between stages.
 */
using System.Runtime.CompilerServices;
using static Bit.Braretor.BraretorAv1Tables;

namespace Bit.Braretor;

/// <summary>
/// The 1D inverse DCT (4 to 64 points) and ADST (8 and 16 points) of the AV1 specification
/// (sections 7.13.2.2 to 7.13.2.8), in place over T, built from its butterfly steps B and H.
/// </summary>
internal static class BraretorAv1InverseTransforms
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Clamp(int v, int lo, int hi)
    {
        return v < lo ? lo : (v > hi ? hi : v);
    }

    private static int Cos128(int angle)
    {
        // Angles are in 1/256 of a turn, so masking with 255 wraps any angle, negative ones
        // included, into one turn; for example, -64 becomes 192.
        int a = angle & 255;
        // The lookup covers only the first quarter turn (0 to 64), and the other quadrants come
        // from cosine symmetry; for example, angle 100 gives -Cos128Lookup[28].
        if (a <= 64) return Cos128Lookup[a];
        if (a <= 128) return -Cos128Lookup[128 - a];
        if (a <= 192) return -Cos128Lookup[a - 128];
        return Cos128Lookup[256 - a];
    }

    /// <summary>
    /// A quarter turn is 64 units, and sin(x) = cos(x - quarter turn).
    /// </summary>
    private static int Sin128(int angle) => Cos128(angle - 64);

    /// <summary>Butterfly rotation by angle (in 1/256 turns), with the two outputs exchanged when flip is set.</summary>
    private static void B(Span<int> t, int a, int b, int angle, bool flip)
    {
        // The products are formed in long, so an int coefficient times a table value cannot
        // overflow before the shift.
        long x = (long)t[a] * Cos128(angle) - (long)t[b] * Sin128(angle);
        long y = (long)t[a] * Sin128(angle) + (long)t[b] * Cos128(angle);
        // Adding 2048 before the shift by 12 rounds to nearest instead of truncating toward
        // negative infinity.
        int ra = (int)((x + 2048) >> 12), rb = (int)((y + 2048) >> 12);
        if (flip) (ra, rb) = (rb, ra);
        t[a] = ra;
        t[b] = rb;
    }

    /// <summary>Hadamard step: sum into a and difference into b (indices exchanged when flip is set).</summary>
    private static void H(Span<int> t, int a, int b, bool flip, int min, int max)
    {
        // With flip set, the sum goes to b and the difference goes to a, reversing the subtraction
        // order.
        if (flip) (a, b) = (b, a);
        int x = t[a], y = t[b];
        // The clamp keeps each intermediate within the range the caller chose for this pass.
        t[a] = Clamp(x + y, min, max);
        t[b] = Clamp(x - y, min, max);
    }

    private static int Brev(int numBits, int x)
    {
        int result = 0;
        // Bit i moves to bit numBits-1-i; for example, Brev(3, 1) = 4 and Brev(3, 6) = 3.
        for (int i = 0; i < numBits; i++)
            result |= ((x >> i) & 1) << (numBits - 1 - i);
        return result;
    }

    public static void Dct4(Span<int> t, int min, int max) => Dct(t, 2, min, max);

    public static void Dct8(Span<int> t, int min, int max) => Dct(t, 3, min, max);

    public static void Dct16(Span<int> t, int min, int max) => Dct(t, 4, min, max);

    public static void Dct32(Span<int> t, int min, int max) => Dct(t, 5, min, max);

    public static void Dct64(Span<int> t, int min, int max) => Dct(t, 6, min, max);

    /// <summary>Inverse DCT of 2^n points (section 7.13.2.3).</summary>
    private static void Dct(Span<int> t, int n, int min, int max)
    {
        int n0 = 1 << n;
        // 64 slots cover the largest size (n = 6), and the copy lets the permutation read the
        // original values while t is overwritten.
        Span<int> copy = stackalloc int[64];
        t[..n0].CopyTo(copy);
        // The bit-reversed load puts inputs in butterfly order; for n = 2 the order is 0, 2, 1, 3.
        for (int i = 0; i < n0; i++) t[i] = copy[Brev(n, i)];

        // The stages must run in this order because each one reads the values written by earlier
        // ones. Gating on n only drops the stages that touch indices at or beyond 2^n.
        if (n == 6) for (int i = 0; i < 16; i++) B(t, 32 + i, 63 - i, 63 - 4 * Brev(4, i), false);
        if (n >= 5) for (int i = 0; i < 8; i++) B(t, 16 + i, 31 - i, 6 + (Brev(3, 7 - i) << 3), false);
        if (n == 6) for (int i = 0; i < 16; i++) H(t, 32 + i * 2, 33 + i * 2, (i & 1) != 0, min, max);
        if (n >= 4) for (int i = 0; i < 4; i++) B(t, 8 + i, 15 - i, 12 + (Brev(2, 3 - i) << 4), false);
        if (n >= 5) for (int i = 0; i < 8; i++) H(t, 16 + 2 * i, 17 + 2 * i, (i & 1) != 0, min, max);
        if (n == 6) for (int i = 0; i < 4; i++) for (int j = 0; j < 2; j++) B(t, 62 - i * 4 - j, 33 + i * 4 + j, 60 - 16 * Brev(2, i) + 64 * j, true);
        if (n >= 3) for (int i = 0; i < 2; i++) B(t, 4 + i, 7 - i, 56 - 32 * i, false);
        if (n >= 4) for (int i = 0; i < 4; i++) H(t, 8 + 2 * i, 9 + 2 * i, (i & 1) != 0, min, max);
        if (n >= 5) for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) B(t, 30 - 4 * i - j, 17 + 4 * i + j, 24 + (j << 6) + ((1 - i) << 5), true);
        if (n == 6) for (int i = 0; i < 8; i++) for (int j = 0; j < 2; j++) H(t, 32 + i * 4 + j, 35 + i * 4 - j, (i & 1) != 0, min, max);
        // This stage and the H at 1088 run for every size, and together with the bit-reversed load
        // they form the whole 4-point DCT.
        for (int i = 0; i < 2; i++) B(t, 2 * i, 1 + 2 * i, 32 + 16 * i, i == 0);
        if (n >= 3) for (int i = 0; i < 2; i++) H(t, 4 + 2 * i, 5 + 2 * i, i != 0, min, max);
        if (n >= 4) for (int i = 0; i < 2; i++) B(t, 14 - i, 9 + i, 48 + 64 * i, true);
        if (n >= 5) for (int i = 0; i < 4; i++) for (int j = 0; j < 2; j++) H(t, 16 + 4 * i + j, 19 + 4 * i - j, (i & 1) != 0, min, max);
        if (n == 6) for (int i = 0; i < 2; i++) for (int j = 0; j < 4; j++) B(t, 61 - i * 8 - j, 34 + i * 8 + j, 56 - i * 32 + (j >> 1) * 64, true);
        for (int i = 0; i < 2; i++) H(t, i, 3 - i, false, min, max);
        if (n >= 3) B(t, 6, 5, 32, true);
        if (n >= 4) for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) H(t, 8 + 4 * i + j, 11 + 4 * i - j, i != 0, min, max);
        if (n >= 5) for (int i = 0; i < 4; i++) B(t, 29 - i, 18 + i, 48 + (i >> 1) * 64, true);
        if (n == 6) for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) H(t, 32 + 8 * i + j, 39 + 8 * i - j, (i & 1) != 0, min, max);
        if (n >= 3) for (int i = 0; i < 4; i++) H(t, i, 7 - i, false, min, max);
        if (n >= 4) for (int i = 0; i < 2; i++) B(t, 13 - i, 10 + i, 32, true);
        if (n >= 5) for (int i = 0; i < 2; i++) for (int j = 0; j < 4; j++) H(t, 16 + i * 8 + j, 23 + i * 8 - j, i != 0, min, max);
        if (n == 6) for (int i = 0; i < 8; i++) B(t, 59 - i, 36 + i, i < 4 ? 48 : 112, true);
        if (n >= 4) for (int i = 0; i < 8; i++) H(t, i, 15 - i, false, min, max);
        if (n >= 5) for (int i = 0; i < 4; i++) B(t, 27 - i, 20 + i, 32, true);
        if (n == 6)
        {
            for (int i = 0; i < 8; i++) H(t, 32 + i, 47 - i, false, min, max);
            for (int i = 0; i < 8; i++) H(t, 48 + i, 63 - i, true, min, max);
        }
        if (n >= 5) for (int i = 0; i < 16; i++) H(t, i, 31 - i, false, min, max);
        if (n == 6) for (int i = 0; i < 8; i++) B(t, 55 - i, 40 + i, 32, true);
        // The last stage combines the mirrored halves into the final outputs; for smaller n, the H
        // loop at 1088, 1093, 1097 or 1104 plays that role instead.
        if (n == 6) for (int i = 0; i < 32; i++) H(t, i, 63 - i, false, min, max);
    }

    /// <summary>Inverse ADST input permutation (section 7.13.2.4).</summary>
    private static void AdstInput(Span<int> t, int n)
    {
        int n0 = 1 << n;
        // 16 slots cover ADST16, the largest ADST here.
        Span<int> copy = stackalloc int[16];
        t[..n0].CopyTo(copy);
        // Odd positions take the preceding even input and even positions take the mirrored input;
        // for n = 3 the first four outputs come from inputs 7, 0, 5 and 2.
        for (int i = 0; i < n0; i++)
            t[i] = copy[(i & 1) != 0 ? i - 1 : n0 - i - 1];
    }

    /// <summary>Inverse ADST output permutation with the sign changes (section 7.13.2.5).</summary>
    private static void AdstOutput(Span<int> t, int n)
    {
        int n0 = 1 << n;
        Span<int> copy = stackalloc int[16];
        t[..n0].CopyTo(copy);
        for (int i = 0; i < n0; i++)
        {
            // These bits form a Gray-code mapping of i whose bit order is reversed when idx is
            // built.
            int a = (i >> 3) & 1, b = ((i >> 2) & 1) ^ ((i >> 3) & 1), c = ((i >> 1) & 1) ^ ((i >> 2) & 1), d = (i & 1) ^ ((i >> 1) & 1);
            // The shift by 4 - n keeps only the top n bits, so for n = 3 output 1 takes input 4
            // and output 2 takes input 6.
            int idx = ((d << 3) | (c << 2) | (b << 1) | a) >> (4 - n);
            // Odd outputs are negated.
            t[i] = (i & 1) != 0 ? -copy[idx] : copy[idx];
        }
    }

    /// <summary>Inverse ADST8 (section 7.13.2.7).</summary>
    public static void Adst8(Span<int> t, int min, int max)
    {
        // The stage order below is fixed, because each stage consumes the previous stage's values
        // in the permuted layout.
        AdstInput(t, 3);
        for (int i = 0; i < 4; i++) B(t, 2 * i, 1 + 2 * i, 60 - 16 * i, true);
        for (int i = 0; i < 4; i++) H(t, i, 4 + i, false, min, max);
        for (int i = 0; i < 2; i++) B(t, 4 + 3 * i, 5 + i, 48 - 32 * i, true);
        for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) H(t, i + 4 * j, 2 + i + 4 * j, false, min, max);
        for (int i = 0; i < 2; i++) B(t, 2 + 4 * i, 3 + 4 * i, 32, true);
        AdstOutput(t, 3);
    }

    /// <summary>Inverse ADST16 (section 7.13.2.8).</summary>
    public static void Adst16(Span<int> t, int min, int max)
    {
        // This follows the same pattern as Adst8 with one more stage level, and the rotation
        // angles step by 8 instead of 16.
        AdstInput(t, 4);
        for (int i = 0; i < 8; i++) B(t, 2 * i, 1 + 2 * i, 62 - 8 * i, true);
        for (int i = 0; i < 8; i++) H(t, i, 8 + i, false, min, max);
        for (int i = 0; i < 2; i++)
        {
            B(t, 8 + 2 * i, 9 + 2 * i, 56 - 32 * i, true);
            B(t, 13 + 2 * i, 12 + 2 * i, 8 + 32 * i, true);
        }
        for (int i = 0; i < 4; i++)
        {
            H(t, i, 4 + i, false, min, max);
            H(t, 8 + i, 12 + i, false, min, max);
        }
        for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) B(t, 4 + 8 * i + 3 * j, 5 + 8 * i + j, 48 - 32 * j, true);
        for (int i = 0; i < 2; i++) for (int j = 0; j < 4; j++) H(t, i + 4 * j, 2 + i + 4 * j, false, min, max);
        for (int i = 0; i < 4; i++) B(t, 2 + 4 * i, 3 + 4 * i, 32, true);
        AdstOutput(t, 4);
    }
}
