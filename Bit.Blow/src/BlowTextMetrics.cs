namespace Bit.Blow;

/// <summary>
/// Estimates the width of text in a proportional sans-serif font without a browser: each
/// character counts as a fraction of the font size by its rough shape.
/// </summary>
internal static class BlowTextMetrics
{
    public static double EstimateWidth(string? text, double fontSize)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var em = 0d;
        foreach (var ch in text)
        {
            em += ch switch
            {
                'i' or 'l' or 'j' or 'I' or '.' or ',' or ':' or ';' or '\'' or '|' or '!' => 0.28,
                ' ' or 't' or 'f' or 'r' or '(' or ')' or '[' or ']' or '-' => 0.34,
                'm' or 'w' or 'M' or 'W' or '@' => 0.85,
                >= 'A' and <= 'Z' => 0.66,
                >= '0' and <= '9' => 0.56,
                _ when char.IsAscii(ch) => 0.52,
                // Wide scripts (CJK and the like) take about a full em.
                _ => 1.0,
            };
        }
        return em * fontSize;
    }
}
