using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// How the loader talks to Bit.BevTools.
/// </summary>
internal interface IBevToolsEntryPoint
{
    /// <summary>
    /// Keeps every member of the panel type through trimming, since that type is only reached
    /// through this property.
    /// </summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)]
    Type PanelType { get; }

    /// <summary>
    /// Registers BevTools' services, if it can run in this app; otherwise fills in why it will not.
    /// </summary>
    bool TryAddServices(IServiceCollection services, BevToolsLoaderContext context, out string reason);

    /// <summary>
    /// Attaches BevTools and hands back the attachment.
    /// </summary>
    IBevToolsAttachment Attach(IServiceProvider services, BevToolsLoaderContext context);

    /// <summary>
    /// Returns a scope for BevTools' own work, to be disposed when that work ends, or null when
    /// there is nothing to scope.
    /// </summary>
    IDisposable? BeginOwnWork();
}

/// <summary>
/// The running BevTools connection, seen from the loader.
/// </summary>
internal interface IBevToolsAttachment : IDisposable
{
    /// <summary>
    /// Whether the attachment is enabled.
    /// </summary>
    bool IsEnabled { get; }
    /// <summary>
    /// Why the attachment is enabled or disabled.
    /// </summary>
    string Reason { get; }

    /// <summary>
    /// Opens the panel, and reports why it did not, or null when it did.
    /// </summary>
    string? Open(string panelId, string? query);
}
