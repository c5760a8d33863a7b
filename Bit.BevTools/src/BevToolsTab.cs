using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// Base for panel tabs: the host panel cascades itself, supplying the shared <see cref="Session"/> and
/// <see cref="Ui"/>, and a <see langword="long"/> revision cascaded under the name <c>bev-rev</c>.
/// </summary>
public abstract class BevToolsTab : ComponentBase
{
    [CascadingParameter]
    public BevToolsPanel Host { get; set; } = default!;

    /// <summary>
    /// This changes when the session changes, and the new value re-renders the tab.
    /// </summary>
    [CascadingParameter(Name = "bev-rev")]
    public long Revision { get; set; }

    /// <summary>
    /// Valid only once the host panel has cascaded itself.
    /// </summary>
    protected BevToolsSession Session => Host.Session;

    protected BevToolsUiState Ui => Host.Ui;
}
