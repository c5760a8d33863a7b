namespace Bit.BlazorUI;

/// <summary>A content part that carries an error. Renders a destructive error card.</summary>
public sealed class BitAiErrorPart : BitAiMessagePart
{
    /// <summary>Creates an error part carrying <paramref name="error"/>.</summary>
    public BitAiErrorPart(BitAiError error, string? partId = null) : base(partId)
    {
        ArgumentNullException.ThrowIfNull(error);
        Error = error;
    }

    /// <inheritdoc/>
    public override string Kind => "error";

    /// <summary>The error this part carries.</summary>
    public BitAiError Error { get; }
}
