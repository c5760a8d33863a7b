namespace Bit.BevTools;

/// <summary>
/// Runs the diagnostic rules (the built-in ones and the extensions') over the session and keeps what
/// they found, the last <see cref="BevToolsOptions.MaxFindings"/> of them.
/// </summary>
public sealed class BevToolsDiagnosticsEngine(BevToolsSession session)
{
    private readonly List<BevToolsDiagnosticRecord> _findings = [];
    private readonly HashSet<string> _dismissed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _cleared = new(StringComparer.Ordinal);
    private long _evaluatedVersion = -1;

    public IReadOnlyList<IBevToolsDiagnosticRule> Rules { get; } =
        [.. BevToolsDiagnosticRules.BuiltIn.Concat(session.Registry.Rules).Where(r => !session.Options.Diagnostics.DisabledRules.Contains(r.Id))];

    public BevToolsDiagnosticRecord[] Findings
    {
        get { lock (_findings) return [.. _findings]; }
    }

    /// <summary>Whether something was recorded since the last evaluation.</summary>
    public bool IsStale => _evaluatedVersion != session.Version;

    /// <summary>Runs the rules, unless nothing changed since the last run and <paramref name="force"/> is false.</summary>
    public void Evaluate(bool force)
    {
        if (!force && !IsStale)
            return;

        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var context = new BevToolsDiagnosticContext(session);
        var now = DateTimeOffset.UtcNow;
        var added = false;
        foreach (var rule in Rules)
        {
            IEnumerable<BevToolsDiagnostic> found;
            try
            {
                found = rule.Evaluate(context).ToArray();
            }
            catch
            {
                // A failing rule finds nothing; the others still run.
                continue;
            }

            foreach (var diagnostic in found)
                added |= Note(diagnostic, now);
        }

        // A new finding redraws the panel; the version it brings is already evaluated.
        if (added)
            session.Touch();
        _evaluatedVersion = session.Version;
        session.Overhead.AddDiagnostics(System.Diagnostics.Stopwatch.GetTimestamp() - started);
    }

    private bool Note(BevToolsDiagnostic diagnostic, DateTimeOffset now)
    {
        lock (_findings)
        {
            var key = diagnostic.EffectiveFingerprint;
            if (_cleared.Contains(key))
                return false;
            if (_findings.FirstOrDefault(f => f.Diagnostic.EffectiveFingerprint == key) is { } known)
            {
                known.Diagnostic = diagnostic;
                known.LastSeen = now;
                if (diagnostic.Severity > known.HighestSeverity)
                    known.HighestSeverity = diagnostic.Severity;
                return false;
            }

            _findings.Add(new BevToolsDiagnosticRecord
            {
                Diagnostic = diagnostic,
                FirstSeen = now,
                LastSeen = now,
                Dismissed = _dismissed.Contains(key),
                HighestSeverity = diagnostic.Severity,
            });
            if (_findings.Count > Math.Max(1, session.Options.MaxFindings))
                _findings.RemoveAt(0);
        }
        return true;
    }

    /// <summary>Hides the finding with this fingerprint, now and when it is found again.</summary>
    public void Dismiss(string fingerprint)
    {
        lock (_findings)
        {
            _dismissed.Add(fingerprint);
            foreach (var finding in _findings.Where(f => f.Diagnostic.EffectiveFingerprint == fingerprint))
                finding.Dismissed = true;
        }
        session.Touch();
    }

    /// <summary>Empties the list; what it held is not listed again when found again, until <see cref="Rerun"/>.</summary>
    public void Clear()
    {
        lock (_findings)
        {
            _cleared.UnionWith(_findings.Select(f => f.Diagnostic.EffectiveFingerprint));
            _findings.Clear();
        }
        _evaluatedVersion = -1;
    }

    /// <summary>Runs the rules now, bringing back what <see cref="Clear"/> removed (the Re-run button).</summary>
    public void Rerun()
    {
        lock (_findings) _cleared.Clear();
        Evaluate(true);
    }
}

/// <summary>What the rules see of the session.</summary>
internal sealed class BevToolsDiagnosticContext(BevToolsSession session) : IBevToolsDiagnosticContext
{
    private BevToolsEvent[]? _events;
    private IReadOnlyList<BevToolsComponentSnapshot>? _components;

    public DateTimeOffset Now { get; } = DateTimeOffset.UtcNow;

    public string Platform => session.Platform;

    internal BevToolsSession Session => session;

    public IReadOnlyList<BevToolsEvent> Events => _events ??= session.Timeline.Snapshot();

    public IReadOnlyList<BevToolsComponentSnapshot> Components => _components ??=
        [.. session.Components.All.Where(c => !c.IsBevTools).Select(c => c.ToSnapshot())];

    public bool IsFrameworkInternal(long instanceId)
        => session.Components.Get(instanceId)?.Type.Namespace?.StartsWith("Microsoft.AspNetCore.", StringComparison.Ordinal) == true;

    public IEnumerable<BevToolsEvent> EventsInWindow(BevToolsEventKind kind, TimeSpan window)
        => Events.Where(e => e.Kind == kind && Now - e.Timestamp <= window);

    public T GetOptions<T>() where T : class
        => session.Options as T ?? session.Options.Diagnostics as T ?? throw new InvalidOperationException($"No options of type {typeof(T).Name}.");
}
