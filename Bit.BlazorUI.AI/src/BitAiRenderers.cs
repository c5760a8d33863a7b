using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;

namespace Bit.BlazorUI;

/// <summary>
/// The typed value behind <see cref="BitAiArtifactRenderer"/>.
/// </summary>
public sealed record BitAiArtifactContext
{
    /// <summary>
    /// Version and Content start from the artifact's newest state; an init can point them at an
    /// earlier version without changing Artifact.
    /// </summary>
    public BitAiArtifactContext(BitAiArtifact Artifact, bool IsExpanded = false)
    {
        this.Artifact = Artifact;
        this.IsExpanded = IsExpanded;
        // Copied here so IsLatest is true by default and turns false only when an init overrides
        // Version.
        this.Version = Artifact.Version;
        this.Content = Artifact.Content;
    }



    /// <summary>
    /// The artifact as a whole, whatever version is being rendered from it.
    /// </summary>
    public BitAiArtifact Artifact { get; }



    /// <summary>
    /// Whether the renderer should show the artifact opened out; false unless the caller says
    /// otherwise.
    /// </summary>
    public bool IsExpanded { get; }

    /// <summary>
    /// The version being rendered. Defaults to the newest.
    /// </summary>
    public int Version { get; init; }

    /// <summary>
    /// The content being rendered for the selected version.
    /// </summary>
    public string? Content { get; init; }

    /// <summary>
    /// Compares against the artifact's own newest version, so an init that sets Version to that
    /// number also reads as latest.
    /// </summary>
    public bool IsLatest => Version == Artifact.Version;
}

/// <summary>
/// The typed value behind <see cref="BitAiStructuredDataRenderer"/>.
/// </summary>
public sealed record BitAiStructuredDataContext(BitAiStructuredDataPart Part, BitAiMessage Message);

/// <summary>
/// The typed value behind <see cref="BitAiCitationRenderer"/>.
/// </summary>
public sealed record BitAiCitationContext(
    BitAiCitation Citation,
    BitAiMessage? Message = null,
    EventCallback<BitAiCitation> OnActivate = default);

/// <summary>
/// The lookup table that maps part kinds, tool names, artifact kinds, schema names and
/// code-fence languages to their renderers. Every lookup is case-insensitive.
/// </summary>
public sealed class BitAiRendererRegistry
{
    /// <summary>
    /// An empty registry, used where no renderers are registered.
    /// </summary>
    internal static BitAiRendererRegistry None { get; } = new();

    /// <summary>
    /// Concurrent maps let registration and lookups run from different renders without a lock;
    /// OrdinalIgnoreCase gives the case-insensitive lookup the registry promises.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitAiMessagePartRenderer> _parts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, BitAiToolCallRenderer> _tools = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, BitAiArtifactRenderer> _artifacts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, BitAiStructuredDataRenderer> _structured = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Looked up with a trimmed tag, so a fence tag with surrounding spaces still matches.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitAiCodeBlockRenderer> _codeLanguages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Citation and math each hold a single renderer rather than a table keyed by name.
    /// </summary>
    private BitAiCitationRenderer? _citation;
    private BitAiMathRenderer? _math;

    /// <summary>
    /// The registered <see cref="BitAiCitationRenderer"/>, or <c>null</c>.
    /// </summary>
    public BitAiCitationRenderer? CitationRenderer => _citation;

    /// <summary>
    /// The registered <see cref="BitAiMathRenderer"/>, or <c>null</c>.
    /// </summary>
    public BitAiMathRenderer? MathRenderer => _math;

    /// <summary>
    /// The <see cref="BitAiCodeBlockRenderer"/> registered for a fenced-code tag, or
    /// <c>null</c>. Case-insensitive; a blank tag resolves to <c>null</c> because a bare
    /// fence carries no language.
    /// </summary>
    public BitAiCodeBlockRenderer? FindCodeLanguage(string? language)
        => string.IsNullOrWhiteSpace(language) ? null : _codeLanguages.GetValueOrDefault(language.Trim());



    /// <summary>
    /// Registers one tool's renderer, overwriting an earlier registration for
    /// <paramref name="toolName"/>.
    /// </summary>
    public void RegisterTool(string toolName, BitAiToolCallRenderer renderer)
    {
        // A blank name could never be found again by a caller, so it is refused here rather than
        // stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        ArgumentNullException.ThrowIfNull(renderer);

        // The indexer replaces an existing entry, which gives the last registration the win.
        _tools[toolName] = renderer;
    }

    /// <summary>
    /// The <see cref="BitAiMessagePartRenderer"/> registered for a part kind, or
    /// <c>null</c>.
    /// </summary>
    public BitAiMessagePartRenderer? FindPart(string kind) => _parts.GetValueOrDefault(kind);

    /// <summary>
    /// The <see cref="BitAiToolCallRenderer"/> registered for a tool, or <c>null</c>.
    /// </summary>
    public BitAiToolCallRenderer? FindTool(string toolName) => _tools.GetValueOrDefault(toolName);

    /// <summary>
    /// The <see cref="BitAiArtifactRenderer"/> registered for an artifact kind, or
    /// <c>null</c>.
    /// </summary>
    public BitAiArtifactRenderer? FindArtifact(BitAiArtifactKind kind) => _artifacts.GetValueOrDefault(kind.Value);

    /// <summary>
    /// The <see cref="BitAiStructuredDataRenderer"/> registered for a schema, or
    /// <c>null</c>; a <c>null</c> schema name resolves to <c>null</c>.
    /// </summary>
    public BitAiStructuredDataRenderer? FindStructured(string? schemaName)
        => schemaName is null ? null : _structured.GetValueOrDefault(schemaName);
}
