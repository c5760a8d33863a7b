using System;
using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// Configures .NET metrics capture and export.
/// </summary>
public sealed class BelemetryMetricsOptions
{
    /// <summary>Backing store for <see cref="ExportInterval"/>.</summary>
    private TimeSpan exportInterval = TimeSpan.FromSeconds(60);
    /// <summary>Backing store for <see cref="Temporality"/>.</summary>
    private BelemetryMetricTemporality temporality = BelemetryMetricTemporality.Cumulative;
    /// <summary>Backing store for <see cref="HistogramBoundaries"/>.</summary>
    private double[] histogramBoundaries = System.Array.Empty<double>();
    /// <summary>Backing store for <see cref="CardinalityLimit"/>.</summary>
    private int cardinalityLimit = 2_000;
    /// <summary>Gets the meter names and wildcard patterns to listen to.</summary>
    public List<string> Meters { get; } = new()
    {
        "System.Net.Http",
        "Microsoft.AspNetCore.Components*",
        "System.Runtime"
    };

    /// <summary>Gets how often metrics are collected and exported.</summary>
    public TimeSpan ExportInterval { get => exportInterval; set => exportInterval = value; }

    /// <summary>Gets the metrics aggregation temporality.</summary>
    public BelemetryMetricTemporality Temporality { get => temporality; set => temporality = value; }

    /// <summary>
    /// Gets the default explicit histogram boundaries used when a view does not
    /// define a higher-priority instrument-specific boundary.
    /// </summary>
    public double[] HistogramBoundaries { get => histogramBoundaries; set => histogramBoundaries = value; }

    /// <summary>Gets the maximum distinct metric streams per metric.</summary>
    public int CardinalityLimit { get => cardinalityLimit; set => cardinalityLimit = value; }

    /// <summary>Gets the default histogram bucket boundaries.</summary>
    public static readonly double[] DefaultHistogramBoundaries =
    [
        0, 5, 10, 25, 50, 75, 100, 250, 500, 750, 1000, 2500, 5000, 7500, 10000
    ];
}
