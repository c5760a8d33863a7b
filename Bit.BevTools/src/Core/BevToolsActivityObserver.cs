/*
 * Subscribes once per process to the framework's component activities and meters and turns them
 * into per-session data. When a HandleEvent, Navigate or RouteChange activity stops, it becomes an
 * entry on the timeline of the resolved session. The session's components are then refreshed with
 * that entry as the current trigger. Parameter-update and event-handler durations are summed per
 * component type in the session's TypeMetrics. Three static flags record which kinds of
 * instrumentation have been seen at all, even when no session took the data.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Bit.BevTools;

/// <summary>
/// Listens to the framework's component instrumentation (the "Microsoft.AspNetCore.Components" activity
/// source and meters): UI events and navigations go to the timeline of the session they ran in, and the
/// lifecycle timings to its per-type metrics.
/// </summary>
internal static class BevToolsActivityObserver
{
    private const string SourceName = "Microsoft.AspNetCore.Components";
    private const string TypeTag = "aspnetcore.components.type";
    private static readonly object Lock = new();
    private static ActivityListener? _activities;
    private static MeterListener? _meters;

    /// <summary>
    /// Set when any HandleEvent activity stops, before the session check; nothing here resets it.
    /// </summary>
    public static bool HandleEventActivitiesObserved { get; private set; }

    /// <summary>
    /// Set by any render_diff measurement, with no session or type needed.
    /// </summary>
    public static bool BatchMetricsObserved { get; private set; }

    /// <summary>
    /// Set by update_parameters durations only; handle_event durations leave it false.
    /// </summary>
    public static bool LifecycleMetricsObserved { get; private set; }

    public static bool IsBevToolsOwnComponent(string typeName) => typeName.StartsWith("Bit.BevTools.", StringComparison.Ordinal);

    /// <summary>The type name without generic arguments, as the framework's meters write it.</summary>
    public static string TypeKey(string typeName) => typeName.IndexOf('[') is var bracket and > 0 ? typeName[..bracket] : typeName;

    /// <summary>The type name without its namespace: "Shop.Pages.Cart" gives "Cart".</summary>
    public static string Shorten(string typeName)
    {
        var key = TypeKey(typeName);
        // Worked example: "Shop.Grid`1[[System.Int32]]" loses its brackets in TypeKey, then its
        // arity here, giving "Grid"; a nested "Shop.Outer+Inner" gives "Outer.Inner".
        var tick = key.IndexOf('`');
        if (tick > 0)
            key = key[..tick];
        return key[(key.LastIndexOf('.') + 1)..].Replace('+', '.');
    }

    /// <summary>
    /// Metrics also need a started meter listener, which Start leaves null when metrics are
    /// unsupported.
    /// </summary>
    public static (bool HasSource, bool HasMetrics) Observed(BevToolsSession session)
        => (session.Options.UseFrameworkInstrumentation && _activities is not null,
            session.Options.UseFrameworkInstrumentation && _meters is not null && BevToolsCapabilityReport.MetricsAreSupported());

    /// <summary>Starts the listeners once per process.</summary>
    public static void Start()
    {
        lock (Lock)
        {
            // The lock plus this check keep repeated or concurrent calls to a single activity
            // listener.
            if (_activities is not null)
                return;
            _activities = new ActivityListener
            {
                // The circuits' source too: with its activities on, the component activities name their circuit.
                ShouldListenTo = source => source.Name.StartsWith(SourceName, StringComparison.Ordinal),
                Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
                ActivityStarted = OnStarted,
                ActivityStopped = OnStopped,
            };
            ActivitySource.AddActivityListener(_activities);

            // Returning here leaves _activities set, so later calls return early and never start
            // meters.
            if (!BevToolsCapabilityReport.MetricsAreSupported())
                return;
            _meters = new MeterListener
            {
                InstrumentPublished = (instrument, listener) =>
                {
                    if (instrument.Meter.Name.StartsWith(SourceName, StringComparison.Ordinal))
                        listener.EnableMeasurementEvents(instrument);
                },
            };
            // Both callbacks go to one handler; long values widen to double.
            _meters.SetMeasurementEventCallback<double>((instrument, value, tags, _) => OnMeasurement(instrument.Name, value, tags));
            _meters.SetMeasurementEventCallback<long>((instrument, value, tags, _) => OnMeasurement(instrument.Name, value, tags));
            _meters.Start();
        }
    }

    /// <summary>
    /// Only an enabled, capturing session not doing its own work qualifies. With no circuit id, as
    /// OnMeasurement calls it, the choice is left to the resolver.
    /// </summary>
    private static BevToolsSession? SessionOf(string? circuitId = null)
        => BevToolsSessionResolver.Resolve(circuitId) is { IsEnabled: true, IsCapturing: true } session && !session.IsOwnWork ? session : null;

    private static void OnStarted(Activity activity)
    {
        // The framework sets the tags as the event is dispatched, so what it was is read when it stops.
    }

    private static void OnStopped(Activity activity)
    {
        var kind = activity.OperationName switch
        {
            SourceName + ".HandleEvent" => BevToolsEventKind.UiEvent,
            SourceName + ".Navigate" or SourceName + ".RouteChange" => BevToolsEventKind.Navigation,
            _ => (BevToolsEventKind?)null,
        };
        if (kind is null)
            return;
        if (kind == BevToolsEventKind.UiEvent)
            HandleEventActivitiesObserved = true;
        // The circuit id tag picks the circuit's session when the framework sets it.
        if (SessionOf(activity.GetTagItem("aspnetcore.components.circuit.id") as string) is not { } session)
            return;
        var typeName = activity.GetTagItem(TypeTag) as string;
        // The panel's own controls are BevTools' work, not the app's.
        if (typeName is not null && IsBevToolsOwnComponent(typeName))
            return;
        var attribute = activity.GetTagItem("aspnetcore.components.attribute.name") as string;
        var method = activity.GetTagItem("code.function.name") as string ?? activity.GetTagItem("aspnetcore.components.method") as string;
        var route = activity.GetTagItem("aspnetcore.components.route") as string;
        // Matches by type name without generic arguments. With several live instances of a type,
        // the last one in All is credited.
        var record = typeName is null ? null : session.Components.All.LastOrDefault(r => !r.IsDisposed && r.TypeName == TypeKey(typeName));
        if (record?.IsBevTools == true)
            return;
        var id = session.Timeline.Record(new BevToolsEvent
        {
            Kind = kind.Value,
            Category = kind == BevToolsEventKind.UiEvent ? "event" : "navigation",
            Title = kind == BevToolsEventKind.UiEvent
                ? (attribute ?? "event") + (method is null ? "" : " → " + method)
                : "Navigate to " + session.Redactor.RedactUrl(route ?? activity.DisplayName),
            Timestamp = activity.StartTimeUtc,
            DurationMs = activity.Duration.TotalMilliseconds,
            Severity = activity.Status == ActivityStatusCode.Error ? BevToolsSeverity.Error : BevToolsSeverity.Info,
            ComponentInstanceId = record?.InstanceId,
            ComponentName = record?.DisplayName ?? (typeName is null ? null : Shorten(typeName)),
        });
        // When Record returns 0, the refresh and Touch are both skipped.
        if (id == 0)
            return;
        // Renders the event caused are noticed now, with the event as their trigger.
        var previous = session.CurrentTriggerEventId;
        // The finally restores the earlier trigger even if Refresh throws, so later renders aren't
        // blamed on this event.
        session.CurrentTriggerEventId = id;
        try
        {
            session.Components.Refresh(render: false);
        }
        finally
        {
            session.CurrentTriggerEventId = previous;
        }
        session.Touch();
    }

    private static void OnMeasurement(string name, double value, ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        string? typeName = null;
        // If several type tags appear, the last one wins.
        foreach (var tag in tags)
            if (tag.Key == TypeTag)
                typeName = tag.Value as string;

        // Checked before the type and session filters, so the flag reflects the framework alone.
        if (name.StartsWith("aspnetcore.components.render_diff", StringComparison.Ordinal))
        {
            BatchMetricsObserved = true;
            return;
        }
        var parameters = name == "aspnetcore.components.update_parameters.duration";
        if (!parameters && name != "aspnetcore.components.handle_event.duration")
            return;
        if (parameters)
            LifecycleMetricsObserved = true;
        if (typeName is null || IsBevToolsOwnComponent(typeName) || SessionOf() is not { } session)
            return;

        var key = TypeKey(typeName);
        // Scaled by 1000 to milliseconds: 0.0125 becomes 12.5.
        var ms = value * 1000;
        // Measurements can come from several threads; the lock covers both the insert and the
        // counter updates.
        lock (session.TypeMetrics)
        {
            if (!session.TypeMetrics.TryGetValue(key, out var metrics))
                session.TypeMetrics[key] = metrics = new BevToolsLifecycleTypeMetrics { TypeName = key, DisplayName = Shorten(key) };
            if (parameters)
            {
                metrics.ParameterUpdates++;
                metrics.ParameterUpdateMs += ms;
                metrics.MaxParameterUpdateMs = Math.Max(metrics.MaxParameterUpdateMs, ms);
            }
            else
            {
                // Event handlers keep only a count and a total, with no maximum.
                metrics.EventHandlers++;
                metrics.EventHandlerMs += ms;
            }
        }
    }
}
