namespace Bit.Belemetry;

/// <summary>
/// Sentry's DSN as its envelope endpoint: a Sentry-server-side crash report speaks Sentry's own
/// protocol (an event envelope authenticated by the project's public key), not Belemetry's, so the
/// sink is pointed at the project's Sentry instance. A DSN with no path segment before the project id
/// still parses: the segment is simply empty.
/// </summary>
internal sealed class BelemetrySentryDsn
{
    private readonly string _publicKey;
    private readonly string _projectId;

    private BelemetrySentryDsn(string publicKey, string projectId, string envelopeEndpoint, string publicDsn)
    {
        _publicKey = publicKey;
        _projectId = projectId;
        EnvelopeEndpoint = envelopeEndpoint;
        // The key travels in the query string and is escaped there; the protocol version is fixed
        // at 7.
        EnvelopeUrl = envelopeEndpoint + "?sentry_key=" + Uri.EscapeDataString(publicKey) + "&sentry_version=7";
        PublicDsn = publicDsn;
    }

    public string EnvelopeEndpoint { get; }

    public string EnvelopeUrl { get; }

    /// <summary>The project's public DSN (secret segment dropped).</summary>
    public string PublicDsn { get; }

    public static BelemetrySentryDsn Parse(string dsn)
    {
        if (!Uri.TryCreate(dsn?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new FormatException("A Sentry DSN is an absolute http(s) URL.");
        }

        // User info is "public:secret" or just "public". Only the part before the first colon is
        // kept, and the secret goes nowhere.
        var userInfo = Uri.UnescapeDataString(uri.UserInfo);
        var separator = userInfo.IndexOf(':', StringComparison.Ordinal);
        var publicKey = separator < 0 ? userInfo : userInfo[..separator];
        if (publicKey.Length == 0)
        {
            throw new FormatException("A Sentry DSN carries the project's public key as its user name.");
        }

        // A trailing slash is ignored, so ".../42/" and ".../42" give the same project id. A path
        // with no segments leaves an empty id and throws.
        var path = uri.AbsolutePath.TrimEnd('/');
        var segment = path.LastIndexOf('/');
        var projectId = Uri.UnescapeDataString(path[(segment + 1)..]);
        if (projectId.Length == 0)
        {
            throw new FormatException("A Sentry DSN ends with the project id.");
        }

        // The origin omits the user info, so the key never appears in the endpoint's authority.
        var origin = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
        var suffix = path[..Math.Max(0, segment)];
        var escaped = Uri.EscapeDataString(projectId);
        var envelope = $"{origin}{suffix}/api/{escaped}/envelope/";
        // Authority keeps a non-default port, so the rebuilt DSN points at the same server.
        var publicDsn = $"{uri.Scheme}://{Uri.EscapeDataString(publicKey)}@{uri.Authority}{suffix}/{escaped}";
        return new BelemetrySentryDsn(publicKey, projectId, envelope, publicDsn);
    }
}
