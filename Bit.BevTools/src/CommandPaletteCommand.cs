/*
 * Declares what a BevTools command exchanges with its host: a record that describes a feature's
 * status, the contract each command implements, and the context a command calls to open panels,
 * select items and report back.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;

namespace Bit.BevTools;

public sealed record BevToolsCapability(
    string Area,
    string Name,
    BevToolsCapabilityStatus Status,
    string Explanation)
{
    /// <summary>
    /// Defaults to "All" unless an object initializer sets it.
    /// </summary>
    public string Platforms { get; init; } = "All";
}

public interface IBevToolsCommand
{
    string Id { get; }
    string Title { get; }
    string Category { get; }
    IReadOnlyList<string> Keywords => Array.Empty<string>();
    bool AcceptsArgument => false;
    Task ExecuteAsync(IBevToolsCommandContext context, string? argument);
}

public interface IBevToolsCommandContext
{
    IServiceProvider Services { get; }
    void ShowPanel(string panelId, string? query = null);
    void SelectComponent(long instanceId);
    void SelectEvent(long eventId);
    void PersistPreferences() { }
    void RefreshView() { }
    /// <summary>
    /// Returns false by default, so a host that does not override it reports that the text was not
    /// copied.
    /// </summary>
    Task<bool> CopyTextAsync(string text) => Task.FromResult(false);
    Task<bool> DownloadTextAsync(string fileName, string content, string contentType = "text/plain") => Task.FromResult(false);
    void Notify(string message);
}
