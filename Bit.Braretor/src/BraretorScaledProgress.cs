namespace Bit.Braretor;

/// <summary>Maps a 0..1 progress onto the slice [offset, offset + scale] of another progress.</summary>
public sealed class BraretorScaledProgress(IProgress<double>? inner, double offset, double scale) : IProgress<double>
{
    public void Report(double value) => inner?.Report(offset + Math.Clamp(value, 0d, 1d) * scale);
}
