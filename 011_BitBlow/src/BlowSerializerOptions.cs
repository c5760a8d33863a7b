using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Bit.Blow;

public sealed class BlowSerializerOptions
{
    /// <summary>
    /// Shared instance used where no options are passed; it exposes no setters, so every caller
    /// sees the same empty reader and writer tables.
    /// </summary>
    internal static readonly BlowSerializerOptions Default = new();

    /// <summary>
    /// Node readers are keyed by the exact type string, so lookups are case-sensitive and an
    /// unknown type yields null.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, object>> _nodeReaders = new(StringComparer.Ordinal);
    private readonly Dictionary<Type, Func<object, JsonElement>> _writers = [];
    private Func<JsonElement, object>? _edgeReader;

    public IList<BlowMigration> Migrations { get; } = new List<BlowMigration>();

    private BlowImportLimits _limits = new();

    public bool WriteIndented { get; }

    public bool IncludeSelection { get; }

    public BlowImportLimits Limits => _limits;

    public int CurrentVersion { get; }

    internal Func<JsonElement, object>? NodeReader(string nodeType) => _nodeReaders.GetValueOrDefault(nodeType);
    internal Func<JsonElement, object>? EdgeReader => _edgeReader;
    internal Func<object, JsonElement>? Writer(Type type) => _writers.GetValueOrDefault(type);
}
