using System.Text;

namespace Bit.Belemetry;

/// <summary>
/// The <c>userinfo</c> part of a URL — the username and password Basic authentication rides
/// through. A URL's authority is everything of it before the path, the query or the fragment.
/// </summary>
internal static class BelemetryUserInfo
{
    private static readonly char[] AuthorityTerminators = ['/', '?', '#'];

    public static bool Has(Uri? uri) => uri is { IsAbsoluteUri: true, UserInfo.Length: > 0 };

    // An absolute URL rebuilt without its username and password.
    public static Uri Remove(Uri uri) => !Has(uri)
        ? uri
        : new UriBuilder(uri) { UserName = "", Password = "" }.Uri;

    public static string Remove(string url)
    {
        // A cheap pre-check: a string without '@' carries no userinfo.
        if (!url.Contains('@', StringComparison.Ordinal))
        {
            return url;
        }

        // Text that isn't an absolute URL is masked authority by authority.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            ? Has(uri) ? Remove(uri).ToString() : url
            : RemoveFromText(url);
    }

    // Removes the userinfo of every authority in the text — a leading '//' and each one after '://'.
    public static string RemoveFromText(string text)
    {
        if (!text.Contains('@', StringComparison.Ordinal))
        {
            return text;
        }

        StringBuilder? masked = null;
        int copied = 0;

        // Scanning starts at a leading "//" or the first "://"; each later "://" begins another
        // authority.
        for (int authority = text.StartsWith("//", StringComparison.Ordinal)
                ? 2 : AuthorityAfter(text, 0);
             authority >= 0;
             authority = AuthorityAfter(text, authority))
        {
            int end = text.IndexOfAny(AuthorityTerminators, authority);
            if (end < 0)
            {
                end = text.Length;
            }

            // The last '@' in the authority is the delimiter; anything before it is userinfo.
            int delimiter = text.AsSpan(authority, end - authority).LastIndexOf('@');
            if (delimiter >= 0)
            {
                (masked ??= new StringBuilder(text.Length)).Append(text, copied, authority - copied);
                copied = authority + delimiter + 1;
            }
        }

        // Text with no userinfo is returned as the same instance, with no copy.
        return masked is null ? text : masked.Append(text, copied, text.Length - copied).ToString();
    }

    // The start of the authority after the next '://' in the text, or -1.
    private static int AuthorityAfter(string text, int from)
    {
        int delimiter = text.IndexOf("://", from, StringComparison.Ordinal);
        return delimiter < 0 ? -1 : delimiter + 3;
    }
}
