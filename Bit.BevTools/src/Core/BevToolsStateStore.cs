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
    private readonly Dictionary<BevToolsStateProviderEntry, IReadOnlyDictionary<string, string>> _initial = [];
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

    public BevToolsStateProviderEntry[] Entries
    {
        get { lock (_entries) return [.. _entries]; }
    }

    public void Add(IBevToolsStateProvider provider, string origin)
    {
        var entry = new BevToolsStateProviderEntry { Provider = provider, Origin = origin };
        // The state as found, so the first change has something to differ from.
        var initial = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            Flatten(provider.GetSnapshot(), "", 0, initial);
        }
        catch (Exception ex)
        {
            entry.Error = ex.GetType().Name + ": " + BevToolsRedactor.RedactText(ex.Message);
        }
        lock (_entries)
        {
            _entries.Add(entry);
            _initial[entry] = initial;
        }
        provider.Changed += info => OnChanged(entry, info);
    }

    private void OnChanged(BevToolsStateProviderEntry entry, BevToolsStateChangeInfo info)
    {
        if (!_session.IsCapturing)
            return;

        var snapshot = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            Flatten(entry.Provider.GetSnapshot(), "", 0, snapshot);
            entry.Error = null;
        }
        catch (Exception ex)
        {
            entry.Error = ex.GetType().Name + ": " + BevToolsRedactor.RedactText(ex.Message);
        }
        IReadOnlyDictionary<string, string> before;
        lock (_entries)
            before = entry.Changes.Count > 0 ? entry.Changes[^1].Snapshot : _initial.GetValueOrDefault(entry) ?? new Dictionary<string, string>();

        var change = new BevToolsStateChangeRecord
        {
            Id = Interlocked.Increment(ref _nextId),
            At = DateTimeOffset.UtcNow,
            Action = info.Action ?? "changed",
            Detail = info.Detail,
            Snapshot = snapshot,
            Changes = Diff(before, snapshot),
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

    /// <summary>The state as path → shown value, leaves only, through the inspector (so redacted and within its limits).</summary>
    private void Flatten(object? value, string path, int depth, Dictionary<string, string> into)
    {
        var node = _session.Inspector.Describe(path.Length == 0 ? "state" : path[(path.LastIndexOf('/') + 1)..], value, "");
        if (!node.IsExpandable || depth >= _session.Options.MaxInspectionDepth || into.Count >= 1000)
        {
            into[path.Length == 0 ? "(state)" : path] = node.Display;
            return;
        }
        foreach (var child in _session.Inspector.Children(value, ""))
        {
            var childPath = path.Length == 0 ? child.Name : path + "/" + child.Name;
            if (child.IsExpandable && TryChildValue(value, child.Name, out var childValue))
                Flatten(childValue, childPath, depth + 1, into);
            else
                into[childPath] = child.Display;
        }
    }

    private static bool TryChildValue(object? value, string name, out object? child)
    {
        child = null;
        if (value is null)
            return false;
        if (value is System.Collections.IDictionary dictionary)
        {
            foreach (System.Collections.DictionaryEntry item in dictionary)
                if (Convert.ToString(item.Key, System.Globalization.CultureInfo.InvariantCulture) == name)
                {
                    child = item.Value;
                    return true;
                }
            return false;
        }
        if (value is System.Collections.IEnumerable items and not string && name.StartsWith('[') && int.TryParse(name[1..^1], out var index))
        {
            child = items.Cast<object?>().Skip(index).FirstOrDefault();
            return true;
        }
        var member = value.GetType().GetProperty(name) as System.Reflection.MemberInfo ?? value.GetType().GetField(name);
        try
        {
            child = member is System.Reflection.PropertyInfo property ? property.GetValue(value) : (member as System.Reflection.FieldInfo)?.GetValue(value);
            return member is not null;
        }
        catch
        {
            return false;
        }
    }

    internal static IReadOnlyList<BevToolsStateDiff> Diff(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after)
    {
        var diffs = new List<BevToolsStateDiff>();
        foreach (var (path, value) in after)
        {
            if (!before.TryGetValue(path, out var old))
                diffs.Add(new(path, "added", null, value));
            else if (old != value)
                diffs.Add(new(path, "changed", old, value));
        }
        foreach (var (path, old) in before)
            if (!after.ContainsKey(path))
                diffs.Add(new(path, "removed", old, null));
        return diffs;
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
