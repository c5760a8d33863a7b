namespace Bit.BevTools;

/// <summary>
/// What the browser bridge (bit-bevtools.js) last reported about the page: health, storage, accessibility,
/// sockets and responsiveness. Null values were not reported (the bridge is not attached, or the browser
/// lacks the API).
/// </summary>
public sealed class BevToolsBrowserState
{
    public bool BridgeAttached { get; set; }

    public string? BridgeError { get; set; }

    /// <summary>The id of the page the bridge reports from; accessibility findings of another page are not matched to components.</summary>
    public string? TargetId { get; set; }

    public bool? Online { get; set; }

    public string? Visibility { get; set; }

    public string? UserAgent { get; set; }

    public double? JsHeapUsedMb { get; set; }

    public double? JsHeapLimitMb { get; set; }

    public double? NavigationLoadMs { get; set; }

    public double? DomContentLoadedMs { get; set; }

    public int? ResourceCount { get; set; }

    /// <summary>The Blazor reconnect state the page last showed ("show", "hide", "failed", …).</summary>
    public string? ReconnectState { get; set; }

    public int ReconnectCount { get; set; }

    public int JsErrorCount { get; set; }

    /// <summary>Calls from JS into .NET the bridge counted.</summary>
    public int JsToDotNetCalls { get; set; }

    /// <summary>Of those, the ones counted past the list the bridge keeps.</summary>
    public int JsToDotNetUnlisted { get; set; }

    public int EnhancedNavigations { get; set; }

    public int ResourceLoadErrors { get; set; }

    public int CspViolations { get; set; }

    public BevToolsResponsiveness Responsiveness { get; } = new();

    public IReadOnlyList<BevToolsSocketStats> Sockets { get; set; } = [];

    public DateTimeOffset? SocketsReportedAt { get; set; }

    public IReadOnlyList<BevToolsA11yFinding>? Accessibility { get; set; }

    public DateTimeOffset? AccessibilityCheckedAt { get; set; }

    public string? AccessibilityError { get; set; }

    public bool StorageReading { get; set; }

    public DateTimeOffset? StorageReadAt { get; set; }

    public string? StorageError { get; set; }

    public IReadOnlyList<BevToolsStorageEntry>? LocalStorage { get; set; }

    public IReadOnlyList<BevToolsStorageEntry>? SessionStorage { get; set; }

    public BevToolsAppStorage? AppStorage { get; set; }

    /// <summary>Takes one read of the page's health APIs.</summary>
    public void Apply(BevToolsBrowserSnapshot snapshot)
    {
        Online = snapshot.Online ?? Online;
        Visibility = snapshot.Visibility ?? Visibility;
        UserAgent = snapshot.UserAgent ?? UserAgent;
        JsHeapUsedMb = snapshot.JsHeapUsedMb ?? JsHeapUsedMb;
        JsHeapLimitMb = snapshot.JsHeapLimitMb ?? JsHeapLimitMb;
        NavigationLoadMs = snapshot.NavigationLoadMs ?? NavigationLoadMs;
        DomContentLoadedMs = snapshot.DomContentLoadedMs ?? DomContentLoadedMs;
        ResourceCount = snapshot.ResourceCount ?? ResourceCount;
        TargetId = snapshot.TargetId ?? TargetId;
        if (snapshot.Responsiveness is { } support)
            Responsiveness.Support = support;
    }
}
