namespace Bit.Fabric.Client.Films.Components;

/// <summary>A tap-able row on a purpose-built home: a to-do row, an account &amp; billing row, and so on.</summary>
public sealed record FilmChoice(string Text, string? Sub = null, AppHomeMark Mark = AppHomeMark.None, double? Tap = null) : AppHomeFilmPart
{
    /// <summary>The part runs at least until its tap.</summary>
    public override double Ends => System.Math.Max(At, Tap.GetValueOrDefault());
}

/// <summary>A detailed, plain-tone row with a left icon and a trailing amount: a report row, a budget row.</summary>
/// <remarks>When <par>Person</par> is set, its avatar disc takes the place of the icon.</remarks>
public sealed record FilmRow(string Icon, string Text, string? Sub = null, string? End = null, AppHomeMark Mark = AppHomeMark.None, AppHomeTone EndTone = AppHomeTone.Neutral) : AppHomeFilmPart
{
    /// <summary>The avatar to draw in place of the icon.</summary>
    public AppHomePerson? Person { get; init; }

    /// <summary>The tap to open the row, when the row has one.</summary>
    public double? Tap { get; init; }

    /// <summary>The part runs at least until its tap.</summary>
    public override double Ends => System.Math.Max(At, Tap.GetValueOrDefault());
}

/// <summary>A chat message bubble.</summary>
public sealed record FilmBubble(string Text, bool Mine = false) : AppHomeFilmPart;

/// <summary>A center-aligned confirmation line set apart from the rest of the screen: a sign-up finish or a "booked" note.</summary>
public sealed record FilmDone(string Text, AppHomeTone Tone = AppHomeTone.Good, string? Sub = null) : AppHomeFilmPart;

/// <summary>A small bar chart of <par>Values</par>.</summary>
public sealed record FilmBars(params int[] Values) : AppHomeFilmPart;

/// <summary>A bold number with a small label under it: "12 tasks" under "done today".</summary>
public sealed record FilmStat(string Number, string Label) : AppHomeFilmPart;

/// <summary>A score dial.</summary>
public sealed record FilmScore(int Value, string Label) : AppHomeFilmPart;

/// <summary>A strip of value picks; only <par>Picked</par> is on.</summary>
public sealed record FilmChips(string[] Items, int Picked = -1) : AppHomeFilmPart;
