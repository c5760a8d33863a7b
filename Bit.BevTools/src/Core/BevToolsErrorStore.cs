using System.Diagnostics;

namespace Bit.BevTools;

/// <summary>
/// The exceptions seen in the session. A repeat of the same error (same type, message template and
/// throw site) is counted on the first record rather than kept again.
/// </summary>
public sealed class BevToolsErrorStore(BevToolsSession session)
{
    private readonly BevToolsRingBuffer<BevToolsErrorRecord> _records = new(session.Options.MaxErrors);
    private long _nextId;

    public int TotalOccurrences => _records.ToArray().Sum(r => r.Count);

    public BevToolsErrorRecord? Find(long id) => _records.FindByKey(r => r.Id, id);

    public BevToolsErrorRecord[] Snapshot() => _records.ToArray();

    public void Clear() => _records.Clear();

    /// <summary>Records an exception seen by <paramref name="source"/> (a logger, an event handler, the renderer).</summary>
    public BevToolsErrorRecord? Add(Exception exception, string source, BevToolsComponentRecord? component = null)
    {
        if (!session.IsCapturing)
            return null;

        if (component is not null)
            component.ErrorCount++;
        var template = BevToolsErrorCenter.Template(BevToolsRedactor.RedactText(exception.Message));
        var site = exception.StackTrace is { } trace ? trace.Split('\n', 2)[0].Trim() : "";
        var fingerprint = $"{exception.GetType().FullName}|{template}|{site}";
        if (_records.FindLast(r => r.Fingerprint == fingerprint) is { } seen)
        {
            seen.Count++;
            seen.LastSeen = DateTimeOffset.UtcNow;
            session.Touch();
            return seen;
        }

        var record = new BevToolsErrorRecord
        {
            Id = Interlocked.Increment(ref _nextId),
            At = DateTimeOffset.UtcNow,
            LastSeen = DateTimeOffset.UtcNow,
            Source = source,
            ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
            Message = BevToolsRedactor.RedactText(exception.Message),
            MessageTemplate = template,
            StackTrace = exception.StackTrace,
            ThrowSite = BevToolsThrowSite.From(exception),
            Group = exception.GetType().Name,
            ComponentInstanceId = component?.InstanceId,
            ComponentName = component?.DisplayName,
            PrecedingEventId = session.CurrentTriggerEventId,
            Fingerprint = fingerprint,
            InnerError = exception.InnerException is { } inner ? inner.GetType().Name + ": " + BevToolsRedactor.RedactText(inner.Message) : null,
        };
        _records.Add(record);
        record.TimelineEventId = session.Timeline.Record(new BevToolsEvent
        {
            Kind = BevToolsEventKind.Error,
            Category = source,
            Title = BevToolsErrorCenter.ShortTypeName(record.ExceptionType) + ": " + record.Message,
            Severity = BevToolsSeverity.Error,
            ParentEventId = session.CurrentTriggerEventId,
            ComponentInstanceId = component?.InstanceId,
            ComponentName = component?.DisplayName,
            Data = new() { ["errorId"] = record.Id },
        });
        return record;
    }
}

/// <summary>Names and groups exceptions.</summary>
public static class BevToolsErrorCenter
{
    /// <summary>"System.InvalidOperationException" → "InvalidOperationException".</summary>
    public static string ShortTypeName(string typeName)
        => typeName.LastIndexOf('.') is var dot and >= 0 ? typeName[(dot + 1)..] : typeName;

    /// <summary>The message with numbers, ids and quoted values replaced, so repeats of one error group together.</summary>
    public static string Template(string message)
        => System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(message, "'[^']*'|\"[^\"]*\"", "'…'"),
            @"\b[0-9a-fA-F]{8}-[0-9a-fA-F-]{27}\b|\b\d+\b", "#");
}

/// <summary>Where an exception was thrown, resolved to a source location when symbols allow it.</summary>
public sealed class BevToolsThrowSite
{
    private readonly StackFrame _frame;

    private BevToolsThrowSite(StackFrame frame) => _frame = frame;

    internal static BevToolsThrowSite? From(Exception exception)
        => new StackTrace(exception, fNeedFileInfo: true).GetFrames().FirstOrDefault(f => f.GetMethod() is not null) is { } frame ? new(frame) : null;

    /// <summary>"File.cs:12" when the frame has file information, else the method; null when neither.</summary>
    public string? Resolve()
    {
        if (_frame.GetFileName() is { } file)
            return $"{Path.GetFileName(file)}:{_frame.GetFileLineNumber()}";
        return _frame.GetMethod() is { } method ? $"{method.DeclaringType?.Name}.{method.Name}" : null;
    }
}
