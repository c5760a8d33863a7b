/*
 * Turns an array of film parts into a Blazor render tree, one pattern-matched case per part type,
 * so that mock app screens can be drawn and then animated by CSS alone. Each case opens a root
 * element through OpenPart. Its class is built from the part's state and the tone, mark, ring and
 * icon mappings. Its style is a string of custom properties from Times, FramesStyle or MoveOf,
 * which the styles read to schedule reveals, taps and moves. The small Open/Add helpers each use a
 * fixed block of sequence numbers, so call sites space their numbers to leave room. Menu and
 * dialog parts nest another AppHomeFilmParts for their own parts, and brand logos come from the
 * cascaded Logo fragment.
 */
using System.Globalization;
using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Films.Components;

/// <summary>
/// Renders <see cref="AppHomeFilmPart"/> values: text, faked app chrome, lists, charts,
/// pictures and cursor taps.  Parts own their own timing through style variables.
/// </summary>
public partial class AppHomeFilmParts : FilmComponentBase
{
    /// <summary>The cell the month's first day falls in.</summary>
    private const int FirstDay = 3;

    /// <summary>The attribute that ties the markup to the component's isolated styles.</summary>
    private const string Scope = "b-mv8vivdlvk";

    /// <summary>
    /// Raw markup strings get the Scope attribute written in by hand, because the isolated styles
    /// select on that attribute and would not match these elements without it.
    /// </summary>
    private const string TapMark = $"<i class=\"ah-tap\" {Scope}></i>";
    private const string RingMark = $"<i class=\"ah-faceid-ring\" {Scope}></i>\n";
    private const string CheckMark = $"<i class=\"ah-faceid-check\" {Scope}>✓</i>";
    private const string PreviousMark = $"<i {Scope}>‹</i>";
    private const string NextMark = $"<i {Scope}>›</i>";

    /// <summary>The parts to render.</summary>
    [Parameter, EditorRequired] public AppHomeFilmPart[] Parts { get; set; } = default!;

    /// <summary>Renders the logo of a named brand.</summary>
    [CascadingParameter(Name = "Logo")] public RenderFragment<string>? Logo { get; set; }

    /// <summary>
    /// Gives "is-late" to any part with a positive At, except AppHomeFilmOverlay and FilmCode
    /// parts. Otherwise it returns null, so the concatenated class string just ends in a trailing
    /// space.
    /// </summary>
    private static string Late(AppHomeFilmPart part) => part.At > 0 && part is not
        (AppHomeFilmOverlay or FilmCode) ? "is-late" : null!;

    /// <summary>The styles that time a part and turn it into a tap, as one string.</summary>
    private static string Times(AppHomeFilmPart part, double? tap = null)
    {
        // For At 1.2 and tap 2 this builds "--in:1.2s;--tap-at:2s;". With At 0 and no tap the
        // result is null, so the style attribute is left off entirely rather than written empty.
        var style = part.At > 0 ? $"--in:{Seconds(part.At)};" : string.Empty;
        if (tap is not null) style += $"--tap-at:{Seconds(tap.Value)};";
        return style.Length > 0 ? style : null!;
    }

    /// <summary>The style that times a set of frames and their change.</summary>
    private static string FramesStyle(FilmFrames frames)
    {
        // Concatenating a null string contributes nothing. If neither Times nor the change time
        // gives anything, style is the empty string, and the length check turns it back into null.
        var style = Times(frames)
            + (frames.ChangeAt is { } changeAt ? $"--change-at:{Seconds(changeAt)};" : null!);
        return style.Length > 0 ? style : null!;
    }

    /// <summary>Seconds as CSS writes them.</summary>
    private static string Seconds(double value) => value.ToString("0.##", CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// Tones without a case of their own, including the default value, fall through to
    /// "is-neutral".
    /// </summary>
    private static string ToneOf(AppHomeTone tone) => tone switch
    {
        AppHomeTone.Good => "is-good",
        AppHomeTone.Bad => "is-bad",
        AppHomeTone.Accent => "is-accent",
        _ => "is-neutral"
    };

    /// <summary>
    /// Thresholds are inclusive: a score of 90 is "is-good", 75 is "is-fair" and 49 is "is-poor".
    /// </summary>
    private static string RingOf(int score) => score >= 90 ? "is-good" : score >= 50 ? "is-fair" : "is-poor";

    /// <summary>
    /// An unlisted mark yields null, so the part's class gets no mark class, only the extra space.
    /// </summary>
    private static string MarkOf(AppHomeMark mark) => mark switch
    {
        AppHomeMark.New => "is-new",
        AppHomeMark.Picked => "is-picked",
        AppHomeMark.Used => "is-used",
        AppHomeMark.Off => "is-off",
        _ => null!
    };

    /// <summary>
    /// Returns BitIcon icon names. Any picture kind not listed here, for example the photo kinds if
    /// they ever reached this method, falls back to "Photo2".
    /// </summary>
    private static string IconOf(AppHomePicture kind) => kind switch
    {
        AppHomePicture.Blocked => "Blocked2",
        AppHomePicture.Scan => "QRCode",
        AppHomePicture.Voice => "Microphone",
        AppHomePicture.Video => "Play",
        _ => "Photo2"
    };

    /// <summary>
    /// The first column is wider than the rest. For three columns this yields
    /// "grid-template-columns:1.5fr 1fr 1fr;". Header and body rows both use it, so their cells
    /// line up.
    /// </summary>
    private static string ColumnsOf(FilmGrid grid) =>
        "grid-template-columns:1.5fr" + string.Concat(Enumerable.Repeat(" 1fr", grid.Columns.Length - 1)) + ";";

    /// <summary>The day a cell shows, or nothing for a cell outside the month.</summary>
    private static string? DayOf(int cell)
    {
        // Cells are numbered from 1. With FirstDay 3, cells 1 and 2 are blank, cell 3 shows 1 and
        // cell 32 shows 30. Cells 33 to 35 are blank again, since the month is fixed at thirty
        // days.
        var day = cell - FirstDay + 1;
        return day < 1 || day > 30 ? null : day.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>The seven week days, in the culture's own words.</summary>
    private static string[] WeekDays => [.. Enumerable.Range(1, 7).Select(i => CultureInfo.CurrentCulture.DateTimeFormat.ShortestDayNames[i % 7])];

    /// <summary>The style that places the cursor's event and carries it there.</summary>
    private static string MoveOf(FilmCalendar calendar)
    {
        // Turns a 1-based cell into its column and row percentages. For cell 10, (10-1)%7 is 2,
        // giving x 28.57%. (10-1)/7 is the integer 1, giving y 20%. The 5 matches the five-row
        // grid.
        string Place(int cell, string name) => $"--{name}-x:{Percent((cell - 1) % 7 * 100d / 7)};--{name}-y:{Percent((cell - 1) / 7 * 100d / 5)};";
        return Place(calendar.Events[calendar.Moving].Day, "from") + Place(calendar.MovesTo, "to")
            + $"--move-at:{Seconds(calendar.MoveAt)};";
    }

    /// <summary>
    /// Uses the invariant culture so CSS always gets a dot decimal point. For example, 28.571
    /// becomes "28.57%".
    /// </summary>
    private static string Percent(double value) => value.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Parts are rendered in array order as siblings. A part whose type has no case below adds
    /// nothing to the tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var part in Parts)
        {
            // The sequence numbers in each case are fixed and unique per code position, which
            // Blazor's diffing relies on. Elements emitted inside loops reuse the same numbers on
            // every pass.
            switch (part)
            {
                case FilmStep step:
                    // The simple text parts (step, title, text, note, bubble) differ only in their
                    // element and base class. Each has its timing from Times and its content as
                    // escaped text.
                    OpenPart(builder, 0, "span", "ah-step " + Late(part), Times(part));
                    builder.AddContent(4, step.Text);
                    builder.CloseElement();
                    break;

                case FilmTitle title:
                    OpenPart(builder, 5, "b", "ah-title " + Late(part), Times(part));
                    builder.AddContent(9, title.Text);
                    builder.CloseElement();
                    break;

                case FilmText text:
                    OpenPart(builder, 10, "span", "ah-text " + Late(part), Times(part));
                    builder.AddContent(14, text.Text);
                    builder.CloseElement();
                    break;

                case FilmAppBar bar:
                    // The root carries the tap timing whenever Tap is set. The tap mark itself
                    // sits inside the person block, so it is only drawn when Person is also
                    // present.
                    OpenPart(builder, 15, "span", "ah-appbar " + Late(part), Times(part, bar.Tap));
                    builder.AddMarkupContent(19, $"<i class=\"ah-appbar-menu\" {Scope}></i>\n");
                    AddText(builder, 20, "b", bar.Title);
                    if (bar.Person is { } me)
                    {
                        OpenClassed(builder, 23, "span", "ah-appbar-me");
                        // Name is optional. The face is drawn whenever Person is set, with or
                        // without a name.
                        if (bar.Name is not null) AddText(builder, 26, "small", bar.Name);
                        AddFace(builder, 29, "ah-appbar-face", me);
                        if (bar.Tap is not null) builder.AddMarkupContent(34, TapMark);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case FilmField field:
                    // "is-typing" is added only while Typing is true. A false value contributes
                    // null, which leaves a double space in the class string, harmless in a class
                    // list.
                    OpenPart(builder, 35, "span", "ah-field " + (field.Typing ? "is-typing" : null) + " " + Late(part), Times(part));
                    if (field.Label is not null) AddText(builder, 39, "small", field.Label);
                    AddClassed(builder, 42, "span", "ah-field-value", field.Value);
                    builder.CloseElement();
                    break;

                case FilmButton button:
                    // Passing button.Tap to Times adds "--tap-at" alongside "--in". The same tap
                    // value also decides whether the tap mark element is rendered inside the
                    // button.
                    OpenPart(builder, 46, "span", "ah-button " + ToneOf(button.Tone) + " " + (button.Outline ? "is-outline" : null) + " " + Late(part), Times(part, button.Tap));
                    builder.AddContent(50, button.Text);
                    if (button.Tap is not null) builder.AddMarkupContent(51, TapMark);
                    builder.CloseElement();
                    break;

                case FilmCode code:
                    // FilmCode never gets "is-late" from Late. Its own "is-filling" class is set
                    // when Fill is true.
                    OpenPart(builder, 52, "span", "ah-code " + (code.Fill ? "is-filling" : null) + " " + Late(part), Times(part));
                    for (var i = 0; i < code.Digits.Length; i++)
                    {
                        builder.OpenElement(56, "i");
                        // Each digit slot gets its index as "--at", so the styles can stagger the
                        // slots one after another.
                        builder.AddAttribute(57, "style", "--at:" + i);
                        builder.AddAttribute(58, Scope);
                        // Without Fill the slots are still rendered, one per digit, but empty,
                        // showing the code's length only.
                        builder.AddContent(59, code.Fill ? code.Digits[i].ToString() : null);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case FilmNote note:
                    OpenPart(builder, 60, "span", "ah-note " + ToneOf(note.Tone) + " " + Late(part), Times(part));
                    builder.AddContent(64, note.Text);
                    builder.CloseElement();
                    break;

                case FilmChoice choice:
                    // A used choice is wrapped in an s element so it shows struck through. Other
                    // marks render the text directly.
                    OpenPart(builder, 65, "span", "ah-choice " + MarkOf(choice.Mark) + " " + Late(part), Times(part, choice.Tap));
                    if (choice.Mark == AppHomeMark.Used) AddText(builder, 69, "s", choice.Text);
                    else builder.AddContent(72, choice.Text);
                    if (choice.Sub is not null) AddText(builder, 73, "small", choice.Sub);
                    if (choice.Tap is not null) builder.AddMarkupContent(76, TapMark);
                    builder.CloseElement();
                    break;

                case FilmRow row:
                    OpenPart(builder, 77, "span", "ah-row " + MarkOf(row.Mark) + " " + Late(part), Times(part, row.Tap));
                    // A row shows either a person's face or a BitIcon named by Icon, never both.
                    // The icon is chosen whenever Person is null.
                    if (row.Person is { } face)
                    {
                        AddFace(builder, 81, "ah-row-face", face);
                    }
                    else
                    {
                        builder.OpenComponent<BitIcon>(86);
                        builder.AddComponentParameter(87, "IconName", row.Icon);
                        builder.AddComponentParameter(88, "Class", "ah-row-icon");
                        builder.CloseComponent();
                    }
                    OpenClassed(builder, 89, "span", "ah-row-text");
                    if (row.Mark == AppHomeMark.Used) AddText(builder, 92, "s", row.Text);
                    else builder.AddContent(95, row.Text);
                    if (row.Sub is not null) AddText(builder, 96, "small", row.Sub);
                    builder.CloseElement();
                    // The end text gets its own tone class, taken from EndTone rather than from
                    // the row's mark.
                    if (row.End is not null) AddClassed(builder, 99, "span", "ah-row-end " + ToneOf(row.EndTone), row.End);
                    if (row.Tap is not null) builder.AddMarkupContent(103, TapMark);
                    builder.CloseElement();
                    break;

                case FilmBubble bubble:
                    OpenPart(builder, 104, "span", "ah-bubble " + (bubble.Mine ? "is-mine" : null) + " " + Late(part), Times(part));
                    builder.AddContent(108, bubble.Text);
                    builder.CloseElement();
                    break;

                case FilmDone done:
                    OpenPart(builder, 109, "span", "ah-done " + ToneOf(done.Tone) + " " + Late(part), Times(part));
                    // The glyph follows the tone: a Bad tone shows a cross, every other tone shows
                    // a check.
                    AddText(builder, 113, "i", done.Tone == AppHomeTone.Bad ? "✕" : "✓");
                    builder.AddMarkupContent(116, "\n");
                    AddText(builder, 117, "b", done.Text);
                    if (done.Sub is not null) AddText(builder, 120, "small", done.Sub);
                    builder.CloseElement();
                    break;

                case FilmBars bars:
                    OpenPart(builder, 123, "span", "ah-bars " + Late(part), Times(part));
                    for (var i = 0; i < bars.Values.Length; i++)
                    {
                        builder.OpenElement(127, "i");
                        // Each bar carries its value as "--v" and its index as "--at". The styles
                        // size and stagger the bars from these two variables.
                        builder.AddAttribute(128, "style", "--v:" + bars.Values[i] + ";--at:" + i);
                        builder.AddAttribute(129, Scope);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case FilmStat stat:
                    OpenPart(builder, 130, "span", "ah-stat " + Late(part), Times(part));
                    AddText(builder, 134, "b", stat.Number);
                    AddText(builder, 137, "small", stat.Label);
                    builder.CloseElement();
                    break;

                case FilmScore score:
                    // "--v" carries the score for the ring and always comes first. When Times
                    // returns null, the style is just "--v:75;".
                    OpenPart(builder, 140, "span", "ah-ring " + RingOf(score.Value) + " " + Late(part), "--v:" + score.Value + ";" + Times(part));
                    builder.OpenElement(144, "i");
                    builder.AddAttribute(145, Scope);
                    builder.OpenElement(146, "b");
                    builder.AddAttribute(147, Scope);
                    builder.AddContent(148, score.Value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(149, "\n");
                    AddText(builder, 150, "small", score.Label);
                    builder.CloseElement();
                    break;

                case FilmChips chips:
                    OpenPart(builder, 153, "span", "ah-chips " + Late(part), Times(part));
                    for (var i = 0; i < chips.Items.Length; i++)
                    {
                        builder.OpenElement(157, "i");
                        // Only the chip whose index equals Picked gets "is-picked". A Picked
                        // outside the item range marks none, and the class attribute is then
                        // omitted.
                        builder.AddAttribute(158, "class", i == chips.Picked ? "is-picked" : null);
                        builder.AddAttribute(159, Scope);
                        builder.AddContent(160, chips.Items[i]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case FilmPicture picture:
                    // The kind's enum name, lowercased, becomes a modifier class, so Scan gives
                    // "is-scan".
                    OpenPart(builder, 161, "span", "ah-picture is-" + picture.Kind.ToString().ToLowerInvariant() + " " + Late(part), Times(part));
                    // The first switch picks the picture's body. Photo, Crop and Rotate draw a
                    // small scene, with Crop adding a crop frame. Face and Fingerprint draw a ring
                    // and a check. Every other kind gets the icon from IconOf.
                    switch (picture.Kind)
                    {
                        case AppHomePicture.Photo:
                        case AppHomePicture.Crop:
                        case AppHomePicture.Rotate:
                            builder.AddMarkupContent(165, $"<span class=\"ah-photo\" {Scope}><i class=\"ah-photo-sun\" {Scope}></i><i class=\"ah-photo-hill is-back\" {Scope}></i><i class=\"ah-photo-hill\" {Scope}></i></span>");
                            if (picture.Kind == AppHomePicture.Crop) builder.AddMarkupContent(166, $"<i class=\"ah-crop\" {Scope}></i>");
                            break;
                        case AppHomePicture.Face:
                            OpenClassed(builder, 167, "span", "ah-faceid");
                            builder.AddMarkupContent(170, RingMark);
                            // picture.Person is passed straight to AppHomeFace here, with no null
                            // check, unlike rows and app bars.
                            AddFace(builder, 171, "ah-faceid-face", picture.Person);
                            builder.AddMarkupContent(176, "\n");
                            builder.AddMarkupContent(177, CheckMark);
                            builder.CloseElement();
                            break;
                        case AppHomePicture.Fingerprint:
                            OpenClassed(builder, 178, "span", "ah-faceid is-fingerprint");
                            builder.AddMarkupContent(181, RingMark);
                            builder.OpenComponent<BitIcon>(182);
                            builder.AddComponentParameter(183, "IconName", "Fingerprint");
                            builder.CloseComponent();
                            builder.AddMarkupContent(184, "\n");
                            builder.AddMarkupContent(185, CheckMark);
                            builder.CloseElement();
                            break;
                        default:
                            builder.OpenComponent<BitIcon>(186);
                            builder.AddComponentParameter(187, "IconName", IconOf(picture.Kind));
                            builder.AddComponentParameter(188, "Class", "ah-picture-icon");
                            builder.CloseComponent();
                            break;
                    }
                    // The second switch adds animated overlays on top of the body, but only for
                    // Scan, Voice and Video. All other kinds get none.
                    switch (picture.Kind)
                    {
                        case AppHomePicture.Scan:
                            builder.AddMarkupContent(189, $"<i class=\"ah-corners\" {Scope}></i>\n<i class=\"ah-scanline\" {Scope}></i>");
                            break;
                        case AppHomePicture.Voice:
                            builder.AddMarkupContent(190, $"<span class=\"ah-wave\" {Scope}><i {Scope}></i><i {Scope}></i><i {Scope}></i><i {Scope}></i><i {Scope}></i></span>");
                            break;
                        case AppHomePicture.Video:
                            builder.AddMarkupContent(191, $"<i class=\"ah-progress\" {Scope}></i>");
                            break;
                    }
                    if (picture.Label is not null) AddText(builder, 192, "small", picture.Label);
                    builder.CloseElement();
                    break;

                case FilmGrid grid:
                    OpenPart(builder, 195, "span", "ah-datagrid " + Late(part), Times(part));
                    // The header row reuses OpenPart only to attach the column template as its
                    // style. It has no timing of its own.
                    OpenPart(builder, 199, "span", "ah-datagrid-row is-head", ColumnsOf(grid));
                    for (var i = 0; i < grid.Columns.Length; i++)
                    {
                        builder.OpenElement(203, "b");
                        builder.AddAttribute(204, Scope);
                        builder.AddContent(205, grid.Columns[i]);
                        // Only the header at index Sorted gets the down arrow. Other headers get a
                        // null content, which adds nothing.
                        builder.AddContent(206, i == grid.Sorted ? " ↓" : null);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    for (var i = 0; i < grid.Rows.Length; i++)
                    {
                        // Each body row repeats the column template and appends its index as
                        // "--at", so the rows can appear one after another.
                        OpenPart(builder, 207, "span", "ah-datagrid-row", ColumnsOf(grid) + "--at:" + i + ";");
                        foreach (var cell in grid.Rows[i]) AddText(builder, 211, "span", cell);
                        builder.CloseElement();
                    }
                    OpenClassed(builder, 214, "span", "ah-datagrid-pager");
                    AddText(builder, 217, "span", grid.Pager);
                    builder.AddMarkupContent(220, PreviousMark);
                    builder.AddMarkupContent(221, NextMark);
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case FilmCalendar calendar:
                    // The calendar is drawn in three stacked blocks: a month header with arrows, a
                    // weekday row, then the day grid.
                    OpenPart(builder, 222, "span", "ah-calendar " + Late(part), Times(part));
                    OpenClassed(builder, 226, "span", "ah-calendar-head");
                    AddText(builder, 229, "b", calendar.Month);
                    builder.AddMarkupContent(232, PreviousMark);
                    builder.AddMarkupContent(233, NextMark);
                    builder.CloseElement();
                    builder.AddMarkupContent(234, "\n");
                    OpenClassed(builder, 235, "span", "ah-calendar-days");
                    // WeekDays maps 1..7 through i%7 into ShortestDayNames, where 0 is Sunday. The
                    // row therefore reads Monday to Sunday, and DayOf's cell numbering follows
                    // that order.
                    foreach (var weekDay in WeekDays) AddText(builder, 238, "i", weekDay);
                    builder.CloseElement();
                    builder.AddMarkupContent(241, "\n");
                    OpenClassed(builder, 242, "span", "ah-calendar-grid");
                    // Thirty-five cells give five rows of seven. An event whose Day falls outside
                    // 1..35 is never drawn in the grid.
                    for (var cell = 1; cell <= 35; cell++)
                    {
                        // DayOf is called twice per cell: once to mark out-of-month cells
                        // "is-out", and once for the label, which is an empty small element in
                        // those cells.
                        OpenClassed(builder, 245, "span", "ah-calendar-cell " + (DayOf(cell) is null ? "is-out" : null));
                        AddText(builder, 248, "small", DayOf(cell));
                        for (var i = 0; i < calendar.Events.Length; i++)
                        {
                            // The event at index Moving is left out of its own cell. It is drawn
                            // once, below, as a floating element instead.
                            if (calendar.Events[i].Day == cell && i != calendar.Moving)
                                AddClassed(builder, 251, "i", "ah-calendar-event " + ToneOf(calendar.Events[i].Tone), calendar.Events[i].Text);
                        }
                        builder.CloseElement();
                    }
                    // A negative Moving means no event moves, so MoveOf, which indexes Events with
                    // Moving, is only reached when an event is chosen.
                    if (calendar.Moving >= 0)
                    {
                        var moving = calendar.Events[calendar.Moving];
                        // The moving event is absolutely placed by MoveOf's from/to percentages,
                        // and it carries a finger mark to show it being dragged.
                        OpenPart(builder, 255, "i", "ah-calendar-event is-moving " + ToneOf(moving.Tone), MoveOf(calendar));
                        builder.AddContent(259, moving.Text);
                        builder.AddMarkupContent(260, $"<i class=\"ah-finger\" {Scope}></i>");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case FilmTools tools:
                    OpenPart(builder, 261, "span", "ah-tools " + Late(part), Times(part));
                    // Each tool icon is wrapped in an i element, and only the one at Picked is
                    // marked as picked.
                    for (var i = 0; i < tools.Icons.Length; i++)
                    {
                        builder.OpenElement(265, "i");
                        builder.AddAttribute(266, "class", i == tools.Picked ? "is-picked" : null);
                        builder.AddAttribute(267, Scope);
                        builder.OpenComponent<BitIcon>(268);
                        builder.AddComponentParameter(269, "IconName", tools.Icons[i]);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    // After the real icons come More blank placeholder slots. A More of zero or
                    // less adds none.
                    for (var i = 0; i < tools.More; i++)
                    {
                        builder.AddMarkupContent(270, $"<i class=\"is-more\" {Scope}></i>");
                    }
                    builder.CloseElement();
                    break;

                case FilmLogos logos:
                    OpenPart(builder, 271, "span", "ah-logos " + Late(part), Times(part));
                    OpenClassed(builder, 275, "span", "ah-logos-grid");
                    // The eight logo slots have fixed indices 0 to 7 for staggering. Six come from
                    // the Logo fragment by brand name, while Microsoft, LinkedIn and Instagram are
                    // drawn here directly.
                    AddLogo(builder, 278, 0, "google");
                    builder.AddMarkupContent(282, "\n");
                    AddLogo(builder, 283, 1, "apple");
                    builder.AddMarkupContent(287, "\n");
                    // This brand is drawn from four empty b elements, which the styles shape into
                    // its tiles.
                    builder.AddMarkupContent(288, $"<i style=\"--at:2\" class=\"ah-logo-microsoft\" {Scope}><b {Scope}></b><b {Scope}></b><b {Scope}></b><b {Scope}></b></i>\n");
                    AddLogo(builder, 289, 3, "github");
                    builder.AddMarkupContent(293, "\n");
                    AddLogo(builder, 294, 4, "twitter");
                    builder.AddMarkupContent(298, "\n");
                    AddLogo(builder, 299, 5, "facebook");
                    builder.AddMarkupContent(303, "\n");
                    // LinkedIn uses a BitIcon rather than the Logo fragment. Its wrapper still
                    // carries index 6 to keep its place in the stagger.
                    builder.OpenElement(304, "i");
                    builder.AddAttribute(305, "style", "--at:6");
                    builder.AddAttribute(306, Scope);
                    builder.OpenComponent<BitIcon>(307);
                    builder.AddComponentParameter(308, "IconName", "LinkedInLogo");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(309, "\n");
                    builder.AddMarkupContent(310, $"<i style=\"--at:7\" class=\"ah-logo-instagram\" {Scope}><b {Scope}></b></i>");
                    builder.CloseElement();
                    builder.AddMarkupContent(311, "\n");
                    AddText(builder, 312, "small", logos.Text);
                    builder.CloseElement();
                    break;

                case FilmFrames frames:
                    // "is-changing" and the "--change-at" variable from FramesStyle appear
                    // together, both only when ChangeAt has a value.
                    OpenPart(builder, 315, "span", "ah-frames " + (frames.ChangeAt is null ? null : "is-changing") + " " + Late(part), FramesStyle(frames));
                    for (var i = 0; i < frames.Frames.Length; i++)
                    {
                        var frame = frames.Frames[i];
                        // Dark is three-way: true gives "is-dark", false gives "is-light", and
                        // null leaves the frame without any shade class.
                        var shade = frame.Dark is null ? null : frame.Dark.Value ? "is-dark" : "is-light";
                        // A caption turns the frame into a shot: it adds "is-shot" with the
                        // caption's tone and renders the caption above the screen.
                        OpenPart(builder, 319, "span",
                            "ah-frame is-" + frame.Device.ToString().ToLowerInvariant() + " " + shade + " " + (frame.Caption is null ? null : "is-shot " + ToneOf(frame.Tone)),
                            "--at:" + i);
                        if (frame.Caption is not null) AddClassed(builder, 323, "b", "ah-frame-caption", frame.Caption);
                        builder.OpenElement(327, "span");
                        builder.AddAttribute(328, "class", "ah-frame-screen");
                        // A null dir value drops the attribute, so only right-to-left frames get
                        // dir="rtl".
                        builder.AddAttribute(329, "dir", frame.Rtl ? "rtl" : null);
                        builder.AddAttribute(330, Scope);
                        builder.AddMarkupContent(331, $"<i class=\"is-bar\" {Scope}></i><i class=\"is-head\" {Scope}></i><i {Scope}></i><i class=\"is-short\" {Scope}></i><i class=\"is-added\" {Scope}></i><i class=\"is-button\" {Scope}></i>");
                        builder.CloseElement();
                        builder.AddMarkupContent(332, "\n");
                        AddText(builder, 333, "small", frame.Label);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case FilmFlow flow:
                    OpenPart(builder, 336, "span", "ah-flow " + Late(part), Times(part));
                    for (var i = 0; i < flow.Pages.Length; i++)
                    {
                        // An arrow goes before every page except the first, and it shares that
                        // page's index so both appear together.
                        if (i > 0)
                        {
                            OpenPart(builder, 340, "i", "ah-flow-arrow", "--at:" + i);
                            builder.CloseElement();
                        }
                        OpenPart(builder, 344, "span", "ah-frame ah-flow-page", "--at:" + i);
                        OpenClassed(builder, 348, "span", "ah-frame-screen");
                        builder.AddMarkupContent(351, $"<i class=\"is-bar\" {Scope}></i><i class=\"is-head\" {Scope}></i><i {Scope}></i><i class=\"is-short\" {Scope}></i>");
                        // Every page except the last shows a leading button, pointing at the next
                        // page in the flow.
                        if (i < flow.Pages.Length - 1) builder.AddMarkupContent(352, $"<i class=\"is-button is-leads\" {Scope}></i>");
                        builder.CloseElement();
                        builder.AddMarkupContent(353, "\n");
                        AddText(builder, 354, "small", flow.Pages[i]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case FilmBanner banner:
                    // Banner, sheet, menu and dialog parts use a div and never get the "is-late"
                    // class. They are timed only through their style.
                    OpenPart(builder, 357, "div", "ah-banner", Times(part));
                    AddText(builder, 361, "b", banner.From);
                    builder.AddContent(364, banner.Text);
                    builder.CloseElement();
                    break;

                case FilmSheet sheet:
                    // The sheet's button always carries a tap mark, and the root gets "--tap-at"
                    // only when Tap is set.
                    OpenPart(builder, 365, "div", "ah-sheet", Times(part, sheet.Tap));
                    AddText(builder, 369, "span", sheet.Text);
                    builder.AddMarkupContent(372, "\n");
                    OpenClassed(builder, 373, "span", "ah-button is-accent is-small");
                    builder.AddContent(376, sheet.Button);
                    builder.AddMarkupContent(377, TapMark);
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case FilmMenu menu:
                    OpenPart(builder, 378, "div", "ah-menu", Times(part));
                    // A menu renders its own parts through a nested AppHomeFilmParts, so any part
                    // type can appear inside it. The Logo fragment cascades into the nested one
                    // too.
                    builder.OpenComponent<AppHomeFilmParts>(382);
                    builder.AddComponentParameter(383, "Parts", menu.Parts);
                    builder.CloseComponent();
                    builder.CloseElement();
                    break;

                case FilmDialog dialog:
                    // The backdrop and the dialog share the same timing, so they appear together.
                    // The dialog's body is another nested AppHomeFilmParts.
                    OpenPart(builder, 384, "div", "ah-backdrop", Times(part));
                    builder.CloseElement();
                    builder.AddMarkupContent(388, "\n");
                    OpenPart(builder, 389, "div", "ah-dialog", Times(part));
                    AddClassed(builder, 393, "b", "ah-title", dialog.Title);
                    builder.AddMarkupContent(397, "\n");
                    builder.OpenComponent<AppHomeFilmParts>(398);
                    builder.AddComponentParameter(399, "Parts", dialog.Parts);
                    builder.CloseComponent();
                    builder.CloseElement();
                    break;
            }
        }
    }

    /// <summary>Opens an element with a class and a style.</summary>
    private static void OpenPart(RenderTreeBuilder builder, int sequence, string element, string? cssClass, string? style)
    {
        // Uses four sequence numbers, from sequence to sequence+3. Callers therefore start their
        // next number at least four higher, as with OpenPart at 0 followed by content at 4.
        builder.OpenElement(sequence, element);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        // Blazor leaves out attributes whose value is null, so a null class or style produces no
        // attribute at all.
        builder.AddAttribute(sequence + 2, "style", style);
        builder.AddAttribute(sequence + 3, Scope);
    }

    /// <summary>Opens an element with a class only.</summary>
    private static void OpenClassed(RenderTreeBuilder builder, int sequence, string element, string? cssClass)
    {
        // Uses three sequence numbers, from sequence to sequence+2.
        builder.OpenElement(sequence, element);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, Scope);
    }

    /// <summary>Adds a whole element with a class and its text.</summary>
    private static void AddClassed(RenderTreeBuilder builder, int sequence, string element, string? cssClass, string? text)
    {
        OpenClassed(builder, sequence, element, cssClass);
        // Content goes at sequence+3, after the three numbers OpenClassed used. The whole call
        // uses four numbers.
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }

    /// <summary>Adds a whole element holding only text.</summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, string element, string? text)
    {
        builder.OpenElement(sequence, element);
        // Adding an attribute with a name and no value renders it with just its name, which is the
        // form the scope marker needs. The whole call uses three sequence numbers.
        builder.AddAttribute(sequence + 1, Scope);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>Adds a person's face inside a span of the given class.</summary>
    private static void AddFace(RenderTreeBuilder builder, int sequence, string cssClass, AppHomePerson person)
    {
        OpenClassed(builder, sequence, "span", cssClass);
        // The face component uses sequence+3 and +4, after the span's three, so callers leave five
        // numbers for this call.
        builder.OpenComponent<AppHomeFace>(sequence + 3);
        builder.AddComponentParameter(sequence + 4, "Person", person);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>Adds a brand's logo at its place in the grid.</summary>
    private void AddLogo(RenderTreeBuilder builder, int sequence, int at, string brand)
    {
        // Unlike the other helpers this is an instance method, because it reads the cascaded Logo
        // parameter.
        builder.OpenElement(sequence, "i");
        builder.AddAttribute(sequence + 1, "style", "--at:" + at);
        builder.AddAttribute(sequence + 2, Scope);
        // When no Logo fragment has cascaded down, the slot is still rendered, with its index, but
        // empty.
        builder.AddContent(sequence + 3, Logo?.Invoke(brand));
        builder.CloseElement();
    }
}
