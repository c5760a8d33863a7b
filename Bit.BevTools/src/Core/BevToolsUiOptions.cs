namespace Bit.BevTools;

/// <summary>How the panel presents itself.</summary>
public sealed class BevToolsUiOptions
{
    /// <summary>Show the small badge that opens the panel.</summary>
    public bool ShowBadge { get; set; } = true;

    /// <summary>The key combination that opens and closes the panel.</summary>
    public string? ToggleShortcut { get; set; } = "Ctrl+Alt+D";

    /// <summary>A URL opening a source file in an editor: {file}, {line} and {column} are filled in.</summary>
    public string? EditorUrlTemplate { get; set; }

    public BevToolsDock Dock { get; set; } = BevToolsDock.Bottom;

    public BevToolsTheme Theme { get; set; } = BevToolsTheme.Auto;
}
