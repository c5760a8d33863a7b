/*
 * Packs a diagnostic capture into an in-memory ZIP of JSON and Markdown parts, and reads such a
 * ZIP back within fixed size and count limits. Write serializes each part through Json, then
 * builds a manifest over those parts, recording each part's byte length and SHA-256, and stores
 * the manifest as the first entry. MeasureParts serializes some of the same parts only to add up
 * their uncompressed byte lengths. ReadAsync loads the stream up to a bound and keeps only flat,
 * known entry names. It checks the manifest's format and schema version and verifies each listed
 * part against its digest. It then parses the report, timeline and exception groups into a result
 * that is valid only when no error was recorded.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Support bundle — a ZIP that shareable reports travel as.
///
/// The bundle is the same content as the report, split by what a reader needs: the human summary in formats that open anywhere, the machine-readable
/// capture beside it, and a manifest that says what is in the archive, how the parts relate, and what was omitted.
/// </summary>
public static class BelemetrySupportBundle
{
    /// <summary>
    /// The entry names ReadAsync accepts, compared case-sensitively through Array.IndexOf. Any
    /// other name only produces a warning, so a part Write adds under a new name would be dropped
    /// on read unless it is also listed here.
    /// </summary>
    private static readonly string[] _knownFiles = ["manifest.json", "report.json", "report.md", "release.json", "exceptions.json", "timeline.json", "components.json", "snapshots.json"];

    /// <summary>
    /// Shared by every part, so all of them are indented and escaped the same way. The manifest's
    /// digests are taken over exactly these bytes, so changing the options changes the digests of
    /// newly written bundles.
    /// </summary>
    private static readonly JsonWriterOptions _writerOptions = new() { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default };

    /// <summary>
    /// Returns the whole archive as one byte array. report.md and report.json are always present.
    /// release.json, exceptions.json and components.json depend on the capture's release and
    /// section flags, and timeline.json and snapshots.json depend on whether there are any items.
    /// Cancellation is checked only between groups of parts, not while the ZIP is being written.
    /// </summary>
    internal static byte[] Write(BelemetryDiagnosticCapture capture, CancellationToken cancellationToken)
    {
        // Read here only so that the manifest can report host, consent, limits and dropped counts.
        var content = capture.Content;

        // The order of this list becomes the order of the entries after the manifest, and the
        // order of the manifest's files array.
        var files = new List<(string Name, byte[] Content)>
        {
            ("report.md", Encoding.UTF8.GetBytes(capture.Report.ToMarkdown())),
            ("report.json", Json(json => capture.Report.WriteJson(json))),
        };

        if (capture.Release is { } release)
        {
            files.Add(("release.json", Json(json => WriteRelease(json, release))));
        }

        // Exceptions and components follow the section flags, so an empty exceptions.json can
        // still be written. Timeline and snapshots are skipped when they have no items.
        if (capture.Includes(BelemetryBundleSections.Exceptions))
        {
            files.Add(("exceptions.json", Json(json => WriteGroups(json, capture.ExceptionGroups))));
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (capture.Events.Count > 0)
        {
            // The redacted keys travel with the events so the event writer can act on them per
            // key.
            files.Add(("timeline.json", Json(json => WriteTimeline(json, capture.Events, capture.RedactedKeys))));
        }

        if (capture.Includes(BelemetryBundleSections.Components))
        {
            files.Add(("components.json", Json(json => WriteComponents(json, capture.Components))));
        }

        if (capture.Snapshots.Count > 0)
        {
            files.Add(("snapshots.json", Json(json => WriteSnapshots(json, capture.Snapshots))));
        }

        // The manifest built next is not listed in its own files array, so the reader can verify
        // every other part against it but cannot verify the manifest itself.
        cancellationToken.ThrowIfCancellationRequested();

        // The manifest is written last but placed first in the archive: it knows the digests of everything else.
        var manifest = Json(json => WriteManifest(json, capture, content, files));

        // The archive is built entirely in memory, so the bundle's full size is held at once.
        using var memory = new MemoryStream();

        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal is what
        // writes the ZIP central directory, so ToArray must run only after this block closes.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Every entry carries the capture's time. Zip cannot represent times before 1980.
            var stamp = capture.CreatedAt.Year < 1980 ? new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero) : capture.CreatedAt;

            // Prepend yields the manifest first without changing the files list that the manifest
            // itself describes.
            foreach (var (name, bytes) in files.Prepend(("manifest.json", manifest)))
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                // Every entry gets the same timestamp, taken from the capture rather than from the
                // time of writing.
                entry.LastWriteTime = stamp;

                // Disposing each entry stream before the next CreateEntry matters, because in
                // Create mode ZipArchive lets only one entry be open for writing at a time.
                using var stream = entry.Open();
                stream.Write(bytes);
            }
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Adds up the uncompressed UTF-8 JSON lengths of release, exception groups, components and
    /// snapshots, using the same writers as Write. Unlike Write, groups and components are measured
    /// even when their lists are empty, and the report, timeline and manifest are not counted.
    /// </summary>
    internal static long MeasureParts(BelemetryReleaseInfo? release, IReadOnlyList<BelemetryExceptionGroup> groups, IReadOnlyList<BelemetryComponentInfo> components, IReadOnlyList<BelemetryDiagnosticSnapshot> snapshots)
    {
        long size = 0;

        if (release is not null)
        {
            size += Json(json => WriteRelease(json, release)).Length;
        }

        size += Json(json => WriteGroups(json, groups)).Length;
        size += Json(json => WriteComponents(json, components)).Length;

        if (snapshots.Count > 0)
        {
            size += Json(json => WriteSnapshots(json, snapshots)).Length;
        }

        return size;
    }

    /// <summary>
    /// Runs the callback against a fresh writer over a growable buffer that starts at 4096 bytes.
    /// Disposing the writer flushes it, so WrittenSpan is read only after the using block, and the
    /// result is copied out into its own array.
    /// </summary>
    private static byte[] Json(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>(4096);

        using (var json = new Utf8JsonWriter(buffer, _writerOptions))
        {
            write(json);
        }

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Describes the archive as a whole: what produced it, what triggered it, each section's
    /// counts, each part's size and digest, privacy totals, configured limits and dropped counts.
    /// </summary>
    private static void WriteManifest(Utf8JsonWriter json, BelemetryDiagnosticCapture capture, BelemetryCaptureContent content, List<(string Name, byte[] Content)> files)
    {
        json.WriteStartObject();

        json.WriteString("format", "bit-belemetry-support-bundle");
        json.WriteNumber("schemaVersion", 1);

        json.WriteStartObject("generator");
        json.WriteString("name", "Bit.Belemetry");
        json.WriteString("version", BelemetrySettings.SdkVersion);
        json.WriteEndObject();

        json.WriteString("captureId", capture.Id);
        // All times in the bundle are written as UTC, whatever offset the capture carries.
        json.WriteString("createdAt", capture.CreatedAt.ToUniversalTime());
        json.WriteString("host", content.Host.ToString());

        json.WriteStartObject("trigger");
        // Any trigger kind other than Manual is reported as "automatic".
        json.WriteString("kind", capture.Trigger.Kind is BelemetryCaptureTriggerKind.Manual ? "manual" : "automatic");
        BelemetryDiagnosticJson.WriteOptional(json, "reason", capture.Trigger.Reason);
        // The event id is written only when the capture has a subject.
        if (capture.Subject is { } subject) { json.WriteString("event", BelemetryDiagnosticJson.EventId(subject)); }
        BelemetryDiagnosticJson.WriteOptional(json, "fingerprint", capture.Trigger.Fingerprint);
        json.WriteEndObject();

        json.WriteString("ordering", "Events are ordered by time, then by sequence. Sequences count per source (.NET, and browser events prefixed 'b'); elapsedMs is each source's monotonic clock.");
        json.WriteString("fingerprintVersion", "1");

        json.WriteStartArray("sections");

        foreach (var section in capture.Sections)
        {
            json.WriteStartObject();
            // The section's enum name, from ToString, becomes its label.
            json.WriteString("section", section.Section.ToString());
            json.WriteString("status", section.Status);
            json.WriteNumber("items", section.Items);
            json.WriteNumber("omitted", section.Omitted);
            BelemetryDiagnosticJson.WriteOptional(json, "note", section.Note);
            json.WriteEndObject();
        }

        json.WriteEndArray();

        // A digest per part: the bundle is meant to be carried and stored, and a damaged entry should be detectable without the rest.
        json.WriteStartArray("files");

        foreach (var (name, bytes) in files)
        {
            json.WriteStartObject();
            json.WriteString("name", name);
            json.WriteNumber("bytes", bytes.Length);
            // Lowercase hex of the SHA-256, 64 characters long. ReadAsync compares it without
            // regard to case.
            json.WriteString("sha256", Convert.ToHexStringLower(SHA256.HashData(bytes)));
            json.WriteEndObject();
        }

        json.WriteEndArray();

        json.WriteStartObject("privacy");
        json.WriteString("sanitization", "Values were sanitized when recorded (key redaction, privacy patterns, size limits) and again when exported. Diagnostics keep metadata and allowlisted values only.");
        // Totals redactions across events and snapshots. For example, events with 2, 0 and 1
        // redactions plus one snapshot with 4 give 7.
        json.WriteNumber("redactedValues", capture.Events.Sum(e => e.Redactions) + capture.Snapshots.Sum(s => s.Redactions));
        json.WriteNumber("truncatedEvents", capture.Events.Count(e => e.Truncated));
        // Sorted ordinally so that the same set always serializes in the same order.
        BelemetryDiagnosticJson.WriteStrings(json, "userRedactedAttributes", capture.RedactedAttributes.Order(StringComparer.Ordinal));
        BelemetryDiagnosticJson.WriteStrings(json, "userChanges", capture.UserChanges);
        // The granted value is written as its underlying integer, not as a name.
        json.WriteNumber("consentGranted", (int)content.Granted);
        json.WriteBoolean("consentDecided", content.ConsentDecided);
        json.WriteEndObject();

        json.WriteStartObject("limits");
        json.WriteNumber("maxEvents", content.Options.MaxEvents);
        json.WriteNumber("maxFailureEvents", content.Options.MaxFailureEvents);
        json.WriteNumber("maxBundleBytes", content.Options.MaxBundleBytes);
        json.WriteNumber("browserMaxEvents", content.Options.BrowserMaxEvents);
        json.WriteEndObject();

        json.WriteStartObject("dropped");

        // Each dropped counter becomes its own property, with keys sorted ordinally.
        foreach (var (name, count) in content.Dropped.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            json.WriteNumber(name, count);
        }

        json.WriteEndObject();

        BelemetryDiagnosticJson.WriteStrings(json, "missingEvidence", capture.MissingEvidence);

        json.WriteEndObject();
    }

    /// <summary>
    /// Writes the release.json object: service identity, build and runtime details, the host, and
    /// two string maps.
    /// </summary>
    private static void WriteRelease(Utf8JsonWriter json, BelemetryReleaseInfo release)
    {
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", 1);

        json.WriteString("serviceName", release.ServiceName);
        BelemetryDiagnosticJson.WriteOptional(json, "serviceVersion", release.ServiceVersion);
        BelemetryDiagnosticJson.WriteOptional(json, "serviceNamespace", release.ServiceNamespace);
        BelemetryDiagnosticJson.WriteOptional(json, "environment", release.Environment);
        BelemetryDiagnosticJson.WriteOptional(json, "commit", release.Commit);
        BelemetryDiagnosticJson.WriteOptional(json, "buildId", release.BuildId);
        BelemetryDiagnosticJson.WriteOptional(json, "configurationVersion", release.ConfigurationVersion);
        json.WriteString("host", release.Host.ToString());
        BelemetryDiagnosticJson.WriteOptional(json, "runtime", release.Runtime);
        BelemetryDiagnosticJson.WriteOptional(json, "operatingSystem", release.OperatingSystem);
        BelemetryDiagnosticJson.WriteOptional(json, "architecture", release.Architecture);
        BelemetryDiagnosticJson.WriteOptional(json, "sdkVersion", release.SdkVersion);

        WriteMap("metadata", release.Metadata);
        WriteMap("browser", release.Browser);

        json.WriteEndObject();

        // Captures the enclosing writer. Sorting keys ordinally makes equal maps produce identical
        // bytes, and so identical digests, whatever order the dictionary enumerates in.
        void WriteMap(string name, IReadOnlyDictionary<string, string> map)
        {
            json.WriteStartObject(name);

            foreach (var (key, value) in map.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                json.WriteString(key, value);
            }

            json.WriteEndObject();
        }
    }

    /// <summary>
    /// Writes the shape ReadGroups parses back. The property names here, including "component" for
    /// the occurrence's component type, must stay in step with the reader.
    /// </summary>
    private static void WriteGroups(Utf8JsonWriter json, IReadOnlyList<BelemetryExceptionGroup> groups)
    {
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", 1);

        json.WriteStartArray("groups");

        foreach (var group in groups)
        {
            json.WriteStartObject();

            json.WriteString("fingerprint", group.Fingerprint);
            json.WriteString("fingerprintVersion", group.FingerprintVersion);
            json.WriteString("type", group.ExceptionType);
            BelemetryDiagnosticJson.WriteOptional(json, "messageTemplate", group.MessageTemplate);
            BelemetryDiagnosticJson.WriteOptional(json, "anchor", group.Anchor);
            BelemetryDiagnosticJson.WriteOptional(json, "classification", group.Classification);

            json.WriteNumber("count", group.Count);
            json.WriteString("firstSeen", group.FirstSeen.ToUniversalTime());
            json.WriteString("lastSeen", group.LastSeen.ToUniversalTime());
            BelemetryDiagnosticJson.WriteStrings(json, "releases", group.Releases);

            json.WriteStartArray("occurrences");

            foreach (var o in group.Occurrences)
            {
                json.WriteStartObject();
                // The sequence is written only when present, and the reader treats a missing "seq"
                // as no sequence.
                if (o.Sequence is { } seq) { json.WriteNumber("seq", seq); }
                json.WriteString("time", o.Time.ToUniversalTime());
                BelemetryDiagnosticJson.WriteOptional(json, "release", o.Release);
                BelemetryDiagnosticJson.WriteOptional(json, "traceId", o.TraceId);
                BelemetryDiagnosticJson.WriteOptional(json, "route", o.Route);
                BelemetryDiagnosticJson.WriteOptional(json, "component", o.ComponentType);
                BelemetryDiagnosticJson.WriteOptional(json, "message", o.Message);
                // Origin is always written here, while the reader falls back to "log" when it is
                // absent.
                json.WriteString("origin", o.Origin);
                json.WriteEndObject();
            }

            json.WriteEndArray();

            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteEndObject();
    }

    /// <summary>
    /// Each event is written by the shared event writer. On read, the "events" array is parsed back
    /// with ReadEvent and capped at 10,000 entries.
    /// </summary>
    private static void WriteTimeline(Utf8JsonWriter json, IReadOnlyList<BelemetryDiagnosticEvent> events, ISet<string> redactedKeys)
    {
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", 1);

        json.WriteStartArray("events");

        foreach (var evt in events)
        {
            BelemetryDiagnosticJson.WriteEvent(json, evt, redactedKeys);
        }

        json.WriteEndArray();
        json.WriteEndObject();
    }

    private static void WriteComponents(Utf8JsonWriter json, IReadOnlyList<BelemetryComponentInfo> components)
    {
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", 1);

        json.WriteStartArray("components");

        foreach (var component in components)
        {
            json.WriteStartObject();
            json.WriteString("type", component.Type);
            BelemetryDiagnosticJson.WriteOptional(json, "instance", component.InstanceKey);
            json.WriteString("association", component.Association);
            json.WriteString("source", component.Source);
            json.WriteNumber("events", component.Events);
            json.WriteNumber("failures", component.Failures);

            // Render count, time and ancestors are written only when the component has them.
            if (component.RenderCount is { } renderCount) { json.WriteNumber("renderCount", renderCount); }
            // Rounded to three decimal places, so 12.34567 ms is written as 12.346.
            if (component.RenderMilliseconds is { } renderMs) { json.WriteNumber("renderMs", Math.Round(renderMs, 3)); }
            if (component.Ancestors is { } ancestors) { BelemetryDiagnosticJson.WriteStrings(json, "ancestors", ancestors); }

            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteEndObject();
    }

    private static void WriteSnapshots(Utf8JsonWriter json, IReadOnlyList<BelemetryDiagnosticSnapshot> snapshots)
    {
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", 1);
        json.WriteString("note", "Snapshots describe application state; they are not a restorable state.");

        json.WriteStartArray("snapshots");

        foreach (var snapshot in snapshots)
        {
            json.WriteStartObject();
            json.WriteString("name", snapshot.Name);
            BelemetryDiagnosticJson.WriteOptional(json, "label", snapshot.Label);
            // The status enum's name is written in lower case.
            json.WriteString("status", snapshot.Status.ToString().ToLowerInvariant());
            json.WriteString("time", snapshot.Time.ToUniversalTime());
            json.WriteNumber("redactions", snapshot.Redactions);
            json.WriteNumber("truncations", snapshot.Truncations);
            json.WriteNumber("omissions", snapshot.Omissions);
            BelemetryDiagnosticJson.WriteOptional(json, "error", snapshot.Error);

            // Snapshot data is written recursively through the shared value writer, starting at
            // depth 0.
            if (snapshot.Data is { } data)
            {
                json.WritePropertyName("data");
                BelemetryDiagnosticJson.WriteValue(json, data, 0);
            }

            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteEndObject();
    }

    /// <summary>
    /// Reads a bundle back. It reads only — nothing is sent anywhere and nothing is stored; the result names what was found and what was not.
    /// </summary>
    public static async Task<BelemetrySupportBundleContents> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        // Errors make the result invalid but reading goes on, so that as much as possible is
        // reported. Warnings never affect validity.
        ArgumentNullException.ThrowIfNull(stream);

        var errors = new List<string>();
        var warnings = new List<string>();
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        byte[] archive;

        try
        {
            // The raw archive is capped at 33,554,432 bytes (32 MiB). Going over throws
            // InvalidDataException, which becomes an invalid result here.
            archive = await ReadBoundedAsync(stream, 33_554_432, cancellationToken);
        }
        catch (InvalidDataException exception)
        {
            return BelemetrySupportBundleContents.Invalid(exception.Message);
        }

        try
        {
            // A ZipArchive constructor on data that is not a ZIP throws InvalidDataException,
            // which is caught below. Cancellation is not caught and propagates to the caller.
            using var zip = new ZipArchive(new MemoryStream(archive, writable: false), ZipArchiveMode.Read);

            // The entry count is checked before any entry is decompressed.
            if (zip.Entries.Count > 32)
            {
                return BelemetrySupportBundleContents.Invalid($"The bundle holds {zip.Entries.Count} files; at most 32 are accepted.");
            }

            long total = 0;

            foreach (var entry in zip.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Only flat names are allowed. Any name containing a separator or "..", including
                // a plain name such as "a..b", is recorded as an error and skipped.
                if (entry.FullName.Contains('/') || entry.FullName.Contains('\\') || entry.FullName.Contains("..", StringComparison.Ordinal))
                {
                    errors.Add($"The file name '{Clean(entry.FullName)}' is not allowed (folders and relative paths are not part of the format).");
                    continue;
                }

                if (Array.IndexOf(_knownFiles, entry.FullName) < 0)
                {
                    warnings.Add($"The file '{Clean(entry.FullName)}' is not part of the format and was ignored.");
                    continue;
                }

                // Length is the uncompressed size declared in the archive, checked before
                // decompressing. The bounded read below still enforces the same 16,777,216-byte
                // (16 MiB) cap on the bytes actually produced, in case the declared size is wrong.
                if (entry.Length > 16_777_216)
                {
                    return BelemetrySupportBundleContents.Invalid($"The file '{entry.FullName}' is larger than 16777216 bytes.");
                }

                await using var entryStream = entry.Open();
                var content = await ReadBoundedAsync(entryStream, 16_777_216, cancellationToken);

                // The running total counts every accepted entry, so two entries with the same name
                // both count, even though the later one replaces the earlier in files.
                total += content.Length;

                // The sum of decompressed parts is capped at 67,108,864 bytes (64 MiB).
                if (total > 67_108_864)
                {
                    return BelemetrySupportBundleContents.Invalid("The bundle's files are too large in total.");
                }

                files[entry.FullName] = content;
            }
        }
        catch (InvalidDataException exception)
        {
            return BelemetrySupportBundleContents.Invalid($"The bundle is not a valid ZIP archive: {exception.Message}");
        }

        if (!files.TryGetValue("manifest.json", out var manifestBytes))
        {
            return BelemetrySupportBundleContents.Invalid("The bundle has no manifest.json.");
        }

        // Parse returns null and records the error on invalid JSON. The document stays alive until
        // the method returns, because root is read again when the result is built.
        using var manifest = Parse(manifestBytes, "manifest.json", errors);

        if (manifest is null)
        {
            return BelemetrySupportBundleContents.Invalid(errors);
        }

        var root = manifest.RootElement;

        if (root.ValueKind is not JsonValueKind.Object)
        {
            return BelemetrySupportBundleContents.Invalid("manifest.json is not a JSON object.");
        }

        if (BelemetryDiagnosticJson.String(root, "format") != "bit-belemetry-support-bundle")
        {
            return BelemetrySupportBundleContents.Invalid("The manifest's format is not 'bit-belemetry-support-bundle'.");
        }

        var schemaVersion = BelemetryDiagnosticJson.Int(root, "schemaVersion");

        // A missing or non-positive version is invalid, and a version above 1 is refused as newer
        // than this reader.
        if (schemaVersion is null or < 1)
        {
            return BelemetrySupportBundleContents.Invalid("The manifest has no valid schemaVersion.");
        }

        if (schemaVersion > 1)
        {
            return BelemetrySupportBundleContents.Invalid($"The bundle's schema version {schemaVersion} is newer than this reader's (1); update Bit.Belemetry to read it.");
        }

        // Every listed file must be present and match — an archive with a swapped or damaged entry is not the bundle that was sent.
        if (root.TryGetProperty("files", out var listed) && listed.ValueKind is JsonValueKind.Array)
        {
            // At most 32 listings are checked, matching the entry limit. Listings without a name
            // are skipped.
            foreach (var entry in listed.EnumerateArray().Take(32))
            {
                var name = BelemetryDiagnosticJson.String(entry, "name");

                if (name is null)
                {
                    continue;
                }

                if (!files.TryGetValue(name, out var content))
                {
                    errors.Add($"The manifest lists '{Clean(name)}', which the bundle does not hold.");
                    continue;
                }

                // A size mismatch is recorded, but the digest is still checked.
                if (BelemetryDiagnosticJson.Long(entry, "bytes") is { } size && size != content.Length)
                {
                    errors.Add($"'{Clean(name)}' does not have the size the manifest says.");
                }

                var expected = BelemetryDiagnosticJson.String(entry, "sha256");

                // A part without a digest is removed from files, so it is neither parsed below nor
                // reported in Files.
                if (expected is null)
                {
                    errors.Add($"The manifest lists '{Clean(name)}' without its SHA-256: it cannot be verified.");
                    files.Remove(name);
                    continue;
                }

                // A part whose digest does not match stays in files and is still parsed, but its
                // error makes IsValid false.
                if (!string.Equals(expected, Convert.ToHexStringLower(SHA256.HashData(content)), StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"'{Clean(name)}' does not match its SHA-256 in the manifest: it was changed or damaged.");
                }
            }
        }
        else
        {
            // A manifest without a files array is an error, but the remaining parts are still
            // read.
            errors.Add("The manifest lists no files.");
        }

        BelemetryIssueReport? report = null;

        if (files.TryGetValue("report.json", out var reportBytes))
        {
            using var doc = Parse(reportBytes, "report.json", errors);

            if (doc is not null)
            {
                // An unsupported report shape comes back as null and is recorded as an error.
                report = BelemetryIssueReport.FromJson(doc.RootElement);

                if (report is null)
                {
                    errors.Add("report.json is not a supported issue report.");
                }
            }
        }
        else
        {
            errors.Add("The bundle has no report.json.");
        }

        var events = new List<BelemetryDiagnosticEvent>();

        if (files.TryGetValue("timeline.json", out var timelineBytes))
        {
            using var doc = Parse(timelineBytes, "timeline.json", errors);

            // A timeline of the wrong shape is ignored without adding an error of its own. Only
            // invalid JSON records one.
            if (doc is not null && doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("events", out var causes) && causes.ValueKind == JsonValueKind.Array)
            {
                foreach (var cause in causes.EnumerateArray().Take(10_000))
                {
                    // Events that ReadEvent cannot read are skipped one by one.
                    if (BelemetryDiagnosticJson.ReadEvent(cause) is { } read)
                    {
                        events.Add(read);
                    }
                }
            }
        }

        var groups = new List<BelemetryExceptionGroup>();

        if (files.TryGetValue("exceptions.json", out var exceptionBytes))
        {
            using var doc = Parse(exceptionBytes, "exceptions.json", errors);

            if (doc is not null)
            {
                groups = ReadGroups(doc.RootElement);
            }
        }

        // schemaVersion is known to be non-null here, because of the check above. Generator joins
        // name and version and trims the result, so a generator with only a name, such as
        // "Bit.Belemetry", yields just that name, and one with neither yields an empty string
        // rather than null. Files maps each kept part to its decompressed byte length.
        return new BelemetrySupportBundleContents
        {
            IsValid = errors.Count == 0,
            Errors = errors,
            Warnings = warnings,
            SchemaVersion = schemaVersion.Value,
            CaptureId = BelemetryDiagnosticJson.String(root, "captureId"),
            CreatedAt = BelemetryDiagnosticJson.Time(root, "createdAt"),
            Generator = root.TryGetProperty("generator", out var generator) ? $"{BelemetryDiagnosticJson.String(generator, "name")} {BelemetryDiagnosticJson.String(generator, "version")}".Trim() : null,
            Report = report,
            ReportMarkdown = files.TryGetValue("report.md", out var md) ? Encoding.UTF8.GetString(md) : null,
            Events = events,
            ExceptionGroups = groups,
            MissingEvidence = BelemetryDiagnosticJson.Strings(root, "missingEvidence"),
            Files = files.ToDictionary(p => p.Key, p => (long)p.Value.Length, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Reads at most 1,000 groups with at most 50 occurrences each, filling in defaults instead of
    /// failing. A group with three occurrences and no count gets a count of 3. A missing
    /// fingerprint becomes empty, a missing type becomes "Exception", and missing times become the
    /// default value.
    /// </summary>
    private static List<BelemetryExceptionGroup> ReadGroups(JsonElement root)
    {
        var groups = new List<BelemetryExceptionGroup>();

        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("groups", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return groups;
        }

        foreach (var item in list.EnumerateArray().Take(1000))
        {
            // One malformed group never invalidates the rest — it is skipped like any other damaged entry.
            if (item.ValueKind is not JsonValueKind.Object)
            {
                continue;
            }

            var occurrences = new List<BelemetryExceptionOccurrence>();

            if (item.TryGetProperty("occurrences", out var list2) && list2.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in list2.EnumerateArray().Take(50))
                {
                    // A missing origin falls back to "log", the same fallback the reader uses
                    // wherever origin is absent.
                    occurrences.Add(new BelemetryExceptionOccurrence(
                        BelemetryDiagnosticJson.Long(o, "seq"),
                        BelemetryDiagnosticJson.Time(o, "time") ?? default,
                        BelemetryDiagnosticJson.String(o, "release"),
                        BelemetryDiagnosticJson.String(o, "traceId"),
                        BelemetryDiagnosticJson.String(o, "route"),
                        BelemetryDiagnosticJson.String(o, "component"),
                        BelemetryDiagnosticJson.String(o, "message"),
                        BelemetryDiagnosticJson.String(o, "origin") ?? "log"));
                }
            }

            groups.Add(new BelemetryExceptionGroup
            {
                Fingerprint = BelemetryDiagnosticJson.String(item, "fingerprint") ?? string.Empty,
                FingerprintVersion = BelemetryDiagnosticJson.String(item, "fingerprintVersion") ?? "1",
                ExceptionType = BelemetryDiagnosticJson.String(item, "type") ?? "Exception",
                MessageTemplate = BelemetryDiagnosticJson.String(item, "messageTemplate"),
                Anchor = BelemetryDiagnosticJson.String(item, "anchor"),
                Classification = BelemetryDiagnosticJson.String(item, "classification"),
                Count = BelemetryDiagnosticJson.Int(item, "count") ?? occurrences.Count,
                FirstSeen = BelemetryDiagnosticJson.Time(item, "firstSeen") ?? default,
                LastSeen = BelemetryDiagnosticJson.Time(item, "lastSeen") ?? default,
                Releases = BelemetryDiagnosticJson.Strings(item, "releases"),
                Occurrences = occurrences,
            });
        }

        return groups;
    }

    /// <summary>
    /// A depth above 64 is rejected as well. The reader throws JsonException for both bad syntax
    /// and excess depth, so both are recorded under the part's name and return null.
    /// </summary>
    private static JsonDocument? Parse(byte[] bytes, string name, List<string> errors)
    {
        try
        {
            return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException exception)
        {
            errors.Add($"{name} is not valid JSON: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Copies the stream in 80 KiB pooled chunks, throwing as soon as the bytes kept plus the next
    /// chunk would exceed max, so exactly max bytes is still accepted. The rented array can be
    /// longer than requested, and its whole length is used. It is returned in finally, even after a
    /// throw or cancellation.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int max, CancellationToken cancellationToken)
    {
        using var result = new MemoryStream();
        var chunk = ArrayPool<byte>.Shared.Rent(81920);

        try
        {
            int read;

            while ((read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), cancellationToken)) > 0)
            {
                if (result.Length + read > max)
                {
                    throw new InvalidDataException("The bundle is larger than " + max.ToString(CultureInfo.InvariantCulture) + " bytes.");
                }

                result.Write(chunk, 0, read);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Makes a name fit for a message: it keeps at most 100 characters and replaces control
    /// characters with '?', so "a\nb" becomes "a?b".
    /// </summary>
    private static string Clean(string name) => new(name.Take(100).Select(c => char.IsControl(c) ? '?' : c).ToArray());
}
