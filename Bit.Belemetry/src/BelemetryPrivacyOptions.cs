using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// Configures default privacy filtering and URL sanitization.
/// </summary>
public sealed class BelemetryPrivacyOptions
{
    /// <summary>
    /// The default is false, so navigator.userAgent is not collected unless this is turned on.
    /// </summary>
    private bool collectUserAgent;
    /// <summary>Gets query-string parameter names whose remote values are hashed.</summary>
    public List<string> RedactQueryParameters { get; } = new();

    /// <summary>Gets or sets whether the whole query string is removed. By default values are redacted, not dropped.</summary>
    public bool StripQueryString { get; set; }

    /// <summary>Gets or sets whether URL fragments are removed from captured navigation and resource URLs.</summary>
    public bool StripFragment { get; set; }

    /// <summary>
    /// Gets or sets whether email-address and bearer-credential scrubbing runs
    /// over exported string attributes. Default <c>false</c>.
    /// </summary>
    public bool ScrubPatterns { get; set; }

    /// <summary>
    /// Gets whether the browser collects <c>navigator.userAgent</c>.
    /// </summary>
    public bool CollectUserAgent { get => collectUserAgent; set => collectUserAgent = value; }

    /// <summary>Gets semantic-convention attributes removed before output.</summary>
    public List<string> BlockedAttributes { get; } = new();

    /// <summary>
    /// Gets attribute names whose string values are replaced with opaque tokens.
    /// </summary>
    public List<string> RedactedAttributes { get; } = new();
}
