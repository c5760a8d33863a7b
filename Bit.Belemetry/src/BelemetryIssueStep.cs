using System;

namespace Bit.Belemetry;

/// <summary>
/// One step in an issue's repro path — a user interaction recorded for triage.
/// </summary>
public sealed record BelemetryIssueStep(
    DateTimeOffset Time,
    string Text,
    string? TraceId = null,
    string? Evidence = null);
