namespace Bit.Blow;

/// <summary>One problem a <see cref="BlowGraphValidator"/> found.</summary>
/// <remarks>
/// <paramref name="Code"/> identifies the kind of problem, not the instance: host UI can rely on it
/// to choose an icon, a colour or a fix.
/// </remarks>
public sealed record BlowValidationIssue(string Code, BlowValidationSeverity Severity, string Message)
{
    /// <summary>The node the issue is about, if it is about one.</summary>
    public string? NodeId { get; init; }

    /// <summary>The edge the issue is about, if it is about one.</summary>
    public string? EdgeId { get; init; }

    /// <summary>The port the issue is about, if it is about one.</summary>
    public string? PortId { get; init; }

    /// <summary>Whether <see cref="PortId"/> names a source or a target handle.</summary>
    public BlowHandleType? PortType { get; init; }
}
