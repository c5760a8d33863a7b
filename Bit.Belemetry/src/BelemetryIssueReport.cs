/*
 * Holds one issue report as init-only properties and turns it into Markdown for people
 * (ToMarkdown) or into a versioned JSON object that FromJson can read back (WriteJson). ToMarkdown
 * skips empty table rows and empty sections, passes free text through Escape and puts identifiers
 * and step text in code spans through Code. WriteJson always writes the exception and release
 * objects and every list, even when they are empty. FromJson rejects anything but an object whose
 * schemaVersion is 1, fills in defaults for missing values, and looks at no more than 10000
 * entries of each step or finding array.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// A redacted diagnostic report assembled from observations the system already made: the user's description
/// of what went wrong, an exception the runtime reported, the release it came from, and the trace of what
/// the application did just before.
/// </summary>
public sealed class BelemetryIssueReport
{
    /// <summary>
    /// Title and Summary default to empty rather than null, so ToMarkdown can pass them to Escape
    /// and WriteJson can write them without null checks.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;

    public string? CaptureId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Why the report was created. Kept separate from <see cref="ExceptionType" />.
    /// </summary>
    public string? Trigger { get; init; }

    public string? ExceptionType { get; init; }
    public string? ExceptionMessage { get; init; }
    public string? Fingerprint { get; init; }

    /// <summary>Where the exception originated, when known.</summary>
    public string? ExceptionOrigin { get; init; }

    /// <summary>
    /// How many times this exception occurred, when known.
    /// </summary>
    public int? Occurrences { get; init; }

    public string? Service { get; init; }
    public string? Release { get; init; }
    public string? Environment { get; init; }
    public string? Commit { get; init; }
    public string? Runtime { get; init; }

    public string? Route { get; init; }
    public string? TriggeringAction { get; init; }

    /// <summary>
    /// The list properties default to empty arrays so the Markdown and JSON writers can loop over
    /// them without null checks. An empty list gives no Markdown section and an empty JSON array.
    /// </summary>
    public IReadOnlyList<BelemetryIssueStep> Navigation { get; init; } = Array.Empty<BelemetryIssueStep>();
    public IReadOnlyList<BelemetryIssueStep> FailedRequests { get; init; } = Array.Empty<BelemetryIssueStep>();
    public IReadOnlyList<BelemetryIssueStep> InteropFailures { get; init; } = Array.Empty<BelemetryIssueStep>();
    public IReadOnlyList<BelemetryIssueStep> CircuitTransitions { get; init; } = Array.Empty<BelemetryIssueStep>();

    public IReadOnlyList<string> Components { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TraceIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Prerequisites { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingEvidence { get; init; } = Array.Empty<string>();
    public IReadOnlyList<BelemetryIssueFinding> Findings { get; init; } = Array.Empty<BelemetryIssueFinding>();

    /// <summary>User-supplied description. User-provided evidence, never an observed fact.</summary>
    public string? UserDescription { get; init; }

    public string ToMarkdown()
    {
        // 2048 is only the starting capacity, and the builder grows past it for long reports.
        var md = new StringBuilder(2048);

        // Escaping the title keeps a leading "#" in it from turning the line into a second
        // heading, because "#" becomes "\#".
        md.Append("# ").Append(Escape(Title)).Append("\n\n");
        md.Append(Escape(Summary)).Append("\n\n");

        // GitHub-style tables need a header line and a separator line. This one uses blank
        // headers, so the table shows only name and value rows.
        md.Append("| | |\n");
        md.Append("| --- | --- |\n");
        Row(md, "Capture", CaptureId);
        // The Created row is never empty, because even a default CreatedAt formats to a string, so
        // the table always has at least this row. The value is converted to UTC and formatted with
        // the invariant culture, so the text does not depend on the server's offset or culture.
        Row(md, "Created", CreatedAt.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture));
        Row(md, "Trigger", Trigger);
        Row(md, "Service", Service);
        Row(md, "Release", Release);
        Row(md, "Environment", Environment);
        Row(md, "Commit", Commit);
        Row(md, "Runtime", Runtime);
        Row(md, "Route", Route);
        Row(md, "Exception", ExceptionType);
        Row(md, "Fingerprint", Fingerprint);
        // A null count leaves the row out, while zero still writes an "Occurrences" row showing 0,
        // because Row skips only null or empty strings.
        Row(md, "Occurrences", Occurrences?.ToString(CultureInfo.InvariantCulture));
        md.Append('\n');

        // Only null is checked here, so an empty message still writes the "Message" line with an
        // empty code span.
        if (ExceptionMessage is not null)
        {
            md.Append("**Message:** ").Append(Code(ExceptionMessage)).Append("\n\n");
        }

        if (TriggeringAction is not null)
        {
            md.Append("**Triggering action:** ").Append(Code(TriggeringAction)).Append("\n\n");
        }

        if (UserDescription is not null)
        {
            md.Append("## What the user said (user-provided, unverified)\n\n");
            // Escape turns every line break into a space, so a description of several lines stays
            // on this one quoted line.
            md.Append("> ").Append(Escape(UserDescription)).Append("\n\n");
        }

        // The switch below gives any kind other than Observed or Inferred the label
        // "User-provided", including values outside the enum.
        Section(md, "Findings", Findings.Select(f =>
        {
            var label = f.Kind switch
            {
                BelemetryIssueFindingKind.Observed => "Observed",
                BelemetryIssueFindingKind.Inferred => "Inferred",
                _ => "User-provided",
            };
            // Evidence is never null, because the record's init falls back to an empty list. The
            // ids are joined into a single code span, so ["e1","e2"] renders as " (events `e1,
            // e2`)", and a finding with no ids gets no suffix.
            var evidence = f.Evidence.Count > 0 ? " (events " + Code(string.Join(", ", f.Evidence)) + ")" : string.Empty;
            return "**" + label + ":** " + Escape(f.Text) + evidence;
        }));

        Section(md, "Navigation", Navigation.Select(FormatStep));
        // Components and trace ids each become one code span per item, while steps go through
        // FormatStep so each bullet also carries its time.
        Section(md, "Components", Components.Select(Code));
        Section(md, "Failed requests", FailedRequests.Select(FormatStep));
        Section(md, "JS interop failures", InteropFailures.Select(FormatStep));
        Section(md, "Circuit transitions", CircuitTransitions.Select(FormatStep));
        Section(md, "Traces", TraceIds.Select(Code));

        // Prerequisites and missing-evidence items are prose, so they are escaped rather than
        // code-spanned.
        Section(md, "Prerequisites", Prerequisites.Select(Escape));
        Section(md, "Missing evidence", MissingEvidence.Select(Escape));

        md.Append("_Generated by Bit.Belemetry. Observed facts come from recorded evidence; inferred ones are explanations that may be wrong._\n");

        return md.ToString();
    }

    /// <summary>
    /// The name goes in unescaped because every caller passes a fixed label. Only the value comes
    /// from data, and it is wrapped by Code.
    /// </summary>
    private static void Row(StringBuilder md, string name, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        md.Append("| ").Append(name).Append(" | ").Append(Code(value)).Append(" |\n");
    }

    /// <summary>
    /// Lines must already be formatted by the caller, because Section appends them unescaped. The
    /// sequence is enumerated only once, so lazy Select projections work here.
    /// </summary>
    private static void Section(StringBuilder md, string title, IEnumerable<string> lines)
    {
        var wrote = false;

        foreach (var line in lines)
        {
            // The heading is written only when the first line arrives, so an empty list leaves no
            // heading behind.
            if (!wrote)
            {
                md.Append("## ").Append(title).Append("\n\n");
                wrote = true;
            }

            md.Append("- ").Append(line).Append('\n');
        }

        if (wrote)
        {
            md.Append('\n');
        }
    }

    internal static string Code(string value)
    {
        // Backslash escapes have no effect inside a code span, so characters are replaced instead.
        // A backtick becomes an apostrophe so it cannot close the span early, "|" becomes "/" so
        // it cannot split a table row, and line breaks become spaces. For example, "a|b`c" becomes
        // "`a/b'c`". Angle brackets and "&" are left as they are.
        var clean = value.Replace('\r', ' ').Replace('\n', ' ').Replace('`', '\'').Replace('|', '/');
        return "`" + clean + "`";
    }

    internal static string FormatStep(BelemetryIssueStep step)
    {
        // Only the UTC time of day with milliseconds is kept, and the date is dropped. A step at
        // 14:03:07.250 with offset +02:00 renders as "12:03:07.250".
        var time = step.Time.ToUniversalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // Only null leaves the trace out, so an empty TraceId still appends " trace" with an empty
        // code span.
        return time + " " + Code(step.Text) + (step.TraceId is null ? string.Empty : " trace " + Code(step.TraceId));
    }

    /// <summary>
    /// Makes user-supplied text inert inside a markdown table cell, blockquote, or heading.
    ///
    /// <para>
    /// Without this a hostile or careless input can forge authority the reader is meant to apply: a newline
    /// in the user's description followed by "# Traces" inside the UserProvided blockquote reads as if Belemetry
    /// produced it, a "|" splits a table row and puts attacker text into the next column, and an image link
    /// makes a hosted version of the report fetch an external URL when opened. The report is machine-produced,
    /// so a line that is supposed to be a heading has to stay one.
    /// </para>
    /// </summary>
    internal static string Escape(string value)
    {
        // Escape reserves sixteen spare characters because escaping usually lengthens the text.
        // Each escaped marker adds one backslash and "&" grows to "&amp;".
        var sb = new StringBuilder(value.Length + 16);

        // Each UTF-16 unit is checked on its own. The halves of a surrogate pair match no case and
        // are copied unchanged, so characters outside the BMP survive.
        foreach (var c in value)
        {
            switch (c)
            {
                // Line breaks become spaces rather than being removed, so "\r\n" turns into two
                // spaces and the words on either side stay apart.
                case '\r':
                case '\n':
                    sb.Append(' ');
                    break;

                case '<':
                    sb.Append("&lt;");
                    break;

                case '>':
                    sb.Append("&gt;");
                    break;

                // Escape encodes "&" as well as the angle brackets so an existing entity such as
                // "&lt;" shows literally rather than decoding into markup.
                case '&':
                    sb.Append("&amp;");
                    break;

                // Backslash-escaping keeps a leading "#" from starting a heading and keeps "[", "!", "`" and
                // the other markers from forming a link, an image, emphasis, or an inline code span.
                case '!':
                case '#':
                case '(':
                case ')':
                case '*':
                case '[':
                case '\\':
                case ']':
                case '_':
                case '`':
                case '{':
                case '|':
                case '}':
                    sb.Append('\\').Append(c);
                    break;

                // Characters not listed above, including ".", "-" and "+", are copied as they are.
                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The caller owns the writer and must have it positioned where a value may go. This method
    /// writes exactly one object and does not flush.
    /// </summary>
    internal void WriteJson(Utf8JsonWriter json)
    {
        json.WriteStartObject();

        // FromJson accepts only version 1, so a change to this layout that breaks compatibility
        // needs a new number here and there.
        json.WriteNumber("schemaVersion", 1);
        json.WriteString("title", Title);
        json.WriteString("summary", Summary);
        BelemetryDiagnosticJson.WriteOptional(json, "captureId", CaptureId);
        // Utf8JsonWriter writes the DateTimeOffset in ISO 8601 form. Converting it to UTC first
        // gives the value a zero offset.
        json.WriteString("createdAt", CreatedAt.ToUniversalTime());
        BelemetryDiagnosticJson.WriteOptional(json, "trigger", Trigger);

        // The exception object is written even when every field is null, so readers always find an
        // "exception" object, which may be empty.
        json.WriteStartObject("exception");
        BelemetryDiagnosticJson.WriteOptional(json, "type", ExceptionType);
        BelemetryDiagnosticJson.WriteOptional(json, "message", ExceptionMessage);
        BelemetryDiagnosticJson.WriteOptional(json, "fingerprint", Fingerprint);
        BelemetryDiagnosticJson.WriteOptional(json, "origin", ExceptionOrigin);
        // The count is written only when it has a value, so a missing key means unknown, not zero.
        if (Occurrences is { } occurrences)
        {
            json.WriteNumber("occurrences", occurrences);
        }
        json.WriteEndObject();

        json.WriteStartObject("release");
        BelemetryDiagnosticJson.WriteOptional(json, "service", Service);
        // The Release property goes under the key "version", and FromJson reads "version" back
        // into Release, so both places must be renamed together.
        BelemetryDiagnosticJson.WriteOptional(json, "version", Release);
        BelemetryDiagnosticJson.WriteOptional(json, "environment", Environment);
        BelemetryDiagnosticJson.WriteOptional(json, "commit", Commit);
        BelemetryDiagnosticJson.WriteOptional(json, "runtime", Runtime);
        json.WriteEndObject();

        BelemetryDiagnosticJson.WriteOptional(json, "route", Route);
        BelemetryDiagnosticJson.WriteOptional(json, "triggeringAction", TriggeringAction);

        WriteSteps(json, "navigation", Navigation);
        WriteSteps(json, "failedRequests", FailedRequests);
        WriteSteps(json, "interopFailures", InteropFailures);
        WriteSteps(json, "circuitTransitions", CircuitTransitions);

        BelemetryDiagnosticJson.WriteStrings(json, "components", Components);
        BelemetryDiagnosticJson.WriteStrings(json, "traceIds", TraceIds);

        BelemetryDiagnosticJson.WriteStrings(json, "prerequisites", Prerequisites);
        BelemetryDiagnosticJson.WriteStrings(json, "missingEvidence", MissingEvidence);

        json.WriteStartArray("findings");
        foreach (var finding in Findings)
        {
            json.WriteStartObject();
            // These lowercase names must match the switch in FromJson. Any unnamed kind is written
            // as "user-provided" and comes back as UserProvided.
            json.WriteString("kind", finding.Kind switch
            {
                BelemetryIssueFindingKind.Observed => "observed",
                BelemetryIssueFindingKind.Inferred => "inferred",
                _ => "user-provided",
            });
            json.WriteString("text", finding.Text);
            BelemetryDiagnosticJson.WriteStrings(json, "evidence", finding.Evidence);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        BelemetryDiagnosticJson.WriteOptional(json, "userDescription", UserDescription);

        json.WriteEndObject();
    }

    /// <summary>
    /// Every step list is written as an array, even when empty. The trace id and evidence are
    /// written only when present and are read back by ReadSteps as strings.
    /// </summary>
    private static void WriteSteps(Utf8JsonWriter json, string name, IReadOnlyList<BelemetryIssueStep> steps)
    {
        json.WriteStartArray(name);
        foreach (var step in steps)
        {
            json.WriteStartObject();
            json.WriteString("time", step.Time.ToUniversalTime());
            json.WriteString("text", step.Text);
            BelemetryDiagnosticJson.WriteOptional(json, "traceId", step.TraceId);
            BelemetryDiagnosticJson.WriteOptional(json, "evidence", step.Evidence);
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    /// <summary>Reads what <see cref="WriteJson" /> wrote. Returns <see langword="null" /> for anything else.</summary>
    public static BelemetryIssueReport? FromJson(JsonElement json)
    {
        // The input is rejected unless it is an object whose schemaVersion, as read by Int, equals
        // 1, so other versions and other JSON shapes give null rather than a partial report.
        if (json.ValueKind != JsonValueKind.Object || BelemetryDiagnosticJson.Int(json, "schemaVersion") != 1)
        {
            return null;
        }

        // If the exception or release value is missing or is not an object, a default element is
        // used, so the field readers below are never given a value of the wrong type.
        var exception = json.TryGetProperty("exception", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
        var release = json.TryGetProperty("release", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;

        // Missing strings stay null except Title, Summary and finding text, which fall back to
        // empty to keep their non-null contract, and a missing CreatedAt becomes the default
        // value. For findings, Take(10000) comes before the object filter, so the cap counts every
        // array entry. An array of 10000 strings followed by one object yields no findings.
        return new BelemetryIssueReport
        {
            Title = BelemetryDiagnosticJson.String(json, "title") ?? string.Empty,
            Summary = BelemetryDiagnosticJson.String(json, "summary") ?? string.Empty,
            CaptureId = BelemetryDiagnosticJson.String(json, "captureId"),
            CreatedAt = BelemetryDiagnosticJson.Time(json, "createdAt") ?? default,
            Trigger = BelemetryDiagnosticJson.String(json, "trigger"),

            ExceptionType = BelemetryDiagnosticJson.String(exception, "type"),
            ExceptionMessage = BelemetryDiagnosticJson.String(exception, "message"),
            Fingerprint = BelemetryDiagnosticJson.String(exception, "fingerprint"),
            ExceptionOrigin = BelemetryDiagnosticJson.String(exception, "origin"),
            Occurrences = BelemetryDiagnosticJson.Int(exception, "occurrences"),

            Service = BelemetryDiagnosticJson.String(release, "service"),
            Release = BelemetryDiagnosticJson.String(release, "version"),
            Environment = BelemetryDiagnosticJson.String(release, "environment"),
            Commit = BelemetryDiagnosticJson.String(release, "commit"),
            Runtime = BelemetryDiagnosticJson.String(release, "runtime"),

            Route = BelemetryDiagnosticJson.String(json, "route"),
            TriggeringAction = BelemetryDiagnosticJson.String(json, "triggeringAction"),

            Navigation = ReadSteps(json, "navigation"),
            FailedRequests = ReadSteps(json, "failedRequests"),
            InteropFailures = ReadSteps(json, "interopFailures"),
            CircuitTransitions = ReadSteps(json, "circuitTransitions"),

            Components = BelemetryDiagnosticJson.Strings(json, "components"),
            TraceIds = BelemetryDiagnosticJson.Strings(json, "traceIds"),

            Prerequisites = BelemetryDiagnosticJson.Strings(json, "prerequisites"),
            MissingEvidence = BelemetryDiagnosticJson.Strings(json, "missingEvidence"),

            Findings = json.TryGetProperty("findings", out var findings) && findings.ValueKind == JsonValueKind.Array
                ? findings.EnumerateArray().Take(10000).Where(f => f.ValueKind == JsonValueKind.Object).Select(f => new BelemetryIssueFinding(
                    BelemetryDiagnosticJson.String(f, "kind") switch
                    {
                        "observed" => BelemetryIssueFindingKind.Observed,
                        "inferred" => BelemetryIssueFindingKind.Inferred,
                        _ => BelemetryIssueFindingKind.UserProvided,
                    },
                    BelemetryDiagnosticJson.String(f, "text") ?? string.Empty,
                    BelemetryDiagnosticJson.Strings(f, "evidence"))).ToList()
                : new List<BelemetryIssueFinding>(),

            UserDescription = BelemetryDiagnosticJson.String(json, "userDescription"),
        };
    }

    /// <summary>
    /// A missing or non-array property gives an empty list, and steps use the same entry-counting
    /// cap as findings. A step with no time gets the default value and one with no text gets an
    /// empty string, so Escape and Code never receive null.
    /// </summary>
    private static List<BelemetryIssueStep> ReadSteps(JsonElement json, string name)
    {
        if (!json.TryGetProperty(name, out var steps) || steps.ValueKind != JsonValueKind.Array)
        {
            return new List<BelemetryIssueStep>();
        }

        return steps.EnumerateArray()
            .Take(10000)
            .Where(s => s.ValueKind == JsonValueKind.Object)
            .Select(s => new BelemetryIssueStep(
                BelemetryDiagnosticJson.Time(s, "time") ?? default,
                BelemetryDiagnosticJson.String(s, "text") ?? string.Empty,
                BelemetryDiagnosticJson.String(s, "traceId"),
                BelemetryDiagnosticJson.String(s, "evidence")))
            .ToList();
    }
}
