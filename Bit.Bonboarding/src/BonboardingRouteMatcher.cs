using System;

namespace Bit.Bonboarding;

/// <summary>Matches a tour's ActivateOnRoute pattern against an app-relative path.</summary>
public static class BonboardingRouteMatcher
{
    /// <summary>True when the pattern is empty, equal to the path ignoring case, or - when the pattern ends with '*' - a prefix of it.</summary>
    public static bool Matches(string? pattern, string relativePath)
    {
        // A tour with no pattern matches every path.
        if (string.IsNullOrEmpty(pattern)) return true;

        var path = Normalize(relativePath);

        // Only a trailing '*' is a wildcard; one anywhere else is matched literally.
        if (pattern!.EndsWith('*'))
        {
            var prefix = Normalize(pattern[..^1]);
            return prefix.Length == 0
                || path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }

        // Both sides are normalized, so "/Home/" and "home?x=1" are equal.
        return path.Equals(Normalize(pattern), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Normalization: no leading/trailing slash, query and fragment stripped.</summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;

        var value = path!;
        // The fragment is cut before the query, since a '?' inside a fragment is not a query.
        var fragment = value.IndexOf('#');   if (fragment >= 0) value = value[..fragment];
        var query = value.IndexOf('?');      if (query >= 0) value = value[..query];

        // Only slashes at the ends are trimmed; inner doubled slashes stay.
        return value.Trim('/');
    }
}
