/*
 * Describes one film scene: a caption, its ordered parts and a device that defaults to phone, plus
 * optional settings assigned at initialization.
 */
namespace Bit.Fabric.Client.Films.Components;

public sealed record AppHomeFilmScene(string Caption, AppHomeFilmPart[] Parts, AppHomeDevice Device = AppHomeDevice.Phone)
{
    public string? Url { get; init; }

    public string? Label { get; init; }

    public AppHomePerson? Person { get; init; }

    public bool Rtl { get; init; }

    public bool Restyled { get; init; }

    public int Milliseconds { get; init; }
}
