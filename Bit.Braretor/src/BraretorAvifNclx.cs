namespace Bit.Braretor;

/// <summary>
/// The ITU-T H.273 code points the colour information box carries with an
/// <c>nclx</c> profile.
/// </summary>
internal readonly record struct BraretorAvifNclx(
    int ColorPrimaries, int TransferCharacteristics, int MatrixCoefficients, bool FullRange);
