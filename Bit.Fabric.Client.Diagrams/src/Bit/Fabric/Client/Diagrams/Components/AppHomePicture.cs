/*
 * Immutable records describe a diagram drawn in a wide and a narrow layout: each box carries one
 * area per layout, each line joins two string endpoints with a rim for each end in each layout,
 * and the picture bundles both arrays with one height per layout.
 */
using System.Linq;

#pragma warning disable CA1050 // Declare types in namespaces

namespace Bit.Fabric.Client.Diagrams.Components;

public readonly record struct AppHomePictureArea(double X, double Y, double Width, double Height);

public sealed record AppHomePictureBox(
    string Id,
    string Icon,
    string Title,
    string Text,
    AppHomePictureArea Wide,
    AppHomePictureArea Narrow)
{
    public AppHomePictureTone Tone { get; init; }

    public AppHomePictureKind Kind { get; init; }

    public string? ParentId { get; init; }

    public int? Step { get; init; }
}

public sealed record AppHomePictureLine(string From, string To)
{
    public AppHomePictureTone Tone { get; init; }

    public bool Flows { get; init; }

    public bool Dashed { get; init; }

    public string? Label { get; init; }

    /// <summary>
    /// The rim the line leaves its source from.
    /// </summary>
    public string WideFrom { get; init; } = "r";

    /// <summary>The rim the line arrives on its target at — see <see cref="WideFrom" />.</summary>
    public string WideTo { get; init; } = "l";

    /// <summary>
    /// The narrow rims default to "b" leaving and "t" arriving, unlike the wide defaults.
    /// </summary>
    public string NarrowFrom { get; init; } = "b";

    public string NarrowTo { get; init; } = "t";
}

/// <summary>
/// WideHeight and NarrowHeight pair with the boxes' Wide and Narrow areas.
/// </summary>
public sealed record AppHomePicture(
    string Id,
    string AriaLabel,
    double WideHeight,
    double NarrowHeight,
    AppHomePictureBox[] Boxes,
    AppHomePictureLine[] Lines);
