namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// A feature on the home page: its id, icon, title and text, with an optional badge, a note the
/// feature rests on, whether it is explained, and a link.
/// </summary>
public sealed record AppHomeFeature(string Id, string Icon, string Title, string Text, string? Badge = null,
    AppHomeNote? Note = null, bool Explained = true, string? Url = null);
