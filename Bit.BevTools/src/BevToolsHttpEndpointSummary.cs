namespace Bit.BevTools;

internal sealed record BevToolsHttpEndpointSummary(
    string Endpoint, int Requests, int Failed, int Cancelled, int Pending,
    double? P50Ms, double? P95Ms, double? MaxMs, long? ResponseBytes,
    DateTimeOffset LastAt, int? LastStatus, int DistinctUrls)
{
    /// <summary>Up to five most frequent calling components of this endpoint; requests without a caller are left out.</summary>
    public IReadOnlyList<(string Component, int Calls)> Callers { get; init; } = [];

    /// <summary>
    /// Counts every distinct caller, including those beyond the five kept in Callers.
    /// </summary>
    public int CallerCount { get; init; }
}
