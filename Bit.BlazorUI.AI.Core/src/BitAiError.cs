using System;
using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Structured data of a failure: what went wrong, of which kind, and whether a retry may help.
/// </summary>
public sealed record BitAiError
{
    [JsonConstructor]
    public BitAiError(string message)
    {
        Message = message;
    }

    public string Message { get; }

    /// <summary>
    /// The provider's own error code, if it sent one.
    /// </summary>
    public string? Code { get; init; }

    public BitAiErrorKind Kind { get; init; }

    public bool IsRetryable { get; init; }

    /// <summary>
    /// How long the provider asked to wait before a retry.
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }

    public string? Detail { get; init; }

    /// <summary>
    /// The exception behind the error, kept in memory only.
    /// </summary>
    [JsonIgnore]
    public Exception? Exception { get; init; }
}
