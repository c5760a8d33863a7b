namespace Bit.Fabric.Client.Films.Components;

/// <summary>
/// A writing style arriving through the hero, one letter at a time, before relaxing into plain text.
/// A phrase can carry one flow block of many such styles; they play in order.
/// </summary>
/// <param name="Pages">Segments aligned by index with the phrase's plain <see cref="AppHomeFilmPart.Text"/>
/// sections. <c>{Style|text}</c> arrives as that style, <c>{|text}</c> settles silently, and a
/// plain <c>text</c> section between them continues into the page as it is.</param>
public sealed record FilmFlow(string[] Pages) : AppHomeFilmPart
{
    /// <summary>
    /// Each page gets half a second after a fifth-second lead-in, so three pages end 1.7 seconds
    /// after At.
    /// </summary>
    public override double Ends => At + 0.2 + Pages.Length * 0.5;
}

/// <summary>The top-of-page explanation card, written against its product area's own surface.</summary>
/// <param name="From">Which product area's idiom.</param>
/// <param name="Text">The card's text.</param>
public sealed record FilmBanner(string From, string Text) : AppHomeFilmOverlay
{
    /// <summary>
    /// A banner holds the frame for half a second from its start.
    /// </summary>
    public override double Ends => At + 0.5;
}

/// <summary>The surface's cookie consent: a sheet over the whole frame with a button that dismisses it.</summary>
/// <param name="Text">The sheet's text.</param>
/// <param name="Button">The visible button's label.</param>
/// <param name="Tap">When the cursor presses the button, in seconds.</param>
public sealed record FilmSheet(string Text, string Button, double Tap) : AppHomeFilmOverlay
{
    /// <summary>
    /// A tap scheduled before the sheet appears is not allowed to end it early; the sheet lasts at
    /// least until At.
    /// </summary>
    public override double Ends => Math.Max(At, Tap);
}

/// <summary>The guided tour opening over the hero: a dialog holding the parts a tour plays its steps through.</summary>
/// <param name="Title">The dialog's own heading.</param>
/// <param name="Parts">The tour's cards in order.</param>
public sealed record FilmDialog(string Title, params AppHomeFilmPart[] Parts) : AppHomeFilmOverlay
{
    /// <summary>
    /// Appending At keeps an empty dialog from failing Max and makes it end no earlier than it
    /// starts; otherwise it ends with its latest part.
    /// </summary>
    public override double Ends => Parts.Select(p => p.Ends).Append(At).Max();
}

/// <summary>
/// A frame appearing in response to a click, playing its parts in order.
/// </summary>
public sealed record FilmMenu(AppHomeFilmPart[] Parts) : AppHomeFilmOverlay
{
    /// <summary>
    /// As with the dialog, At is appended so a menu without parts still has an end and never ends
    /// before it starts.
    /// </summary>
    public override double Ends => Parts.Select(p => p.Ends).Append(At).Max();
}
