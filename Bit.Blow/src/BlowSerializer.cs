/*
 * Converts a BlowDocument to and from JSON. Writing goes from Serialize through
 * SerializeToUtf8Bytes into Write, which emits the root and hands each node, port and edge to its
 * own writer; these leave out every optional value that equals the default the reader falls back
 * to. Reading goes from the Deserialize overloads through a size check, a token-level depth scan
 * and a parse, into a Reader that checks the format, schema and version, runs registered
 * migrations on older documents, and then rebuilds the model property by property. Problems found
 * while reading are collected as issues in a BlowImportResult instead of being thrown; graph
 * problems are added as warnings at the end. On the write side, a null document throws, and so
 * does data whose type has no registered mapping.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bit.Blow;

/// <summary>
/// Writes and reads a <see cref="BlowDocument"/> as JSON.
///
/// The root looks like:
/// <code>
/// {
///   "format": "bit-blow",
///   "schemaVersion": 1,
///   "version": 3,
///   "id": "flow-1",
///   "viewport": { "x": 0, "y": 0, "zoom": 1 },
///   "nodes": [ { "id": "1", "type": "default", "position": { "x": 0, "y": 0 }, "data": { ... } } ],
///   "edges": [ { "id": "e1", "source": "1", "target": "2" } ]
/// }
/// </code>
/// Every property is optional except <c>format</c> and <c>schemaVersion</c> on the
/// root, <c>id</c> on nodes and edges, and <c>source</c>/<c>target</c> on edges.
/// A node's or edge's <c>data</c> is written and read by whatever JSON contract is
/// registered for its type, so it can mean anything the application needs.
/// </summary>
public static class BlowSerializer
{
    public static string Serialize(BlowDocument document, BlowSerializerOptions? options = null)
    {
        // The string form goes through the UTF-8 byte path, so both public writers share one code
        // path and produce the same JSON text.
        return System.Text.Encoding.UTF8.GetString(SerializeToUtf8Bytes(document, options));
    }

    public static byte[] SerializeToUtf8Bytes(BlowDocument document, BlowSerializerOptions? options = null)
    {
        // The buffer grows as needed, so no size has to be guessed in advance.
        var buffer = new ArrayBufferWriter<byte>();
        // The writer is disposed before the buffer is read, because disposing flushes any bytes it
        // still holds; reading WrittenSpan inside the using block could return truncated JSON.
        using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = options?.WriteIndented ?? false }))
        {
            // Null options fall back to BlowSerializerOptions.Default, just as the indentation
            // setting above falls back to compact output.
            Write(w, document, options ?? BlowSerializerOptions.Default);
        }

        // The bytes are copied out of the buffer's span into an array the caller owns.
        return buffer.WrittenSpan.ToArray();
    }

    // ---------------------------------------------------------------------
    // Writing
    // ---------------------------------------------------------------------

    private static void Write(Utf8JsonWriter w, BlowDocument document, BlowSerializerOptions o)
    {
        // Write runs inside the caller's using block, so a throw here still disposes the writer.
        ArgumentNullException.ThrowIfNull(document);

        // Saved documents always carry the latest version: a document loaded at an
        // older version and saved is upgraded.
        w.WriteStartObject();
        // format and schemaVersion are the two root properties Read demands before it looks at
        // anything else; without them the output would be refused as not-a-document or
        // unsupported-schema.
        w.WriteString("format", "bit-blow");
        w.WriteNumber("schemaVersion", 1);
        // The version comes from the options, not from document.Version.
        w.WriteNumber("version", o.CurrentVersion);

        // A null Id is left out, and a missing "id" reads back as null because ReadDocument only
        // sets Id when the property is present.
        if (document.Id is not null)
        {
            w.WriteString("id", document.Id);
        }

        if (document.Metadata is not null)
        {
            w.WritePropertyName("metadata");
            // The metadata object is copied into the output as-is, with no mapping step.
            document.Metadata.WriteTo(w);
        }

        // The viewport is written only when it has a value. All three numbers are written
        // together, even when some are zero.
        if (document.Viewport is { } viewport)
        {
            w.WriteStartObject("viewport");
            w.WriteNumber("x", viewport.X);
            w.WriteNumber("y", viewport.Y);
            w.WriteNumber("zoom", viewport.Zoom);
            w.WriteEndObject();
        }

        // The nodes and edges arrays are always written, even when empty, although the reader
        // accepts a document without them.
        w.WriteStartArray("nodes");
        foreach (var n in document.Nodes)
        {
            WriteNode(w, n, o);
        }
        w.WriteEndArray();

        w.WriteStartArray("edges");
        foreach (var e in document.Edges)
        {
            WriteEdge(w, e, o);
        }
        w.WriteEndArray();

        w.WriteEndObject();
    }

    /// <summary>
    /// Writes one node object. Each optional member is written only when it differs from the value
    /// the reader assumes; for example, Draggable false yields "draggable": false, while Draggable
    /// true writes nothing.
    /// </summary>
    private static void WriteNode(Utf8JsonWriter w, BlowNode n, BlowSerializerOptions o)
    {
        w.WriteStartObject();
        w.WriteString("id", n.Id);

        // A missing "type" leaves BlowNode's initial Type in place when read, so leaving out
        // "default" round-trips only while that initial value is "default".
        if (n.Type != "default")
        {
            w.WriteString("type", n.Type);
        }

        if (n.Label is not null)
        {
            w.WriteString("label", n.Label);
        }

        // position is always written, unlike origin, which appears only when set.
        WritePoint(w, "position", n.Position);

        if (n.Width is { } width) w.WriteNumber("width", width);
        if (n.Height is { } height) w.WriteNumber("height", height);
        if (n.ParentId is not null) w.WriteString("parentId", n.ParentId);
        if (n.Origin is { } origin) WritePoint(w, "origin", origin);

        // Flags that default to false are written as true only when set. The ones below that
        // default to true are written as false only when cleared.
        if (n.ExtentParent) w.WriteBoolean("extentParent", true);
        if (n.Extent is { } extent)
        {
            w.WriteStartObject("extent");
            w.WriteNumber("x", extent.X);
            w.WriteNumber("y", extent.Y);
            w.WriteNumber("width", extent.Width);
            w.WriteNumber("height", extent.Height);
            w.WriteEndObject();
        }
        if (n.ExpandParent) w.WriteBoolean("expandParent", true);

        // Bottom and Top are the implied handle sides. Any other side is written by name, through
        // the Name(BlowPosition) switch.
        if (n.SourcePosition != BlowPosition.Bottom) w.WriteString("sourcePosition", Name(n.SourcePosition));
        if (n.TargetPosition != BlowPosition.Top) w.WriteString("targetPosition", Name(n.TargetPosition));

        if (n.Hidden) w.WriteBoolean("hidden", true);
        if (n.Collapsed) w.WriteBoolean("collapsed", true);
        if (!n.Draggable) w.WriteBoolean("draggable", false);
        if (!n.Selectable) w.WriteBoolean("selectable", false);
        if (!n.Connectable) w.WriteBoolean("connectable", false);
        if (!n.Deletable) w.WriteBoolean("deletable", false);
        if (!n.Focusable) w.WriteBoolean("focusable", false);
        if (n.UseCustomDragHandle) w.WriteBoolean("useCustomDragHandle", true);
        // Selection is transient UI state, so it is saved only when the options ask for it, and
        // even then only when the node is selected.
        if (o.IncludeSelection && n.Selected) w.WriteBoolean("selected", true);

        if (n.AriaLabel is not null) w.WriteString("ariaLabel", n.AriaLabel);
        if (n.Class is not null) w.WriteString("class", n.Class);
        if (n.Style is not null) w.WriteString("style", n.Style);
        if (n.ZIndex is { } zIndex) w.WriteNumber("zIndex", zIndex);

        // A null Ports list leaves out "ports" entirely, but an empty list writes "ports": [], and
        // the reader turns that back into an empty list.
        if (n.Ports is { } ports)
        {
            w.WriteStartArray("ports");
            foreach (var p in ports)
            {
                WritePort(w, p, n, o);
            }
            w.WriteEndArray();
        }

        // The owner description is built lazily, so the string is formatted only if DataMapping
        // has to throw.
        WriteData(w, n.Data, o, () => $"Node '{n.Id}'");

        w.WriteEndObject();
    }

    private static void WritePort(Utf8JsonWriter w, BlowPort p, BlowNode node, BlowSerializerOptions o)
    {
        w.WriteStartObject();
        if (p.Id is not null) w.WriteString("id", p.Id);
        // "type" is always written because the reader drops any port that lacks a valid one. Every
        // value other than Source is written as "target".
        w.WriteString("type", p.Type == BlowHandleType.Source ? "source" : "target");
        if (p.Position is { } position) w.WriteString("position", Name(position));
        if (p.Label is not null) w.WriteString("label", p.Label);
        if (p.DataType is not null) w.WriteString("dataType", p.DataType);
        if (p.MaxConnections is { } max) w.WriteNumber("maxConnections", max);
        // Zero is the reader's fallback for a missing or invalid minConnections, so only non-zero
        // counts are saved.
        if (p.MinConnections is not 0) w.WriteNumber("minConnections", p.MinConnections);

        // The reader reads port data with no registered reader, unlike node and edge data.
        WriteData(w, p.Data, o, () => $"Port '{p.Id}' of node '{node.Id}'");
        w.WriteEndObject();
    }

    private static void WriteEdge(Utf8JsonWriter w, BlowEdge e, BlowSerializerOptions o)
    {
        w.WriteStartObject();
        // id, source and target are always written because Edge rejects an edge without any one of
        // them.
        w.WriteString("id", e.Id);
        w.WriteString("source", e.Source);
        w.WriteString("target", e.Target);
        if (e.SourceHandle is not null) w.WriteString("sourceHandle", e.SourceHandle);
        if (e.TargetHandle is not null) w.WriteString("targetHandle", e.TargetHandle);

        // Bezier is the implied edge type. Name maps any unlisted value to "bezier" as well.
        if (e.Type is not BlowEdgeType.Bezier) w.WriteString("type", Name(e.Type));

        // The pathOptions object is written whenever PathOptions is set, even if none of its five
        // values is, which leaves an empty object.
        if (e.PathOptions is { } path)
        {
            w.WriteStartObject("pathOptions");
            if (path.Curvature is { } curvature) w.WriteNumber("curvature", curvature);
            if (path.BorderRadius is { } radius) w.WriteNumber("borderRadius", radius);
            if (path.Offset is { } offset) w.WriteNumber("offset", offset);
            if (path.StepPosition is { } step) w.WriteNumber("stepPosition", step);
            if (path.LoopRadius is { } loop) w.WriteNumber("loopRadius", loop);
            w.WriteEndObject();
        }

        if (e.Label is not null) w.WriteString("label", e.Label);
        if (e.LabelStyle is not null) w.WriteString("labelStyle", e.LabelStyle);
        if (!e.LabelShowBg) w.WriteBoolean("labelShowBg", false);
        if (e.LabelBgStyle is not null) w.WriteString("labelBgStyle", e.LabelBgStyle);
        // 4, 2 and 3 are the padding and radius values left out of the output. The reader keeps
        // the edge's current value whenever a property is absent or invalid.
        if (e.LabelBgPaddingX is not 4) w.WriteNumber("labelBgPaddingX", e.LabelBgPaddingX);
        if (e.LabelBgPaddingY is not 2) w.WriteNumber("labelBgPaddingY", e.LabelBgPaddingY);
        if (e.LabelBgBorderRadius is not 3) w.WriteNumber("labelBgBorderRadius", e.LabelBgBorderRadius);

        if (e.Animated) w.WriteBoolean("animated", true);
        if (e.Hidden) w.WriteBoolean("hidden", true);
        if (!e.Selectable) w.WriteBoolean("selectable", false);
        if (!e.Focusable) w.WriteBoolean("focusable", false);
        if (!e.Deletable) w.WriteBoolean("deletable", false);
        if (!e.Reconnectable) w.WriteBoolean("reconnectable", false);
        if (o.IncludeSelection && e.Selected) w.WriteBoolean("selected", true);

        // 1.5 and, further down, 14 are the stroke and interaction widths left out; strokeWidth 2
        // is written, 1.5 is not.
        if (e.StrokeWidth is not 1.5) w.WriteNumber("strokeWidth", e.StrokeWidth);
        if (e.Stroke is not null) w.WriteString("stroke", e.Stroke);
        if (!e.MarkerEnd) w.WriteBoolean("markerEnd", false);
        if (e.MarkerStart) w.WriteBoolean("markerStart", true);
        // ArrowClosed is the implied marker, and every other MarkerType value is written as
        // "arrow".
        if (e.MarkerType is not BlowMarkerType.ArrowClosed) w.WriteString("markerType", "arrow");
        if (e.MarkerColor is not null) w.WriteString("markerColor", e.MarkerColor);
        if (e.MarkerWidth is { } mw) w.WriteNumber("markerWidth", mw);
        if (e.MarkerHeight is { } mh) w.WriteNumber("markerHeight", mh);

        if (e.Class is not null) w.WriteString("class", e.Class);
        if (e.Style is not null) w.WriteString("style", e.Style);
        if (e.InteractionWidth is not 14) w.WriteNumber("interactionWidth", e.InteractionWidth);
        if (e.ZIndex is { } zIndex) w.WriteNumber("zIndex", zIndex);

        WriteData(w, e.Data, o, () => $"Edge '{e.Id}'");

        w.WriteEndObject();
    }

    /// <summary>
    /// Writes a named {x, y} object, shared by position and origin.
    /// </summary>
    private static void WritePoint(Utf8JsonWriter w, string name, BlowXYPosition p)
    {
        w.WriteStartObject(name);
        w.WriteNumber("x", p.X);
        w.WriteNumber("y", p.Y);
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes a node's or edge's <c>data</c>. A string, a number, a
    /// boolean, a raw <see cref="JsonElement"/> or a <see cref="JsonNode"/> is
    /// written as is; anything else has to be registered with
    /// <see cref="BlowSerializerOptions.MapNodeData"/>,
    /// <see cref="BlowSerializerOptions.MapEdgeData"/> or
    /// <see cref="BlowSerializerOptions.MapData"/>. <c>null</c> writes the property
    /// as absent, so it reads back as <c>null</c> too.
    /// </summary>
    private static void WriteData(Utf8JsonWriter w, object? data, BlowSerializerOptions o, Func<string> owner)
    {
        // Returning early writes no "data" property at all, so the reader leaves Data at null.
        if (data is null) return;

        // The mapping is resolved before the property name is written, so an unmapped type throws
        // without leaving a dangling "data" name in the writer.
        var mapped = DataMapping(data, o, owner);
        w.WritePropertyName("data");
        WriteDataValue(w, data, mapped);
    }

    /// <summary>
    /// Returns null for the built-in kinds WriteDataValue handles itself. Anything else is looked
    /// up by its runtime type through o.Writer, and a failed lookup throws with the owner text.
    /// Numeric types outside the listed ones, such as short or byte, need a mapping too.
    /// </summary>
    private static Func<object, JsonElement>? DataMapping(object data, BlowSerializerOptions o, Func<string> owner)
    {
        // A JsonObject or JsonArray matches the JsonNode test, so mutable JSON trees pass through
        // unmapped.
        if (data is JsonElement or JsonNode or string or bool or int or long or double or float or decimal)
        {
            return null;
        }

        return o.Writer(data.GetType())
            ?? throw new BlowSerializationException(
                $"{owner()} carries data of type '{data.GetType().FullName}', which no mapping says how to save. Register its JSON contract with BlowSerializerOptions.MapNodeData, MapEdgeData or MapData.");
    }

    /// <summary>
    /// The cases match the type list in DataMapping one for one. Only the default branch uses the
    /// mapping, and it is non-null there because DataMapping throws for any type that is neither
    /// listed nor mapped.
    /// </summary>
    private static void WriteDataValue(Utf8JsonWriter w, object data, Func<object, JsonElement>? mapped)
    {
        switch (data)
        {
            case JsonElement json: json.WriteTo(w); break;
            case JsonNode json: json.WriteTo(w); break;
            case string text: w.WriteStringValue(text); break;
            case bool flag: w.WriteBooleanValue(flag); break;
            case int number: w.WriteNumberValue(number); break;
            case long number: w.WriteNumberValue(number); break;
            case double number: w.WriteNumberValue(number); break;
            case float number: w.WriteNumberValue(number); break;
            case decimal number: w.WriteNumberValue(number); break;
            // The mapping turns the value into a JsonElement, which is then copied into the
            // output.
            default: mapped!(data).WriteTo(w); break;
        }
    }

    /// <summary>
    /// Maps a handle side to its JSON name. Bottom and any unlisted value both become "bottom".
    /// </summary>
    private static string Name(BlowPosition position) => position switch
    {
        BlowPosition.Left => "left",
        BlowPosition.Top => "top",
        BlowPosition.Right => "right",
        _ => "bottom",
    };

    /// <summary>
    /// Maps an edge type to its JSON name, with Bezier and any unlisted value becoming "bezier".
    /// </summary>
    private static string Name(BlowEdgeType type) => type switch
    {
        BlowEdgeType.Straight => "straight",
        BlowEdgeType.Step => "step",
        BlowEdgeType.SmoothStep => "smoothstep",
        BlowEdgeType.SimpleBezier => "simplebezier",
        BlowEdgeType.Routed => "routed",
        _ => "bezier",
    };

    // ---------------------------------------------------------------------
    // Reading
    // ---------------------------------------------------------------------

    public static BlowImportResult Deserialize(string json, BlowSerializerOptions? options = null)
    {
        // A null string throws, whereas every problem in the content is reported as an issue
        // instead.
        ArgumentNullException.ThrowIfNull(json);

        // Checked before handing the text over to the JSON reader, so even a
        // pathological payload is refused without being parsed.
        var limits = (options ?? BlowSerializerOptions.Default).Limits;
        // The char count is tested before encoding. Each UTF-16 char turns into at least one UTF-8
        // byte, so a string longer than MaxBytes chars cannot fit in MaxBytes bytes. Shorter
        // strings that grow when encoded (1000 'é' chars become 2000 bytes) are caught by the byte
        // check in the other overload.
        if (json.Length > limits.MaxBytes)
        {
            return Fatal("too-large", "$", $"The document is larger than {limits.MaxBytes} bytes.");
        }

        // The encoded bytes go through the byte overload, which repeats the size check on the real
        // byte count.
        return Deserialize(System.Text.Encoding.UTF8.GetBytes(json), options);
    }

    public static BlowImportResult Deserialize(ReadOnlySpan<byte> utf8Json, BlowSerializerOptions? options = null)
    {
        var o = options ?? BlowSerializerOptions.Default;
        var limits = o.Limits;

        // This check comes first, so no token is read from an oversized payload.
        if (utf8Json.Length > limits.MaxBytes)
        {
            return Fatal("too-large", "$", $"The document is {utf8Json.Length} bytes, more than the {limits.MaxBytes} allowed.");
        }

        // The depth scan runs before JsonDocument.Parse, so an over-deep document returns a
        // too-deep issue with a byte offset instead of a parser exception.
        var deep = Prescan(utf8Json, limits);
        if (deep is not null)
        {
            return deep;
        }

        JsonDocument document;
        try
        {
            // JsonDocument.Parse takes memory rather than a span, so the span is copied into an
            // array the document can hold on to.
            document = JsonDocument.Parse(utf8Json.ToArray(), DocumentOptions(limits));
        }
        catch (JsonException ex)
        {
            // This is a second guard, since Prescan has already read every token with the same
            // comment and trailing-comma settings.
            return Fatal("invalid-json", "$", "The document is not valid JSON: " + ex.Message);
        }

        // Disposing the document invalidates every JsonElement taken from it, so nothing in the
        // returned result may still rely on those elements.
        using (document)
        {
            return new Reader(o).Read(document.RootElement);
        }
    }

    // One level is reserved for the root object, so JsonException is thrown as soon
    // as MaxDepth is exceeded.
    private static JsonDocumentOptions DocumentOptions(BlowImportLimits limits) => new()
    {
        MaxDepth = limits.MaxDepth + 1,
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Walks the tokens without materializing them, so an over-deep document is
    /// refused before it is parsed.
    /// </summary>
    private static BlowImportResult? Prescan(ReadOnlySpan<byte> utf8Json, BlowImportLimits limits)
    {
        // The reader's own limit sits above MaxDepth, so the CurrentDepth test below fires first
        // and reports too-deep rather than a generic invalid-json.
        var reader = new Utf8JsonReader(utf8Json, new JsonReaderOptions
        {
            MaxDepth = limits.MaxDepth + 2,
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        });

        try
        {
            while (reader.Read())
            {
                // The root object's start token is at depth 0 and its properties at depth 1. With
                // MaxDepth 2, the property "c" in {"a":{"b":{"c":1}}} reads at depth 3 and is
                // refused.
                if (reader.CurrentDepth > limits.MaxDepth)
                {
                    return Fatal("too-deep", "$", $"The document nests deeper than {limits.MaxDepth} levels (at byte {reader.TokenStartIndex}).");
                }
            }

            // Null means every token was read within the depth limit. The caller then goes on to
            // parse.
            return null;
        }
        catch (JsonException ex)
        {
            // JsonException counts lines and byte positions from zero, so both are shifted by one
            // to match how editors number them.
            return Fatal("invalid-json", "$", $"The document is not valid JSON (line {ex.LineNumber + 1}, position {ex.BytePositionInLine + 1}): {ex.Message}");
        }
    }

    /// <summary>
    /// A fatal result carries no document, a single Error issue, and source version 0.
    /// </summary>
    private static BlowImportResult Fatal(string code, string path, string message)
        => new(null, new[] { new BlowImportIssue(code, BlowValidationSeverity.Error, path, message) }, 0);

    /// <summary>
    /// One Reader is created per Deserialize call. Its base class supplies the limits and the issue
    /// list that Error, Issue and Unknown append to, so issues never carry over between calls.
    /// </summary>
    private sealed class Reader : BlowJsonReader
    {
        private readonly BlowSerializerOptions _options;

        /// <summary>
        /// The base class is given the same limits the byte-level checks used, so the node, edge
        /// and port caps match the options passed in.
        /// </summary>
        public Reader(BlowSerializerOptions options) : base(options.Limits) => _options = options;

        public BlowImportResult Read(JsonElement root)
        {
            // Only a root object with "format" set to the exact string "bit-blow" is read; any
            // other JSON is refused before its schema or version is looked at.
            if (root.ValueKind is not JsonValueKind.Object
                || !root.TryGetProperty("format", out var format)
                || format.ValueKind is not JsonValueKind.String
                || format.GetString() is not "bit-blow")
            {
                return Fatal("not-a-document", "$", "This is not a Blow document: its root has to be an object whose \"format\" is \"bit-blow\".");
            }

            // A schemaVersion that is missing, not a number, not an Int32, or below 1 counts as
            // invalid.
            if (!root.TryGetProperty("schemaVersion", out var schema)
                || schema.ValueKind is not JsonValueKind.Number
                || !schema.TryGetInt32(out var schemaVersion)
                || schemaVersion < 1)
            {
                return Fatal("unsupported-schema", "$.schemaVersion", "The document has no valid \"schemaVersion\".");
            }

            // A known but newer schema gets its own message, naming the version found.
            if (schemaVersion > 1)
            {
                return Fatal("unsupported-schema", "$.schemaVersion", $"The document was written in schema version {schemaVersion}; this version of Blow reads up to 1.");
            }

            // A missing "version" counts as 0, so an unversioned document is migrated from 0
            // whenever CurrentVersion is above 0.
            var version = 0;
            if (root.TryGetProperty("version", out var v))
            {
                if (v.ValueKind is not JsonValueKind.Number || !v.TryGetInt32(out version))
                {
                    return Fatal("invalid-value", "$.version", "\"version\" has to be a whole number.");
                }
            }

            // The version the document was saved at is reported in the result, even when the
            // document is migrated or refused.
            var sourceVersion = version;

            // A document from a newer application is refused rather than read with properties this
            // code may not know.
            if (version > _options.CurrentVersion)
            {
                return new BlowImportResult(null, new[]
                {
                    new BlowImportIssue(
                        "newer-version",
                        BlowValidationSeverity.Error,
                        "$.version",
                        $"The document was saved by a newer version of the application (version {version}; this one reads up to {_options.CurrentVersion})."),
                }, sourceVersion);
            }

            if (version < _options.CurrentVersion)
            {
                // The migrated document is disposed at the end of this block, after ReadDocument
                // has finished reading it.
                using var migrated = Migrate(root, version);
                if (migrated is null)
                {
                    // Migrate has already recorded why it stopped, so the result carries those
                    // issues and no document.
                    return new BlowImportResult(null, _issues.ToArray(), sourceVersion);
                }

                return ReadDocument(migrated.RootElement, sourceVersion);
            }

            return ReadDocument(root, sourceVersion);
        }

        /// <summary>
        /// Copies the root into a mutable JsonObject, then applies the migration whose FromVersion
        /// matches the current version, one step at a time. For CurrentVersion 3 and a document at
        /// 1, the 1 migration runs and then the 2 migration. Returns null after recording an issue
        /// when a step is missing, throws, returns null, or leaves the tree too deep.
        /// </summary>
        private JsonDocument? Migrate(JsonElement root, int version)
        {
            // The raw text is re-parsed into a JsonNode because JsonElement cannot be changed.
            // Read has already checked that the root is an object, so the cast to JsonObject
            // matches in practice.
            var json = JsonNode.Parse(root.GetRawText(), documentOptions: new JsonDocumentOptions
            {
                MaxDepth = _limits.MaxDepth + 1,
            }) as JsonObject;

            if (json is null)
            {
                return null;
            }

            while (version < _options.CurrentVersion)
            {
                // When more than one migration shares a FromVersion, only the first in the list is
                // used.
                var migration = _options.Migrations.FirstOrDefault(m => m.FromVersion == version);
                if (migration is null)
                {
                    Error("missing-migration", "$.version", $"No migration upgrades a document from version {version} (the application is at version {_options.CurrentVersion}).");
                    return null;
                }

                try
                {
                    // A null result is turned into an exception, so it is reported through the
                    // same migration-failed path as a thrown error.
                    json = migration.Migrate(json)
                        ?? throw new InvalidOperationException("The migration returned null.");
                }
                catch (Exception ex)
                {
                    Error("migration-failed", "$", $"The migration from version {version} failed: {ex.Message}");
                    return null;
                }

                // The version is stamped after each step, so every migration receives a tree whose
                // "version" matches its FromVersion.
                json["version"] = ++version;
            }

            // A migration can itself produce an over-deep tree.
            try
            {
                // The tree is serialized and parsed again, under the same depth limit, into a
                // read-only JsonDocument for ReadDocument.
                return JsonDocument.Parse(json.ToJsonString(), new JsonDocumentOptions
                {
                    MaxDepth = _limits.MaxDepth + 1,
                });
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                Error("too-deep", "$", $"The migrated document nests deeper than {_limits.MaxDepth} levels: {ex.Message}");
                return null;
            }
        }

        private BlowImportResult ReadDocument(JsonElement root, int sourceVersion)
        {
            // The model is always at CurrentVersion, while the version the document was saved at
            // travels separately as sourceVersion.
            var document = new BlowDocument { Version = _options.CurrentVersion };

            // Root properties are handled in document order. Unrecognized names are reported
            // through Unknown without stopping the read.
            foreach (var property in root.EnumerateObject())
            {
                var path = "$." + property.Name;

                switch (property.Name)
                {
                    case "format":
                    case "schemaVersion":
                    case "version":
                        break;
                    case "id":
                        document.Id = String(property.Value, path);
                        break;
                    case "metadata":
                        if (property.Value.ValueKind is JsonValueKind.Object)
                        {
                            // Metadata is kept only when it is an object; any other kind records
                            // an error and leaves Metadata unset.
                            document.Metadata = Detach(property.Value) as JsonObject;
                        }
                        else
                        {
                            Error("invalid-value", path, "\"metadata\" has to be an object.");
                        }
                        break;
                    case "viewport":
                        document.Viewport = Viewport(property.Value, path);
                        break;
                    case "nodes":
                        Nodes(property.Value, path, document.Nodes);
                        break;
                    case "edges":
                        Edges(property.Value, path, document.Edges);
                        break;
                    default:
                        Unknown(path);
                        break;
                }
            }

            // Too many root nodes or edges means that array was skipped entirely, so no partial
            // document is returned. Too many ports on one node does not stop the read, because its
            // path is deeper than $.nodes.
            if (_issues.Any(i => i.Code == "too-many" && i.Path is "$.nodes" or "$.edges"))
            {
                return new BlowImportResult(null, _issues.ToArray(), sourceVersion);
            }

            // The graph is checked only once the whole document has been read, because references
            // between nodes and edges can point forward.
            CheckGraph(document);

            return new BlowImportResult(document, _issues.ToArray(), sourceVersion);
        }

        /// <summary>
        /// Reuses the editor's own structural validation and turns the problems it
        /// finds into issues. Each one still lives in the document, so an editor can
        /// show it and let the author correct it; none of them stops the document
        /// from opening.
        /// </summary>
        private void CheckGraph(BlowDocument document)
        {
            // Filling the map from the end means the first element wins for a duplicated id. For
            // ids [a, b, a], a maps to 0.
            var nodeIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = document.Nodes.Count - 1; i >= 0; i--)
            {
                nodeIndexes[document.Nodes[i].Id] = i;
            }

            var edgeIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = document.Edges.Count - 1; i >= 0; i--)
            {
                edgeIndexes[document.Edges[i].Id] = i;
            }

            // Structural rules run in loose connection mode, with at most 1000 issues. Every
            // problem found is added below as a warning, never as an error.
            var validation = new BlowGraphValidator([BlowValidationRules.Structure(BlowConnectionMode.Loose)])
            {
                MaxIssues = 1000,
            }.Validate(document.Nodes, document.Edges);

            // Which array element a duplicated id refers to, first element first.
            var nodeDuplicates = Repeats(document.Nodes.Select(n => n.Id));
            // Each queue holds the array positions of the second and later copies of an id. For
            // node ids [a, b, a, a], the queue for a is [2, 3].
            var edgeDuplicates = Repeats(document.Edges.Select(e => e.Id));

            static Dictionary<string, Queue<int>> Repeats(IEnumerable<string> ids)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var repeated = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
                var i = 0;
                foreach (var id in ids)
                {
                    // The first copy of an id only enters the seen set; later copies are queued.
                    if (!seen.Add(id))
                    {
                        if (!repeated.TryGetValue(id, out var queue))
                        {
                            repeated[id] = queue = new Queue<int>();
                        }

                        queue.Enqueue(i);
                    }

                    i++;
                }

                return repeated;
            }

            foreach (var issue in validation.Issues)
            {
                string path;

                // Each duplicate-id issue takes the next queued position, so repeated issues for
                // one id point at successive copies rather than all at the first.
                if (issue.Code == "duplicate-edge-id" && issue.EdgeId is { } eid && edgeDuplicates.TryGetValue(eid, out var edgeQueue) && edgeQueue.Count > 0)
                {
                    path = $"$.edges[{edgeQueue.Dequeue()}]";
                }
                else if (issue.Code == "duplicate-node-id" && issue.NodeId is { } nid && nodeDuplicates.TryGetValue(nid, out var nodeQueue) && nodeQueue.Count > 0)
                {
                    path = $"$.nodes[{nodeQueue.Dequeue()}]";
                }
                else if (issue.EdgeId is { } edgeId && edgeIndexes.TryGetValue(edgeId, out var edgeIndex))
                {
                    path = $"$.edges[{edgeIndex}]";
                }
                else if (issue.NodeId is { } nodeId && nodeIndexes.TryGetValue(nodeId, out var nodeIndex))
                {
                    path = $"$.nodes[{nodeIndex}]";
                }
                else
                {
                    // An issue naming no known element is attached to the root.
                    path = "$";
                }

                // Every validation problem is recorded as a warning, so it still arrives together
                // with a document.
                Issue(issue.Code, BlowValidationSeverity.Warning, path, issue.Message);
            }
        }

        /// <summary>
        /// Reads the nodes array into the list passed in. Nodes that fail to read are left out, and
        /// their reasons are recorded as issues.
        /// </summary>
        private void Nodes(JsonElement array, string path, List<BlowNode> nodes)
        {
            if (array.ValueKind is not JsonValueKind.Array)
            {
                Error("invalid-value", path, "\"nodes\" has to be an array.");
                return;
            }

            // The count is checked before any element is read, so an oversized array costs no
            // per-node work.
            if (array.GetArrayLength() > _limits.MaxNodes)
            {
                Error("too-many", path, $"The document has {array.GetArrayLength()} nodes; at most {_limits.MaxNodes} are read.");
                return;
            }

            var index = 0;
            foreach (var n in array.EnumerateArray())
            {
                var element = n;
                // The index advances for every element, including rejected ones, so issue paths
                // match positions in the source array.
                if (Node(element, $"{path}[{index++}]") is { } node)
                {
                    nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// Returns null when the element is not an object or has no usable id. Invalid individual
        /// properties are recorded and fall back to defaults, and the node is still kept.
        /// </summary>
        private BlowNode? Node(JsonElement e, string path)
        {
            if (e.ValueKind is not JsonValueKind.Object)
            {
                Error("invalid-value", path, "A node has to be an object.");
                return null;
            }

            if (RequiredString(e, "id", path) is not { } id)
            {
                return null;
            }

            // The id was read up front, so the "id" case in the loop below skips it.
            var node = new BlowNode { Id = id };
            JsonElement? data = null;

            foreach (var property in e.EnumerateObject())
            {
                var at = path + "." + property.Name;
                var value = property.Value;

                switch (property.Name)
                {
                    case "id":
                        break;
                    case "type":
                        // When String yields null, the node keeps its existing Type.
                        node.Type = String(value, at) ?? node.Type;
                        break;
                    case "label":
                        node.Label = String(value, at);
                        break;
                    case "position":
                        node.Position = Point(value, at) ?? node.Position;
                        break;
                    case "width":
                        node.Width = Size(value, at);
                        break;
                    case "height":
                        node.Height = Size(value, at);
                        break;
                    case "parentId":
                        node.ParentId = String(value, at);
                        break;
                    case "origin":
                        node.Origin = Point(value, at);
                        break;
                    case "extentParent":
                        node.ExtentParent = Bool(value, at) ?? false;
                        break;
                    case "extent":
                        node.Extent = Rect(value, at);
                        break;
                    case "expandParent":
                        node.ExpandParent = Bool(value, at) ?? false;
                        break;
                    case "sourcePosition":
                        node.SourcePosition = Position(value, at) ?? node.SourcePosition;
                        break;
                    case "targetPosition":
                        node.TargetPosition = Position(value, at) ?? node.TargetPosition;
                        break;
                    case "hidden":
                        node.Hidden = Bool(value, at) ?? false;
                        break;
                    case "collapsed":
                        node.Collapsed = Bool(value, at) ?? false;
                        break;
                    case "draggable":
                        // A flag that is present but unreadable falls back to the same value the
                        // writer treats as implied.
                        node.Draggable = Bool(value, at) ?? true;
                        break;
                    case "selectable":
                        node.Selectable = Bool(value, at) ?? true;
                        break;
                    case "connectable":
                        node.Connectable = Bool(value, at) ?? true;
                        break;
                    case "deletable":
                        node.Deletable = Bool(value, at) ?? true;
                        break;
                    case "focusable":
                        node.Focusable = Bool(value, at) ?? true;
                        break;
                    case "useCustomDragHandle":
                        node.UseCustomDragHandle = Bool(value, at) ?? false;
                        break;
                    case "selected":
                        node.Selected = Bool(value, at) ?? false;
                        break;
                    case "ariaLabel":
                        node.AriaLabel = String(value, at);
                        break;
                    case "class":
                        node.Class = String(value, at);
                        break;
                    case "style":
                        node.Style = String(value, at);
                        break;
                    case "zIndex":
                        node.ZIndex = Int(value, at);
                        break;
                    case "ports":
                        node.Ports = Ports(value, at);
                        break;
                    case "data":
                        // Data is only remembered here, because the reader for it depends on the
                        // node's type, and "type" may appear after "data" in the object.
                        data = value;
                        break;
                    default:
                        Unknown(at);
                        break;
                }
            }

            if (data is { } content)
            {
                // Node data is read with the reader registered for this node's final type.
                node.Data = Data(content, path + ".data", _options.NodeReader(node.Type));
            }

            return node;
        }

        /// <summary>
        /// Returns null when the value is not an array or holds more than MaxPortsPerNode entries.
        /// The node itself is still kept either way.
        /// </summary>
        private List<BlowPort>? Ports(JsonElement array, string path)
        {
            if (array.ValueKind is not JsonValueKind.Array)
            {
                Error("invalid-value", path, "\"ports\" has to be an array.");
                return null;
            }

            if (array.GetArrayLength() > _limits.MaxPortsPerNode)
            {
                Error("too-many", path, $"The node declares {array.GetArrayLength()} ports; at most {_limits.MaxPortsPerNode} are read.");
                return null;
            }

            var ports = new List<BlowPort>();
            var index = 0;

            foreach (var p in array.EnumerateArray())
            {
                var at = $"{path}[{index++}]";
                if (p.ValueKind is not JsonValueKind.Object)
                {
                    Error("invalid-value", at, "A port has to be an object.");
                    continue;
                }

                var port = new BlowPort();
                // Tracks whether a usable "type" was seen, since BlowPort's initial Type cannot
                // show whether one was given.
                var hasType = false;

                foreach (var property in p.EnumerateObject())
                {
                    var field = at + "." + property.Name;
                    switch (property.Name)
                    {
                        case "id":
                            port.Id = String(property.Value, field);
                            break;
                        case "type":
                            if (HandleType(property.Value, field) is { } handleType)
                            {
                                port.Type = handleType;
                                hasType = true;
                            }
                            break;
                        case "position":
                            port.Position = Position(property.Value, field);
                            break;
                        case "label":
                            port.Label = String(property.Value, field);
                            break;
                        case "dataType":
                            port.DataType = String(property.Value, field);
                            break;
                        case "maxConnections":
                            var max = Int(property.Value, field);
                            // A negative count goes through Invalid instead of being stored. A
                            // missing or unreadable maxConnections stays null, meaning no maximum
                            // is set.
                            port.MaxConnections = max < 0 ? Invalid<int?>(field, "maxConnections cannot be negative.") : max;
                            break;
                        case "minConnections":
                            // A missing or unreadable minConnections counts as 0, the same value
                            // the writer leaves out.
                            var min = Int(property.Value, field) ?? 0;
                            port.MinConnections = min < 0 ? Invalid<int>(field, "minConnections cannot be negative.") : min;
                            break;
                        case "data":
                            // Port data is read with no registered reader, unlike node and edge
                            // data.
                            port.Data = Data(property.Value, field, null);
                            break;
                        default:
                            Unknown(field);
                            break;
                    }
                }

                if (!hasType)
                {
                    // A port without a valid type is dropped and the other ports are kept, so port
                    // positions in later paths still count every array element.
                    Error("missing-property", at, "A port needs a \"type\": \"source\" or \"target\".");
                    continue;
                }

                ports.Add(port);
            }

            return ports;
        }

        /// <summary>
        /// Reads the edges array the same way Nodes reads nodes, using the MaxEdges limit and
        /// keeping paths tied to array positions.
        /// </summary>
        private void Edges(JsonElement array, string path, List<BlowEdge> edges)
        {
            if (array.ValueKind is not JsonValueKind.Array)
            {
                Error("invalid-value", path, "\"edges\" has to be an array.");
                return;
            }

            if (array.GetArrayLength() > _limits.MaxEdges)
            {
                Error("too-many", path, $"The document has {array.GetArrayLength()} edges; at most {_limits.MaxEdges} are read.");
                return;
            }

            var index = 0;
            foreach (var e in array.EnumerateArray())
            {
                var element = e;
                if (Edge(element, $"{path}[{index++}]") is { } edge)
                {
                    edges.Add(edge);
                }
            }
        }

        /// <summary>
        /// Returns null when the element is not an object or lacks id, source or target. Any other
        /// property that is invalid is recorded, and its default is kept.
        /// </summary>
        private BlowEdge? Edge(JsonElement e, string path)
        {
            if (e.ValueKind is not JsonValueKind.Object)
            {
                Error("invalid-value", path, "An edge has to be an object.");
                return null;
            }

            // All three required strings are read before testing, so a failure on id does not skip
            // the checks on source and target.
            var id = RequiredString(e, "id", path);
            var source = RequiredString(e, "source", path);
            var target = RequiredString(e, "target", path);
            if (id is null || source is null || target is null)
            {
                return null;
            }

            // Source and target are not checked against the nodes here; CheckGraph does that once
            // every node and edge is read.
            var edge = new BlowEdge { Id = id, Source = source, Target = target };

            foreach (var property in e.EnumerateObject())
            {
                var at = path + "." + property.Name;
                var value = property.Value;

                switch (property.Name)
                {
                    case "id":
                    case "source":
                    case "target":
                        break;
                    case "sourceHandle":
                        edge.SourceHandle = String(value, at);
                        break;
                    case "targetHandle":
                        edge.TargetHandle = String(value, at);
                        break;
                    case "type":
                        // An unreadable type keeps the edge's existing Type.
                        edge.Type = EdgeType(value, at) ?? edge.Type;
                        break;
                    case "pathOptions":
                        edge.PathOptions = PathOptions(value, at);
                        break;
                    case "label":
                        edge.Label = String(value, at);
                        break;
                    case "labelStyle":
                        edge.LabelStyle = String(value, at);
                        break;
                    case "labelShowBg":
                        edge.LabelShowBg = Bool(value, at) ?? true;
                        break;
                    case "labelBgStyle":
                        edge.LabelBgStyle = String(value, at);
                        break;
                    case "labelBgPaddingX":
                        // Missing or unreadable numbers keep the edge's current value, so the
                        // values the writer leaves out survive a round trip.
                        edge.LabelBgPaddingX = Number(value, at) ?? edge.LabelBgPaddingX;
                        break;
                    case "labelBgPaddingY":
                        edge.LabelBgPaddingY = Number(value, at) ?? edge.LabelBgPaddingY;
                        break;
                    case "labelBgBorderRadius":
                        edge.LabelBgBorderRadius = Number(value, at) ?? edge.LabelBgBorderRadius;
                        break;
                    case "animated":
                        edge.Animated = Bool(value, at) ?? false;
                        break;
                    case "hidden":
                        edge.Hidden = Bool(value, at) ?? false;
                        break;
                    case "selectable":
                        edge.Selectable = Bool(value, at) ?? true;
                        break;
                    case "focusable":
                        edge.Focusable = Bool(value, at) ?? true;
                        break;
                    case "deletable":
                        edge.Deletable = Bool(value, at) ?? true;
                        break;
                    case "reconnectable":
                        edge.Reconnectable = Bool(value, at) ?? true;
                        break;
                    case "selected":
                        edge.Selected = Bool(value, at) ?? false;
                        break;
                    case "strokeWidth":
                        edge.StrokeWidth = Size(value, at) ?? edge.StrokeWidth;
                        break;
                    case "stroke":
                        edge.Stroke = String(value, at);
                        break;
                    case "markerEnd":
                        edge.MarkerEnd = Bool(value, at) ?? true;
                        break;
                    case "markerStart":
                        edge.MarkerStart = Bool(value, at) ?? false;
                        break;
                    case "markerType":
                        edge.MarkerType = MarkerType(value, at) ?? edge.MarkerType;
                        break;
                    case "markerColor":
                        edge.MarkerColor = String(value, at);
                        break;
                    case "markerWidth":
                        edge.MarkerWidth = Size(value, at);
                        break;
                    case "markerHeight":
                        edge.MarkerHeight = Size(value, at);
                        break;
                    case "class":
                        edge.Class = String(value, at);
                        break;
                    case "style":
                        edge.Style = String(value, at);
                        break;
                    case "interactionWidth":
                        edge.InteractionWidth = Size(value, at) ?? edge.InteractionWidth;
                        break;
                    case "zIndex":
                        edge.ZIndex = Int(value, at);
                        break;
                    case "data":
                        // All edges share a single data reader, unlike nodes, whose reader is
                        // chosen by type. That is why edge data, unlike node data, can be read in
                        // the loop as it comes.
                        edge.Data = Data(value, at, _options.EdgeReader);
                        break;
                    default:
                        Unknown(at);
                        break;
                }
            }

            // The edge is returned even when some optional properties were reported as invalid.
            return edge;
        }
    }
}
