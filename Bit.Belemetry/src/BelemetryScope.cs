namespace Bit.Belemetry;

/// <summary>
/// `?` Instrumentation scope that produced telemetry. <see cref="BelemetryScope.Default"/>
/// identifies this Bit.Belemetry package.
/// </summary>
public sealed record BelemetryScope(string Name, string? Version = null)
{
    /// <summary>
    /// Records compare by value, so any scope with Name "Bit.Belemetry" and no version equals
    /// Default.
    /// </summary>
    public static BelemetryScope Default { get; } = new("Bit.Belemetry");
}
