/*
 * Declares the browser-side operations that tour sessions and tour storage use. Most calls are
 * keyed by a session id string, and several come in pairs: AttachAsync and DetachAsync,
 * ActivateStepAsync and DeactivateStepAsync, CaptureFocusAsync and RestoreFocusAsync. A separate
 * group reads, writes, removes, lists and watches storage keys, and beacons are attached and
 * detached by their own id.
 */
using Microsoft.AspNetCore.Components;

namespace Bit.Bonboarding;

/// <summary>
/// The browser side of tour sessions and browser storage.
/// </summary>
internal interface IBonboardingInterop
{
    bool IsAvailable { get; }
    ValueTask<BonboardingBrowserEnvironment> InitializeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The callbacks are bound to a session id, and that same id is what the other session-scoped
    /// calls take.
    /// </summary>
    ValueTask AttachAsync(string sessionId, IBonboardingInteropCallbacks callbacks, CancellationToken cancellationToken = default);
    ValueTask DetachAsync(string sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the whole activation and returns the target's geometry, while MeasureAsync reads
    /// geometry again from the session id alone.
    /// </summary>
    ValueTask<BonboardingStepGeometry> ActivateStepAsync(BonboardingStepActivation activation, CancellationToken cancellationToken = default);
    ValueTask DeactivateStepAsync(string sessionId, CancellationToken cancellationToken = default);
    ValueTask<BonboardingStepGeometry> MeasureAsync(string sessionId, CancellationToken cancellationToken = default);
    ValueTask SetPopoverAsync(string sessionId, ElementReference? popover, bool trapFocus, CancellationToken cancellationToken = default);
    ValueTask CaptureFocusAsync(string sessionId, CancellationToken cancellationToken = default);
    ValueTask RestoreFocusAsync(string sessionId, CancellationToken cancellationToken = default);
    ValueTask FocusPopoverAsync(string sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The watch is by key prefix, the same kind of prefix that ListStorageKeysAsync filters on.
    /// </summary>
    ValueTask WatchStorageAsync(string prefix, Func<string, ValueTask> onChanged, CancellationToken cancellationToken = default);
    ValueTask<string?> GetStorageAsync(string key, CancellationToken cancellationToken = default);
    ValueTask SetStorageAsync(string key, string value, CancellationToken cancellationToken = default);
    ValueTask RemoveStorageAsync(string key, CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<string>> ListStorageKeysAsync(string prefix, CancellationToken cancellationToken = default);
    /// <summary>
    /// Beacons are keyed by a beacon id rather than a session id, so DetachBeaconAsync needs only
    /// that id.
    /// </summary>
    ValueTask AttachBeaconAsync(BonboardingBeaconActivation activation, ElementReference beacon, CancellationToken cancellationToken = default);
    ValueTask DetachBeaconAsync(string beaconId, CancellationToken cancellationToken = default);
    ValueTask FocusTargetAsync(BonboardingTargetDescriptor target, CancellationToken cancellationToken = default);
}
