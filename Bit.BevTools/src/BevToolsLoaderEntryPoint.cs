using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Bit.BevTools;

/// <summary>
/// The loader's only view of the BevTools assembly: a contract, not BevTools's types, because the two
/// are separate AssemblyLoadContexts and a reference to the assembly itself does not come in.
/// </summary>
internal sealed class BevToolsLoaderEntryPoint : IBevToolsEntryPoint
{
    /// <summary>
    /// Keeps every member of the panel type through trimming, because callers reach it only through
    /// this Type value.
    /// </summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)]
    public Type PanelType => typeof(BevToolsPanel);

    public bool TryAddServices(
        Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        BevToolsLoaderContext context,
        out string reason)
    {
        // Registered before the loader: honour the options that registration already holds.
        var existing = services.FirstOrDefault(d => d.ServiceType == typeof(BevToolsOptions))?
                               .ImplementationInstance as BevToolsOptions;
        // When the earlier registration left BevTools off, none of the loader's callbacks are
        // applied and the result is false.
        if (existing is not null)
        {
            reason = "AddBitBevToolsServices was called before AddBitBevToolsLoaderServices" +
                     (existing.ResolvedEnabled ? "." : ", and left BevTools off.");
            // A BevTools registered at startup loads nothing later, so the configurations the loader
            // was told about would otherwise be silently ignored whenever AddBitBevToolsServices
            // registered first.
            if (existing.ResolvedEnabled)
                ApplyStartupConfiguration(services, context);

            return existing.ResolvedEnabled;
        }

        bool enabled;

        // RegisterAtStartup is nullable, so both null and false go on to the normal enablement
        // check.
        if (context.Options.RegisterAtStartup is true)
        {
            enabled = true;
            reason = "BevToolsLoaderOptions.RegisterAtStartup was set to true.";
        }
        else
        {
            // This is a throwaway copy used only to decide enablement. The real registration below
            // forwards again into its own options.
            var probe = new BevToolsOptions();
            Forward(context.Options, probe);

            (enabled, reason) = BitBevTools.ResolveEnabled(services, probe);
        }

        if (!enabled)
        {
            // The appended text starts with a space because it follows a full sentence.
            reason += " BevTools is attached on demand instead.";
            return false;
        }

        BitBevTools.AddBitBevToolsServices(services, options =>
        {
            Forward(context.Options, options);

            // Set before the callbacks run, and Configure restores it afterwards, so no callback
            // can switch a forced registration off.
            if (context.Options.RegisterAtStartup is true)
                options.Enabled = true;

            // A skip of 0 means every callback named so far runs in this first registration.
            Configure(context.Options, options, skip: 0);
        });

        // Every callback named so far went into this registration; a later call applies only the ones after these.
        context.StartupConfigurationsApplied = context.Options.BevToolsConfigurations.Count;
        return true;
    }

    public IBevToolsAttachment Attach(IServiceProvider services, BevToolsLoaderContext context)
        => new Attachment(BevToolsRuntimeAttacher.Attach(services, configure: null, context, openedByLoader: true));

    /// <summary>
    /// <see cref="BevToolsLoaderContext.StartupConfigurationsApplied"/> is how far into
    /// <see cref="BevToolsLoaderOptions.BevToolsConfigurations"/> the earlier registration already got,
    /// so no callback runs twice.
    /// </summary>
    private static void ApplyStartupConfiguration(Microsoft.Extensions.DependencyInjection.IServiceCollection services, BevToolsLoaderContext context)
    {
        var configurations = context.Options.BevToolsConfigurations;
        var skip = context.StartupConfigurationsApplied;

        // An empty list, or no callbacks added since the last pass, leaves the registration
        // untouched.
        if (configurations.Count <= skip)
            return;

        // The assemblies the app starts with are fixed by the time this runs, and nothing later can
        // add one: a config naming one the app does not have can never come true - so the callbacks
        // are reported as not applied at all, and the registration BevTools already has stands as it was.
        if (!context.TryLoadAssembliesFromApp(out _, out var problem))
        {
            var message = "The ConfigureBevTools callbacks a later AddBitBevToolsLoaderServices call added were not applied: " +
                          problem +
                          " BevTools was registered at startup, before they were named, and a BevTools registered at startup loads nothing later. " +
                          "Name them in the first AddBitBevToolsLoaderServices call, or keep them among the assemblies the app starts with.";

            BitBevTools.AddBitBevToolsServices(services, options => options.ConfigurationProblems.Add(message));

            // The count advances even though nothing was applied, so a later call does not report
            // the same callbacks again.
            context.StartupConfigurationsApplied = configurations.Count;
            return;
        }

        // Only the callbacks after skip run. For example, with 2 applied and 5 named, indexes 2 to
        // 4 run.
        BitBevTools.AddBitBevToolsServices(services, options => Configure(context.Options, options, skip));

        context.StartupConfigurationsApplied = configurations.Count;
    }

    /// <summary>
    /// Runs <paramref name="skip"/>..the end of <see cref="BevToolsLoaderOptions.BevToolsConfigurations"/>
    /// against <paramref name="to"/>, keeping one pass's <see cref="BevToolsOptions.Enabled"/> choice
    /// from leaking into the next: each registration starts from the state the callback found.
    /// </summary>
    internal static void Configure(BevToolsLoaderOptions from, BevToolsOptions to, int skip)
    {
        var enabled = to.Enabled;

        try
        {
            for (var i = skip; i < from.BevToolsConfigurations.Count; i++)
                from.BevToolsConfigurations[i](to);
        }
        finally
        {
            // Runs even when a callback throws, so a failed pass still leaves Enabled as it was
            // found.
            to.Enabled = enabled;
        }
    }

    /// <summary>
    /// Work BevTools triggers for UI it draws must not be reported as the app's users.
    /// </summary>
    public IDisposable BeginOwnWork() => BevToolsSessionResolver.BeginBevToolsWork();

    public async Task PrefetchAssetsAsync(IJSRuntime js)
    {
        // Outside the browser there is no JS module to import, so nothing is prefetched.
        if (!OperatingSystem.IsBrowser())
            return;

        var module = await js.InvokeAsync<IJSObjectReference>("import", "./_content/Bit.BevTools/bit-bevtools.js");
        try
        {
            // A false result leaves StylesheetInPage as it was and never clears it.
            if (await module.InvokeAsync<bool>("prefetchStylesheet", "_content/Bit.BevTools/bit-bevtools.css"))
                BevToolsPanel.StylesheetInPage = true;
        }
        finally
        {
            // The module reference is released even when the prefetch call throws.
            await module.DisposeAsync();
        }
    }

    /// <summary>
    /// The two options types share no base, so this forwards by name.
    /// </summary>
    internal static void Forward(BevToolsLoaderOptions from, BevToolsOptions to)
    {
        to.UseFrameworkInstrumentation = from.UseFrameworkInstrumentation;
        to.TrackHttp = from.TrackHttp;
        to.MinimumLogLevel = from.MinimumLogLevel;
        to.MaxLogs = from.MaxLogs;
        to.Ui.ShowBadge = from.ShowBadge;

        // A null or empty shortcut keeps whatever ToggleShortcut BevToolsOptions already has.
        if (!string.IsNullOrEmpty(from.ToggleShortcut))
            to.Ui.ToggleShortcut = from.ToggleShortcut;
    }

    /// <summary>
    /// Exposes a session behind the loader's attachment contract.
    /// </summary>
    private sealed class Attachment(BevToolsSession session) : IBevToolsAttachment
    {
        public bool IsEnabled => session.IsEnabled;

        public string Reason => session.Registry.EnabledReason;

        public string? Open(string? panelId, string? query)
        {
            // Not a built-in and not one of the app's panels: the returned message tells the caller
            // which panels exist.
            if (panelId is not null && !BevToolsPanel.IsBuiltInPanelId(panelId) &&
                !session.Registry.Panels.Any(p => string.Equals(p.Id, panelId, StringComparison.Ordinal)))
            {
                return "BevTools has no panel '" + panelId + "'. Its panels: " +
                    string.Join(", ", BevToolsPanel.BuiltInPanelIds.Concat(session.Registry.Panels.Select(p => p.Id))) + ".";
            }

            // A null panelId skips the existence check and is passed to Ui.Open as is. Success
            // returns null, and only failures return a message.
            session.Ui.Open(panelId, query);
            return null;
        }

        public void Dispose()
        {
            // Only a session attached at runtime belongs to this attachment.
            if (session.IsAttachedAtRuntime)
                session.Dispose();
        }
    }
}
