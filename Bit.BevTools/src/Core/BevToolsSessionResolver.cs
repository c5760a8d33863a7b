namespace Bit.BevTools;

/// <summary>
/// Finds the session of the current async flow for code that has no service scope at hand (loggers,
/// HTTP handlers, filters), and marks the flows that are BevTools' own work.
/// </summary>
internal static class BevToolsSessionResolver
{
    private static readonly AsyncLocal<BevToolsSession?> Current = new();
    private static readonly List<WeakReference<BevToolsSession>> Live = [];

    public static int LiveSessionCount
    {
        get { lock (Live) return Live.Count(r => r.TryGetTarget(out var s) && !s.IsDisposed); }
    }

    /// <summary>True while BevTools' own work runs in this flow.</summary>
    public static bool IsBevToolsWork => BevToolsHooks.IsOwnWork;

    /// <summary>The session of this flow; with one session alive in the process, that one.</summary>
    public static BevToolsSession? Resolve()
    {
        if (Current.Value is { IsDisposed: false } current)
            return current;
        // Work a UI event or navigation started runs under the framework's activity, which names its circuit.
        for (var activity = System.Diagnostics.Activity.Current; activity is not null; activity = activity.Parent)
        {
            if (activity.GetTagItem("aspnetcore.components.circuit.id") is string circuitId
                && Circuits.TryGetValue(circuitId, out var reference) && reference.TryGetTarget(out var byCircuit) && !byCircuit.IsDisposed)
                return byCircuit;
        }
        lock (Live)
        {
            var live = Live.Select(r => r.TryGetTarget(out var s) ? s : null).Where(s => s is { IsDisposed: false }).ToArray();
            return live.Length == 1 ? live[0] : null;
        }
    }

    /// <summary>Makes <paramref name="session"/> the one this flow (and what it starts) resolves to.</summary>
    public static void NoteCurrentContext(BevToolsSession session)
    {
        Current.Value = session;
        lock (Live)
        {
            Live.RemoveAll(r => !r.TryGetTarget(out var s) || s.IsDisposed);
            if (!Live.Any(r => r.TryGetTarget(out var s) && ReferenceEquals(s, session)))
                Live.Add(new WeakReference<BevToolsSession>(session));
        }
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, WeakReference<BevToolsSession>> Circuits = new(StringComparer.Ordinal);

    /// <summary>The session of a Blazor Server circuit, else whatever <see cref="Resolve()"/> finds.</summary>
    public static BevToolsSession? Resolve(string? circuitId)
        => circuitId is not null && Circuits.TryGetValue(circuitId, out var reference) && reference.TryGetTarget(out var session) && !session.IsDisposed
            ? session
            : Resolve();

    public static void NoteCircuit(string circuitId, BevToolsSession session)
    {
        Circuits[circuitId] = new WeakReference<BevToolsSession>(session);
        NoteCurrentContext(session);
    }

    public static void ForgetCircuit(string circuitId) => Circuits.TryRemove(circuitId, out _);

    public static void Forget(BevToolsSession session)
    {
        lock (Live) Live.RemoveAll(r => !r.TryGetTarget(out var s) || ReferenceEquals(s, session));
    }

    /// <summary>Marks this flow as BevTools' own work until disposed.</summary>
    public static IDisposable BeginBevToolsWork() => BevToolsHooks.BeginOwnWork();
}
