using Bit.Belemetry;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// The visitor's choice about the optional telemetry categories. What is needed to diagnose
/// errors is on by default; the categories below are asked for and stay off until accepted.
/// </summary>
public class ConsentService(IStorageService storageService, IBelemetryConsent belemetryConsent)
{
    private const string ConsentKey = "consent";

    /// <summary>
    /// The categories the banner and the privacy settings ask about.
    /// </summary>
    public static BelemetryFeatures[] AskableCategories { get; } = [BelemetryFeatures.Analytics, BelemetryFeatures.Monitoring];

    /// <summary>
    /// The features that need no choice.
    /// </summary>
    public static BelemetryFeatures Default => BelemetryFeatures.ModificationHistoryAndDiagnosticInformationPack;

    public async Task<bool> IsPending() => await storageService.GetItem(ConsentKey) is null;

    /// <summary>
    /// The categories accepted, or null while no choice was made.
    /// </summary>
    public async Task<BelemetryFeatures?> GetAccepted()
    {
        return Enum.TryParse<BelemetryFeatures>(await storageService.GetItem(ConsentKey), out var accepted) ? accepted : null;
    }

    public async Task SetAll(bool accepted)
    {
        var features = accepted ? AskableCategories.Aggregate(BelemetryFeatures.None, (all, one) => all | one) : BelemetryFeatures.None;
        await storageService.SetItem(ConsentKey, features.ToString());
        await belemetryConsent.SetAsync(Default | features);
    }
}
