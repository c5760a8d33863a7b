/*
 * Formats numbers, pixel and millisecond lengths, class lists and theme names as CSS text with the
 * invariant culture, so a decimal comma never reaches a style.
 */
using System.Globalization;

namespace Bit.Bonboarding;

/// <summary>Formats CSS values the same way in every culture.</summary>
internal static class BonboardingCss
{
    /// <summary>
    /// Rounds to three decimals and drops trailing zeros: 12.34567 gives "12.346" and 2.0 gives
    /// "2".
    /// </summary>
    public static string Number(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

    public static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);

    public static string Px(double value) => Number(value) + "px";

    public static string Ms(TimeSpan value) => Number(value.TotalMilliseconds) + "ms";

    /// <summary>Joins the non-blank classes with single spaces.</summary>
    public static string Classes(IEnumerable<string?> classes) =>
        string.Join(' ', classes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!.Trim()));

    /// <summary>
    /// Any theme but Light or Dark, null included, reads as "system".
    /// </summary>
    public static string Theme(BonboardingTheme? theme) => theme switch
    {
        BonboardingTheme.Light => "light",
        BonboardingTheme.Dark => "dark",
        _ => "system"
    };
}
