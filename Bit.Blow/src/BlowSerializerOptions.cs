using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Bit.Blow;

public sealed class BlowSerializerOptions
{
    /// <summary>
    /// Shared instance used where no options are passed; it is internal, so no caller can change
    /// its empty reader and writer tables.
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

    public bool WriteIndented { get; set; }

    public bool IncludeSelection { get; set; }

    public BlowImportLimits Limits { get => _limits; set => _limits = value ?? new(); }

    /// <summary>The application's document version; older documents go through <see cref="Migrations"/>.</summary>
    public int CurrentVersion { get; set; }

    /// <summary>Saves and loads the data of nodes of <paramref name="nodeType"/> as <typeparamref name="T"/>.</summary>
    public BlowSerializerOptions MapNodeData<T>(string nodeType, Func<JsonElement, T> read, Func<T, JsonElement> write) where T : notnull
    {
        _nodeReaders[nodeType] = json => read(json);
        return MapData(write);
    }

    /// <summary>Saves and loads the data of every edge as <typeparamref name="T"/>.</summary>
    public BlowSerializerOptions MapEdgeData<T>(Func<JsonElement, T> read, Func<T, JsonElement> write) where T : notnull
    {
        _edgeReader = json => read(json);
        return MapData(write);
    }

    /// <summary>Saves node or edge data of type <typeparamref name="T"/>; it is loaded back as plain JSON.</summary>
    public BlowSerializerOptions MapData<T>(Func<T, JsonElement> write) where T : notnull
    {
        _writers[typeof(T)] = value => write((T)value);
        return this;
    }

    internal Func<JsonElement, object>? NodeReader(string nodeType) => _nodeReaders.GetValueOrDefault(nodeType);
    internal Func<JsonElement, object>? EdgeReader => _edgeReader;
    internal Func<object, JsonElement>? Writer(Type type) => _writers.GetValueOrDefault(type);
}
