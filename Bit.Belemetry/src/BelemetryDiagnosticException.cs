using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// A sanitized exception shape stored in a diagnostic capture. It intentionally does not retain the runtime exception or live reflection objects.
/// </summary>
public sealed class BelemetryDiagnosticException
{
    /// <summary>Gets the exception type name.</summary>
    public string Type { get; init; } = "Exception";

    /// <summary>Gets the sanitized exception message.</summary>
    public string? Message { get; init; }

    /// <summary>Gets the sanitized message template when the exception exposes one.</summary>
    public string? MessageTemplate { get; init; }

    /// <summary>Gets the sanitized and optionally trimmed stack trace.</summary>
    public string? StackTrace { get; init; }

    /// <summary>Gets a stable fingerprint derived from stable type/stack frame information.</summary>
    public string Fingerprint { get; init; } = string.Empty;

    /// <summary>Gets nested exceptions up to the configured depth.</summary>
    public IReadOnlyList<BelemetryDiagnosticException> InnerExceptions { get; init; } = global::System.Array.Empty<BelemetryDiagnosticException>();

    /// <summary>Gets where the exception was observed, for example log, unhandled, error-boundary, circuit, browser, or javascript.</summary>
    public string Origin { get; init; } = "log";

    /// <summary>Gets an application-owned error anchor.</summary>
    public string? Anchor { get; init; }

    /// <summary>Gets whether the app handled the unhandled callback.</summary>
    public bool? Handled { get; init; }

    /// <summary>Gets the optional public classifier result.</summary>
    public string? Classification { get; init; }

    /// <summary>Gets whether a public classifier requested automatic capture semantics.</summary>
    public bool Critical { get; init; }

    /// <summary>Gets whether a public classifier supplied its own fingerprint and deduplication must retain it.</summary>
    internal bool CustomFingerprint { get; init; }

    internal int EstimatedBytes
    {
        get
        {
            // Rough UTF-16 size: a fixed 96-byte overhead plus two bytes per character of every
            // string field, so a 10-char type and 40-char message with nothing else give 96 + 50 *
            // 2 = 196.
            int bytes = 96 + (Type.Length + (Message?.Length ?? 0) + (MessageTemplate?.Length ?? 0) + (StackTrace?.Length ?? 0) + Fingerprint.Length + (Anchor?.Length ?? 0)) * 2;
            // Inner exceptions add their own estimates recursively, so the total covers the whole
            // nested tree.
            foreach (var inner in InnerExceptions) bytes += inner.EstimatedBytes;
            return bytes;
        }
    }
}
