/*
 * Holds the options and on/off state of one registration, then runs each configured extension's
 * Configure against itself so the extension can add panels, rules, commands, state providers,
 * value formatters and hidden namespace prefixes through the builder methods. An extension that
 * throws gets an entry in the error list and its name is left out of ExtensionNames, but whatever
 * it added before throwing stays registered. The service graph is passed in as a Lazy and is built
 * only when ServiceGraph is first read.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// The options of one registration, whether BevTools is on and why, and what the extensions added:
/// panels, rules, commands, state providers, formatters and hidden namespaces.
/// </summary>
public sealed class BevToolsRegistry : IBevToolsExtensionBuilder
{
    private readonly Lazy<BevToolsServiceGraph> _graph;
    private readonly List<BevToolsPanelDescriptor> _panels = [];
    private readonly List<IBevToolsDiagnosticRule> _rules = [];
    private readonly List<IBevToolsCommand> _commands = [];
    private readonly List<Func<IServiceProvider, IBevToolsStateProvider>> _stateProviders = [];
    private readonly List<string> _hiddenNamespaces = [];
    private readonly List<string> _extensionNames = [];
    private readonly List<string> _extensionErrors = [];

    public BevToolsRegistry(BevToolsOptions options, bool enabled, string enabledReason, Lazy<BevToolsServiceGraph> graph)
    {
        Options = options;
        IsEnabled = enabled;
        EnabledReason = enabledReason;
        _graph = graph;
        // Configuration problems are copied first, so the error list holds them ahead of any
        // extension failures, which follow in extension order.
        _extensionErrors.AddRange(options.ConfigurationProblems);

        foreach (var extension in options.Extensions)
        {
            try
            {
                extension.Configure(this);
                // Reached only when Configure returned, so ExtensionNames lists just the
                // extensions that finished without throwing.
                _extensionNames.Add(extension.Name);
            }
            catch (Exception ex)
            {
                // Each failure reads as "name: exception type: message", e.g. "Logs:
                // NullReferenceException: Object reference not set…".
                _extensionErrors.Add($"{extension.Name}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>The graph of <paramref name="services"/>, built on first use; one that captured nothing without a collection.</summary>
    public static Lazy<BevToolsServiceGraph> CreateGraph(IServiceCollection? services)
        => new(() => new BevToolsServiceGraph(services is null ? null : [.. services]));

    public BevToolsOptions Options { get; }

    public bool IsEnabled { get; }

    public string EnabledReason { get; }

    /// <summary>Null when the service collection was not captured (BevTools was attached after the container was built).</summary>
    public BevToolsServiceGraph? ServiceGraph => _graph.Value is { IsCaptured: true } graph ? graph : null;

    /// <summary>
    /// A new sorted copy on every read; OrderBy is stable, so panels with equal Order keep the
    /// order they were added in.
    /// </summary>
    public IReadOnlyList<BevToolsPanelDescriptor> Panels => [.. _panels.OrderBy(p => p.Order)];

    public IReadOnlyList<IBevToolsDiagnosticRule> Rules => _rules;

    public IReadOnlyList<IBevToolsCommand> Commands => _commands;

    public IReadOnlyList<Func<IServiceProvider, IBevToolsStateProvider>> StateProviderFactories => _stateProviders;

    public IReadOnlyList<string> HiddenNamespaces => _hiddenNamespaces;

    public Dictionary<Type, BevToolsValueFormatter> Formatters { get; } = [];

    public IReadOnlyList<string> ExtensionNames => _extensionNames;

    public IReadOnlyList<string> ExtensionErrors => _extensionErrors;

    public IBevToolsExtensionBuilder AddPanel(BevToolsPanelDescriptor panel)
    {
        // Adding an Id that is already present drops the earlier panel, so the last one wins and
        // now sorts after its equal-Order peers.
        _panels.RemoveAll(p => p.Id == panel.Id);
        _panels.Add(panel);
        return this;
    }

    public IBevToolsExtensionBuilder AddDiagnosticRule(IBevToolsDiagnosticRule rule)
    {
        _rules.Add(rule);
        return this;
    }

    public IBevToolsExtensionBuilder AddCommand(IBevToolsCommand command)
    {
        _commands.Add(command);
        return this;
    }

    public IBevToolsExtensionBuilder AddStateProvider(Func<IServiceProvider, IBevToolsStateProvider> factory)
    {
        _stateProviders.Add(factory);
        return this;
    }

    public IBevToolsExtensionBuilder AddValueFormatter(Type type, BevToolsValueFormatter formatter)
    {
        // A second formatter for the same type overwrites the first one.
        Formatters[type] = formatter;
        return this;
    }

    public IBevToolsExtensionBuilder HideComponentsInNamespace(string namespacePrefix)
    {
        // Prefixes are kept as given, so adding the same prefix twice leaves a duplicate.
        _hiddenNamespaces.Add(namespacePrefix);
        return this;
    }
}
