namespace Bit.Braretor;

/// <summary>How <see cref="BraretorSmartCropOperation"/> scores candidate windows.</summary>
public sealed record BraretorSmartCropOptions
{
    public static BraretorSmartCropOptions Default { get; } = new();

    /// <summary>The longest side of the downscaled copy the analysis runs on.</summary>
    public int AnalysisSize { get; init; } = 256;

    /// <summary>Weight of edges and texture.</summary>
    public double DetailWeight { get; init; } = 0.2;

    /// <summary>Weight of colourfulness.</summary>
    public double SaturationWeight { get; init; } = 0.1;

    /// <summary>Weight of skin-like tones.</summary>
    public double SkinWeight { get; init; } = 1.8;

    /// <summary>Weight favouring interest near the window's thirds rather than at its rim.</summary>
    public double CompositionWeight { get; init; } = 0.5;

    /// <summary>How much interest cut by the window's edge costs.</summary>
    public double EdgePenalty { get; init; } = 0.5;

    /// <summary>Candidate positions tried along the free axis.</summary>
    public int SearchSteps { get; init; } = 16;
}
