namespace Bit.BevTools;

/// <summary>One finding of a diagnostic rule.</summary>
public sealed class BevToolsDiagnostic
{
    public required string RuleId { get; init; }

    public required string Title { get; init; }

    public BevToolsDiagnosticSeverity Severity { get; init; } = BevToolsDiagnosticSeverity.Warning;

    /// <summary>What was seen, in numbers.</summary>
    public string Evidence { get; init; } = "";

    public string? Suggestion { get; init; }

    public long? ComponentInstanceId { get; init; }

    public IReadOnlyList<long>? RelatedEventIds { get; init; }

    /// <summary>Set by a rule that tells several findings apart by more than rule and component.</summary>
    public string? Fingerprint { get; init; }

    /// <summary>What identifies the finding across evaluations, and what dismissing it remembers.</summary>
    public string EffectiveFingerprint => Fingerprint ?? $"{RuleId}:{ComponentInstanceId}";
}
