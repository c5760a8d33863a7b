namespace Bit.BevTools;

/// <summary>What the panel shows: whether it is open, which tab, what is selected, each tab's filter and view.</summary>
public sealed class BevToolsUiState(BevToolsSession session)
{
    private readonly Dictionary<string, string> _queries = new(StringComparer.Ordinal);

    public bool IsOpen { get; set; }

    public string ActivePanel { get; set; } = "components";

    public bool CommandPaletteOpen { get; set; }

    public long? SelectedComponentId { get; set; }

    public long? SelectedEventId { get; set; }

    public long? SelectedErrorId { get; set; }

    public long? SelectedHttpId { get; set; }

    public long? SelectedLogId { get; set; }

    public string? SelectedStateProvider { get; set; }

    public bool ShowHiddenComponents { get; set; }

    public bool FlashRenders { get; set; }

    public HashSet<long> CollapsedTreeNodes { get; } = [];

    public HashSet<BevToolsEventKind> HiddenTimelineKinds { get; } = [];

    internal BevToolsLogsView Logs { get; } = new();

    internal BevToolsNetworkView Network { get; } = new();

    internal BevToolsProfilerView Profiler { get; } = new();

    internal BevToolsErrorsView Errors { get; } = new();

    /// <summary>Raised when the panel should redraw for a change of what it shows.</summary>
    public event Action? Changed;

    public string GetQuery(string tab) => _queries.GetValueOrDefault(tab, "");

    public void SetQuery(string tab, string? value)
    {
        _queries[tab] = value ?? "";
        Touch();
    }

    /// <summary>Opens the panel on <paramref name="panelId"/> (the current tab when null) with its filter set to <paramref name="query"/>.</summary>
    public void Open(string? panelId, string? query)
    {
        IsOpen = true;
        if (panelId is not null)
        {
            ActivePanel = panelId;
            if (query is not null)
                _queries[panelId] = query;
        }
        Touch();
    }

    public void Touch()
    {
        Changed?.Invoke();
        session.Touch();
    }
}
