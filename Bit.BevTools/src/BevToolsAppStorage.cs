using System.Text.Json;

namespace Bit.BevTools;

/// <summary>An HTTP cache belonging to this origin.</summary>
public sealed class BevToolsCacheInfo
{
    public string Name { get; set; } = "";
    public int Entries { get; set; }
}

/// <summary>The browser's own storage for this page, as the panel reads it.</summary>
public sealed class BevToolsAppStorage
{
    public BevToolsIndexedDbInfo[] IndexedDb { get; set; }
    public BevToolsCacheInfo[] Caches { get; set; }
    public BevToolsServiceWorkerInfo[] ServiceWorkers { get; set; }
    public string? Controller { get; set; }
    /// <summary>
    /// Null means no usage figure was given, which is different from zero bytes.
    /// </summary>
    public double? UsageBytes { get; set; }
    public double? QuotaBytes { get; set; }
    public Dictionary<string, double>? UsageDetails { get; set; }
    public bool? Persisted { get; set; }
    /// <summary>
    /// Cookies and errors start empty, so a report without them yields empty arrays rather than
    /// null.
    /// </summary>
    public BevToolsCookieInfo[] Cookies { get; set; } = [];
    public string[] Errors { get; set; } = [];
}
