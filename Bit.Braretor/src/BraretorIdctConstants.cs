/*
 * Holds the fixed-point multipliers and shift amounts used by BraretorIdct. Each multiplier is its
 * real value times 8192, rounded; for example, 0.541196100 * 8192 is about 4433.4, stored as 4433.
 */
namespace Bit.Braretor;

internal static partial class BraretorIdct
{
    // Fixed-point constants used by the integer IDCT, scaled by 2^13.
    private const int FIX_0_298631336 = 2446;   // FIX(0.298631336)
    private const int FIX_0_390180644 = 3196;   // FIX(0.390180644)
    private const int FIX_0_541196100 = 4433;   // FIX(0.541196100)
    private const int FIX_0_765366865 = 6270;   // FIX(0.765366865)
    private const int FIX_0_899976223 = 7373;   // FIX(0.899976223)
    private const int FIX_1_175875602 = 9633;   // FIX(1.175875602)
    private const int FIX_1_501321110 = 12299;  // FIX(1.501321110)
    private const int FIX_1_847759065 = 15137;  // FIX(1.847759065)
    private const int FIX_1_961570560 = 16069;  // FIX(1.961570560)
    private const int FIX_2_053119869 = 16819;  // FIX(2.053119869)
    private const int FIX_2_562915447 = 20995;  // FIX(2.562915447)
    private const int FIX_3_072711026 = 25172;  // FIX(3.072711026)

    private const int ConstBits = 13;
    private const int Pass1Bits = 2;

    /// <summary>
    /// The pass-1 descale is 11 bits with a rounding addend of 1024.
    /// </summary>
    private const int ConstShiftPass1 = ConstBits - Pass1Bits;
    private const int ConstRoundPass1 = 1 << (ConstShiftPass1 - 1);

    /// <summary>
    /// The extra 3 bits remove the factor of 8 carried by the two-dimensional transform, giving an
    /// 18-bit descale with a rounding addend of 131072.
    /// </summary>
    private const int ConstShiftPass2 = ConstBits + Pass1Bits + 3;
    private const int ConstRoundPass2 = 1 << (ConstShiftPass2 - 1);

    private const int DCTSize = 8;
    /// <summary>
    /// CenterJump is added after the transform to move the signed samples into the unsigned 0-255
    /// range.
    /// </summary>
    private const int CenterJump = 128;
}
