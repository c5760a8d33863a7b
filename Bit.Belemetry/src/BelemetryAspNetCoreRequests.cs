/*
 * Subscribes a MeterListener to the hosting meter's request duration histogram and copies each
 * measurement's tags onto Activity.Current. This happens only when that activity is a recorded,
 * still running ASP.NET Core request. GetSpanName builds "method route" names from those tags, and
 * EnableNativeTags sets an AppContext switch to false unless it is already set.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Bit.Belemetry;

/// <summary>
/// Copies the tags ASP.NET Core records on its request duration measurement onto the current
/// request activity, where the activity does not already carry them.
/// </summary>
internal sealed class BelemetryAspNetCoreRequests : IDisposable
{
    private readonly MeterListener _listener;

    public BelemetryAspNetCoreRequests()
    {
        _listener = new MeterListener
        {
            // Listen only to the request duration histogram of the hosting meter.
            InstrumentPublished = (instrument, listener) =>
            {
                if (instrument.Name == "http.server.request.duration" && instrument.Meter.Name == "Microsoft.AspNetCore.Hosting") listener.EnableMeasurementEvents(instrument);
            }
        };
        _listener.SetMeasurementEventCallback<double>((_, _, tags, _) => Enrich(Activity.Current, tags));
        _listener.Start();
    }

    public static void EnableNativeTags()
    {
        // An app that set this switch itself keeps its own value.
        if (!AppContext.TryGetSwitch("Microsoft.AspNetCore.Hosting.SuppressActivityOpenTelemetryData", out _))
            AppContext.SetSwitch("Microsoft.AspNetCore.Hosting.SuppressActivityOpenTelemetryData", false);
    }

    internal static void Enrich(Activity? activity, ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        if (activity is null || activity.IsStopped || !activity.Recorded || activity.OperationName != "Microsoft.AspNetCore.Hosting.HttpRequestIn") return;

        foreach (var (key, value) in tags)
        {
            // Tags already on the activity win, and null values are skipped.
            if (value is not null && activity.GetTagItem(key) is null)
                activity.SetTag(key, value);
        }
    }

    internal static string? GetSpanName(string? method, string? route)
    {
        if (string.IsNullOrEmpty(method)) return null;

        // "_OTHER" is shown as HTTP, so with route "/x" it gives "HTTP /x"; with no route the name
        // is just the method.
        var displayMethod = method == "_OTHER" ? "HTTP" : method;
        return string.IsNullOrEmpty(route) ? displayMethod : displayMethod + " " + route;
    }

    public void Dispose()
    {
        _listener.Dispose();
    }
}
