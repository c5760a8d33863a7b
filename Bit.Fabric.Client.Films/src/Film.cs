namespace Bit.Fabric.Client.Films.Components;

/// <summary>
/// Abstract base for a part of the app home film.
/// Each part is a record of what happens at a particular moment;
/// Ends is when it is done.
/// </summary>
public abstract record AppHomeFilmPart
{
    /// <summary>
    /// Start time of the part; every Ends override is measured from it, so Ends is never earlier
    /// than At unless a Tap earlier than At is ignored by Math.Max. A part that sets none starts
    /// with its scene, at zero.
    /// </summary>
    public double At { get; init; }

    /// <summary>When this part is done. Defaults to when it starts.</summary>
    public virtual double Ends => At;
}

/// <summary>Abstract base for an overlay part of the film.</summary>
public abstract record AppHomeFilmOverlay : AppHomeFilmPart;

/// <summary>A step card.</summary>
public sealed record FilmStep(string Text) : AppHomeFilmPart;

/// <summary>A title typing into a field.</summary>
public sealed record FilmTitle(string Text) : AppHomeFilmPart;

/// <summary>A text typing into a field.</summary>
public sealed record FilmText(string Text) : AppHomeFilmPart;

/// <summary>
/// An app bar scene: a title, optionally a person and a name;
/// Tap is when it is tapped afterwards.
/// </summary>
public sealed record FilmAppBar(
    string Title,
    AppHomePerson? Person = default,
    string? Name = default,
    double? Tap = default) : AppHomeFilmPart
{
    /// <summary>When the scene is done: when it starts or, if later, when it is tapped.</summary>
    public override double Ends => Math.Max(At, Tap ?? 0);
}

/// <summary>A field with a value and an optional label.</summary>
public sealed record FilmField(string Value, string? Label = null, bool Typing = false) : AppHomeFilmPart
{
    /// <summary>When the field's value has typed into it.</summary>
    public override double Ends => At + (Typing ? 1.8 : 0);
}

/// <summary>A button, optionally tapped at a later moment.</summary>
public sealed record FilmButton
    (string Text, double? Tap = default, AppHomeTone Tone = AppHomeTone.Accent, bool Outline = false) : AppHomeFilmPart
{
    /// <summary>When the button is done: when it starts or, if later, when it is tapped.</summary>
    public override double Ends => Math.Max(At, Tap ?? 0);
}

/// <summary>A code being typed digit by digit.</summary>
public sealed record FilmCode(string Digits, bool Fill = true) : AppHomeFilmPart
{
    /// <summary>When the code has been typed; at once unless Fill.</summary>
    public override double Ends => At + (Fill ? 0.2 + Digits.Length * 0.12 : 0);
}

/// <summary>A note in the given tone.</summary>
public sealed record FilmNote(string Text, AppHomeTone Tone = AppHomeTone.Good) : AppHomeFilmPart;
