/*
 * Immutable records describe film scenes: most derive from AppHomeFilmPart, while FilmEvent and
 * FilmFrame are items held in the arrays of FilmCalendar and FilmFrames. The picture, calendar and
 * frames scenes override Ends to work out their finish time from At and their own timings.
 */
using System;
using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Films.Components;

public sealed record FilmPicture(AppHomePicture Kind, string? Label = null)
    : AppHomeFilmPart
{
    public AppHomePerson Person { get; init; }

    /// <summary>
    /// The scene always lasts 1.5 after At; At 2 gives 3.5.
    /// </summary>
    public override double Ends => At + 1.5;
}

public sealed record FilmGrid(string[] Columns, string[][] Rows, string Pager, int Sorted = -1)
    : AppHomeFilmPart;

public sealed record FilmEvent(int Day, string Text, AppHomeTone Tone = AppHomeTone.Accent);

public sealed record FilmCalendar(string Month, FilmEvent[] Events, int Moving = -1, int MovesTo = 0,
    double MoveAt = 1.0) : AppHomeFilmPart
{
    /// <summary>
    /// With no event moving (Moving below zero) the scene ends at At; otherwise it ends 1.2 after
    /// MoveAt, or at At if that is later.
    /// </summary>
    public override double Ends => Moving >= 0 ? Math.Max(At, MoveAt + 1.200) : At;
}

public sealed record FilmTools(string[] Icons, int Picked = -1, int More = 3)
    : AppHomeFilmPart;

public sealed record FilmLogos(string Text)
    : AppHomeFilmPart;

public sealed record FilmFrame(AppHomeDevice Device, string Label)
{
    public bool? Dark { get; init; }
    public bool Rtl { get; init; }
    public string? Caption { get; init; }
    public AppHomeTone Tone { get; init; } = AppHomeTone.Accent;
}

public sealed record FilmFrames(FilmFrame[] Frames, double? ChangeAt = null)
    : AppHomeFilmPart
{
    /// <summary>
    /// Each frame adds 0.25 after a 0.2 lead-in, so At 1 with four frames gives 2.2, but ChangeAt 3
    /// gives 3.6, which wins.
    /// </summary>
    public override double Ends => Math.Max(At + 0.200 + Frames.Length * 0.25, (ChangeAt ?? 0) + 0.6);
}
