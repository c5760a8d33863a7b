namespace Bit.Blow;

/// <summary>
/// The outcome of reading a document: the document (null when the load was refused), every issue
/// found, and the version the file was written in (0 when it could not be read).
/// </summary>
public sealed record BlowImportResult(BlowDocument? Document, IReadOnlyList<BlowImportIssue> Issues, int SourceVersion)
{
    /// <summary>Whether a document was read.</summary>
    public bool Succeeded => Document is not null;

    public bool HasErrors => Issues.Any(i => i.Severity == BlowValidationSeverity.Error);
}

/// <summary>
/// One problem found while reading a document, located by a JSON path such as <c>$.nodes[2].position</c>.
/// </summary>
public sealed record BlowImportIssue(string Code, BlowValidationSeverity Severity, string Path, string Message);

/// <summary>
/// Bounds a document must keep to before it is read, so a hostile file cannot exhaust the reader.
/// </summary>
public sealed class BlowImportLimits
{
    public int MaxDepth { get; init; } = 64;
    public long MaxBytes { get; init; } = 16 * 1024 * 1024;
    public int MaxNodes { get; init; } = 10_000;
    public int MaxEdges { get; init; } = 50_000;
    public int MaxPortsPerNode { get; init; } = 256;
    public int MaxStringLength { get; init; } = 100_000;
}
