using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Bit.Bonboarding;

/// <summary>
/// Keeps records in the browser's local (or session) storage as JSON, under
/// <see cref="BonboardingOptions.StorageKeyPrefix"/> + tour id, and reports records changed by other
/// tabs.
/// </summary>
internal sealed class BonboardingBrowserStore(
    IBonboardingInterop interop,
    IOptions<BonboardingOptions> options,
    ILogger<BonboardingBrowserStore> logger,
    IServiceProvider services) : IBonboardingStore, IBonboardingStoreEvents
{
    private readonly BonboardingOptions _options = options.Value;
    private bool _watching;

    public event EventHandler<BonboardingStoreChangedEventArgs>? Changed;

    private string Prefix => _options.StorageKeyPrefix ?? string.Empty;

    private async ValueTask<string> KeyPrefixAsync(CancellationToken cancellationToken) =>
        _options.StorageScope is { } scope ? Prefix + await scope(services, cancellationToken) + ":" : Prefix;

    public async ValueTask<BonboardingRecord?> GetAsync(string tourId, CancellationToken cancellationToken = default)
    {
        var prefix = await KeyPrefixAsync(cancellationToken);
        await WatchAsync(prefix, cancellationToken);

        var json = await interop.GetStorageAsync(prefix + tourId, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize(json, BonboardingJsonContext.Default.BonboardingRecord);
        }
        catch (JsonException exception)
        {
            // A record that cannot be read is treated as none, so the tour shows as to a new visitor.
            logger.LogWarning(exception, "The stored record of tour {TourId} is not valid JSON; it is ignored.", tourId);
            return null;
        }
    }

    public async ValueTask SetAsync(BonboardingRecord record, CancellationToken cancellationToken = default)
    {
        var prefix = await KeyPrefixAsync(cancellationToken);
        await interop.SetStorageAsync(prefix + record.TourId,
            JsonSerializer.Serialize(record, BonboardingJsonContext.Default.BonboardingRecord), cancellationToken);
    }

    /// <summary>Starts listening for changes made in other tabs, once.</summary>
    private async ValueTask WatchAsync(string prefix, CancellationToken cancellationToken)
    {
        if (_watching)
        {
            return;
        }

        _watching = true;
        await interop.WatchStorageAsync(prefix, key =>
        {
            Changed?.Invoke(this, new BonboardingStoreChangedEventArgs(key?[prefix.Length..]));
            return ValueTask.CompletedTask;
        }, cancellationToken);
    }
}
