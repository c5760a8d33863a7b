namespace Bit.BevTools;

/// <summary>
/// Where in the app a piece of it is written.
/// </summary>
/// <param name="Column">
/// 1-based.
/// </param>
/// <param name="Url">
/// A link that opens the file in the editor. Null unless the app was given an editor to open files in.
/// </param>
public sealed record BevToolsSourceLocation(string Path, int Line, int Column, string Url)
{
    /// <summary>
    /// True when a live edit changed the assembly the location lies in, so the line may no longer
    /// point at the code. False does not promise it still does; it may simply not have been checked.
    /// </summary>
    public bool MayHaveMoved { get; init; }

    /// <summary>
    /// The file's name without its folders.
    /// </summary>
    public string FileName => Path.Substring(Path.LastIndexOfAny(['/', '\\']) + 1);

    /// <summary>
    /// Line alone, without the column, so the text reads as a file and line.
    /// </summary>
    public override string ToString() => $"{Path}:{Line}";
}
