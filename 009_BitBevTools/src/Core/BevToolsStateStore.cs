using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// The state providers of the session (from extensions and from the app's services) and the changes
/// they reported, the last <see cref="BevToolsOptions.MaxStateChangesPerProvider"/> of each kept.
/// </summary>
public sealed class BevToolsStateStore
{
    private readonly BevToolsSession _session;
    private readonly List<BevToolsStateProviderEntry> _entries = [];
    private long _nextId;

    public BevToolsStateStore(BevToolsSession session)
    {
        _session = session;
        foreach (var factory in session.Registry.StateProviderFactories)
        {
            try
            {
                Add(factory(session.Services), "extension");
            }
            catch
            {
                // A provider that cannot be created is left out; the others still work.
            }
        }
    }

    public IReadOnlyList<BevToolsStateProviderEntry> Entries
    {
        get { lock (_entries) return [.. _entries]; }
    }

    public void Add(IBevToolsStateProvider provider, string origin)
    {
        var entry = new BevToolsStateProviderEntry { Provider = provider, Origin = origin };
        lock (_entries) _entries.Add(entry);
        provider.Changed += info => OnChanged(entry, info);
    }

    private void OnChanged(BevToolsStateProviderEntry entry, BevToolsStateChangeInfo info)
    {
        if (!_session.IsCapturing)
            return;

        object? snapshot = null;
        try
        {
            snapshot = entry.Provider.GetSnapshot();
            entry.Error = null;
        }
        catch (Exception ex)
        {
            entry.Error = ex.GetType().Name + ": " + BevToolsRedactor.RedactText(ex.Message);
        }

        var change = new BevToolsStateChangeRecord
        {
            Id = Interlocked.Increment(ref _nextId),
            At = DateTimeOffset.UtcNow,
            Action = info.Action ?? "changed",
            Detail = info.Detail,
            Snapshot = snapshot,
            RestoreToken = info.RestoreToken,
            TriggerEventId = _session.CurrentTriggerEventId,
        };
        change.TimelineEventId = _session.Timeline.Record(new BevToolsEvent
        {
            Kind = BevToolsEventKind.StateChange,
            Category = entry.Name,
            Title = $"{entry.Name}: {change.Action}",
            Detail = info.Detail,
            ParentEventId = _session.CurrentTriggerEventId,
        });
        lock (_entries)
        {
            entry.Changes.Add(change);
            if (entry.Changes.Count > Math.Max(1, _session.Options.MaxStateChangesPerProvider))
                entry.Changes.RemoveAt(0);
            entry.ChangeCount++;
            entry.LastChangedAt = change.At;
        }
        _session.Touch();
    }

    /// <summary>Goes back to the state of the change <paramref name="changeId"/>; the answer says what happened.</summary>
    public async Task<string> RestoreAsync(long changeId)
    {
        if (!_session.AllowsStateRestore)
            return "Restoring state needs full value access.";

        foreach (var entry in Entries)
        {
            var change = entry.Changes.FirstOrDefault(c => c.Id == changeId);
            if (change is null)
                continue;
            if (change.RestoreToken is null || entry.Provider is not IBevToolsStateRestorer restorer)
                return $"{entry.Name} cannot go back to that state.";
            await restorer.RestoreAsync(change.RestoreToken);
            return $"{entry.Name} restored to the state after '{change.Action}'.";
        }

        return "No such state change.";
    }
}
