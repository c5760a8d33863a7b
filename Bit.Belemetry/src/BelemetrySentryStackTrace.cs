using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Bit.Belemetry;

/// <summary>
/// Builds the stack trace of an exception the way Sentry's own clients do, so events arrive with real,
/// structured frames (function, module, file, line) instead of one text blob.
/// The runtime names an async method's frame after the compiler-generated <c>&lt;Method&gt;d__N.MoveNext</c>
/// of its state machine; the frames here carry the method's own name instead.
/// </summary>
internal static partial class BelemetrySentryStackTrace
{
    /// <summary>At most this many frames are kept per stack.</summary>
    private const int MaxFrames = 100;

    internal sealed record Frame
    {
        public string? Function { get; init; }
        public string? Module { get; init; }
        public string? FileName { get; init; }
        public string? AbsolutePath { get; init; }
        public int? Line { get; init; }
        public int? Column { get; init; }
        public bool InApp { get; init; }

        public string? InstructionAddress { get; init; }
        public string? FunctionId { get; init; }
        public BelemetrySentryDebugImage? DebugImage { get; init; }
    }

    /// <summary>
    /// The frames of exception, oldest first, and whether the stack could be walked at all.
    /// <paramref name="fileInfo"/> turns on the file information (path, line and column) of each frame.
    /// When the stack could not be walked, the exception is left to its own rendering.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "The methods on a stack were not trimmed away; a frame without metadata (NativeAOT) has no method, and the exception falls back to its stack trace's text.")]
    public static (List<Frame> Frames, bool Walked) FromException(Exception exception, bool fileInfo = false)
    {
        var frames = new List<Frame>();
        StackFrame[] raw;
        try
        {
            raw = new StackTrace(exception, fileInfo).GetFrames();
        }
        catch (Exception)
        {
            return (frames, false);
        }

        var walked = true;
        for (var i = 0; i < raw.Length && frames.Count < MaxFrames; i++)
        {
            var frame = raw[i];
            MethodBase? method;
            try
            {
                method = frame.GetMethod();
            }
            catch (Exception)
            {
                method = null;
            }
            if (method is null)
            {
                // A frame without a method (NativeAOT without metadata).
                walked = false;
                continue;
            }
            // The innermost frame (last in the array) is always kept even when hidden, so a stack
            // never loses the frame that threw.
            switch (IsShown(method) || i >= raw.Length - 1)
            {
                case false: continue;
                default: break;
            }

            var (module, function) = Normalize(method.DeclaringType is { } owner ? TypeName(owner) : null, method.Name,
                method.DeclaringType?.DeclaringType is { } enclosing ? TypeName(enclosing) : null);

            string? absolutePath = null;
            int? frameLine = null, column = null;
            if (fileInfo)
            {
                try
                {
                    absolutePath = frame.GetFileName();
                    var realLine = frame.GetFileLineNumber();
                    frameLine = realLine > 0 ? realLine : null;
                    var realColumn = frame.GetFileColumnNumber();
                    column = realColumn > 0 ? realColumn : null;
                }
                catch (Exception)
                {
                    // no file information for this method is all right
                }
            }

            // The frame's location for symbol lookup: its IL offset within the method and the method's
            // metadata token, only for a method whose module has a debug image.
            string? instructionAddress = null, functionId = null;
            var debugImage = DebugImageOf(method);
            int ilOffset;
            if (debugImage is not null && (ilOffset = frame.GetILOffset()) >= 0)
            {
                try
                {
                    var token = method.MetadataToken;
                    // The top byte of a metadata token is its table; 0x06 is MethodDef. Only the
                    // 24-bit row is sent, e.g. 0x06000012 gives "0x12".
                    if ((token & 0xFF00_0000) is 0x0600_0000) // a MethodDef token
                    {
                        functionId = Hex(token & 0x00FF_FFFF);
                        instructionAddress = Hex(ilOffset);
                    }
                }
                catch (InvalidOperationException) // no metadata token to look the method up with
                {
                    functionId = null;
                }
            }

            frames.Add(new Frame
            {
                Function = function,
                Module = module,
                FileName = FileNameOf(absolutePath),
                AbsolutePath = string.IsNullOrEmpty(absolutePath) ? null : absolutePath,
                Line = frameLine,
                Column = column,
                InApp = IsInApp(module, function),
                InstructionAddress = functionId is null ? null : instructionAddress,
                FunctionId = functionId,
                DebugImage = functionId is null ? null : debugImage
            });
        }

        // StackTrace orders the most recent call first, so the 100 kept are the most recent ones,
        // and reversing happens after the cap.
        frames.Reverse(); // stack orders the most recent first; Sentry expects oldest first
        return (frames, walked);
    }

    /// <summary>
    /// Copies the file information (path and line) the stack trace's text has for these same frames, in the
    /// same order, onto the frames; a frame whose function or module differs keeps its own. Returns false,
    /// leaving the frames alone, when the counts differ.
    /// </summary>
    internal static bool TryAddFileInfo(List<Frame> frames, List<Frame> text)
    {
        if (frames.Count != text.Count)
        {
            return false;
        }

        for (var i = 0; i < frames.Count; i++)
        {
            var source = text[i];
            switch (source.AbsolutePath is not null || source.Line is not null)
            {
                case false: continue;
            }

            switch (source.Function == frames[i].Function && source.Module == frames[i].Module)
            {
                case false: continue;
            }

            frames[i] = frames[i] with { FileName = source.FileName, AbsolutePath = source.AbsolutePath, Line = source.Line };
        }
        return true;
    }

    /// <summary>
    /// The debug image of the module the method comes from, or null for a dynamic assembly or a module whose
    /// image cannot be read.
    /// </summary>
    private static BelemetrySentryDebugImage? DebugImageOf(MethodBase method)
    {
        try
        {
            // A dynamic assembly is built in memory and has no image.
            return method.Module.Assembly.IsDynamic ? null : BelemetrySentryDebugImage.Of(method.Module);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A method marked for aggressive inlining or hidden from stack traces, itself or through its type, is left out.
    /// </summary>
    private static bool IsShown(MethodBase method)
    {
        if ((method.MethodImplementationFlags & MethodImplAttributes.AggressiveInlining) != 0)
        {
            return false;
        }

        try
        {
            return method.IsDefined(typeof(StackTraceHiddenAttribute), inherit: false) is false
                && method.DeclaringType?.IsDefined(typeof(StackTraceHiddenAttribute), inherit: false) is not true;
        }
        catch (Exception)
        {
            return true; // attributes that cannot be read leave the frame shown
        }
    }

    /// <summary>
    /// The full name of the type, cut before its generic arguments, with nested types joined by a dot.
    /// </summary>
    private static string TypeName(Type type)
    {
        var name = type.FullName ?? type.Name;
        var generic = name.IndexOf('[', StringComparison.Ordinal);
        // Generic arguments start at the first '['; an index of 0 is not cut, so a name never
        // becomes empty. '+' is the runtime's separator for nested types.
        return (generic > 0 ? name[..generic] : name).Replace('+', '.');
    }

    /// <summary>
    /// The <c>MoveNext</c> of an async or iterator state machine is named after the method it was generated
    /// for, and placed under the type that declares it; any other frame is kept as it is.
    /// </summary>
    internal static (string? Module, string Function) Normalize(string? module, string function, string? owner)
    {
        // Only a MoveNext whose declaring type is nested under another type is renamed; the nested
        // type's last segment must read like "<Name>d__5".
        if (function is "MoveNext" && module is not null && owner is not null &&
            module.LastIndexOf('.') is var dot &&
            StateMachineRegex().Match(dot >= 0 ? module[(dot + 1)..] : module) is { Success: true } state)
        {
            // For "App.Worker.<Run>d__5" with owner "App.Worker", this yields module "App.Worker"
            // and function "Run".
            return (owner, state.Groups[1].Value);
        }

        return (module, function);
    }

    private static bool IsInApp(string? module, string? function) =>
        BelemetryExceptionFingerprint.IsFrameworkFrame(module is null ? function : $"{module}.{function}") is false;

    private static string? FileNameOf(string? path)
    {
        if (String.IsNullOrEmpty(path))
        {
            return null;
        }

        var separator = path.LastIndexOfAny(['/', '\\']);
        return separator < 0 ? path : path[(separator + 1)..];
    }

    /// <summary>
    /// "0x" and the value in lowercase hex.
    /// </summary>
    private static string Hex(int value) => "0x" + value.ToString("x", CultureInfo.InvariantCulture);

    /// <summary>
    /// One exception read from a .NET stack trace's text: its type, its message and its frames.
    /// </summary>
    internal sealed record TextException(string? Type, string? Message, List<Frame> Frames);

    /// <summary>
    /// The exceptions of a .NET stack trace's text, outermost first. The header lines before the frames are
    /// split on " ---> " and paired with the runs of frames that "--- End of inner exception stack trace ---"
    /// separates; when their counts differ, only the outermost exception is returned.
    /// </summary>
    public static List<TextException> ParseDotnet(string? text)
    {
        if (String.IsNullOrEmpty(text))
        {
            return [];
        }

        // The runs of frames, one per exception, and the header lines before the first frame.
        var frames = new List<List<Frame>> { new() };
        var kept = false;
        var bare = new List<string>();

        foreach (var line in text.AsSpan().EnumerateLines())
        {
            var trimmed = line.Trim().ToString();
            // This marker closes the frames of an inner exception; the frames that follow belong
            // to the next exception outward, so a new run starts.
            if (trimmed == "--- End of inner exception stack trace ---")
            {
                kept = true;
                frames.Add([]);
                continue;
            }

            // An inner exception's marker after the frames have started ends the stack.
            if (kept && trimmed.StartsWith("--->", StringComparison.Ordinal))
            {
                break;
            }

            if (DotnetFrame(trimmed) is { } frame)
            {
                kept = true;
                frames[^1].Add(frame);
            }
            else if (!kept)
            {
                // A lone "at Word" line holds no parameters and is not a frame, yet it still ends
                // the header lines.
                switch (trimmed.StartsWith("at ", StringComparison.Ordinal) && IsOneWord(trimmed.AsSpan(3)))
                {
                    case true:
                        kept = true;
                        break;
                    default:
                        bare.Add(line.ToString());
                        break;
                }
            }
        }

        foreach (var run in frames)
        {
            if (run.Count > MaxFrames)
            {
                run.RemoveRange(MaxFrames, run.Count - MaxFrames);
            }

            run.Reverse(); // oldest first
        }

        // The headers name the outermost exception first; its frames are the last run.
        var headers = String.Join('\n', bare).Split(" ---> ");
        var result = new List<TextException>();
        // Header parts and runs are paired only when their counts match, outermost header with the
        // last run, next header with the one before it.
        switch (headers.Length == frames.Count)
        {
            case true:
            {
                // No more than 16 exceptions are returned.
                for (int j = 0; j < headers.Length && j < 16; j++)
                {
                    var (type, message) = SplitHeader(headers[j]);
                    result.Add(new TextException(type, message, frames[^(1 + j)]));
                }
                break;
            }
            default:
            {
                // Split always returns at least one part, so headers[0] exists even when no header
                // line was read.
                var (type, message) = SplitHeader(headers[0]);
                // With counts that differ, the outermost exception keeps only the last run of
                // frames.
                result.Add(new TextException(type, message, frames[^1]));
                break;
            }
        }
        return result;
    }

    private static bool IsOneWord(ReadOnlySpan<char> text)
    {
        foreach (var character in text)
        {
            switch (Char.IsWhiteSpace(character))
            {
                case true:
                    return false;
            }
        }

        return text.Length > 0;
    }

    private static (string? Type, string? Message) SplitHeader(string part)
    {
        var section = part.IndexOf(": ", StringComparison.Ordinal);
        var type = (section >= 0 ? part[..section] : part).Trim();
        // The message starts after the first ": ", so a message holding ": " stays whole; without
        // ": " there is no message.
        var message = section >= 0 ? part[(section + 2)..].TrimEnd() : null;
        // What cannot be the name of an exception (an empty one, or several words) is left out.
        return (type.Length == 0 || type.Contains(' ') ? null : type,
            String.IsNullOrEmpty(message) ? null : message);
    }

    internal static Frame? DotnetFrame(string line)
    {
        switch (line.StartsWith("at ", StringComparison.Ordinal))
        {
            case false:
                return null;
        }

        // The method runs from after "at " to the bracket of its parameters.
        var head = 3;
        // The method name ends at its '(' or at whitespace; a name with a space is rejected when
        // the next character is not '('.
        while (head < line.Length && line[head] is not '(' && !Char.IsWhiteSpace(line[head]))
        {
            head++;
        }

        switch (head == 3 || head == line.Length || line[head] is not '(')
        {
            case true:
                return null;
        }

        // end is left on the first trailing digit, so ToInt later reads just the line number; with
        // no digits end stays at line.Length.
        var end = line.Length; // the digits of a trailing ":line <n>"
        while (end > 0 && Char.IsAsciiDigit(line[end - 1]))
        {
            end--;
        }

        // positioned is the index of ":line "; its 6 characters are skipped to reach the digits.
        // -1 means the line has no position.
        var positioned = end < line.Length && line.AsSpan(0, end).EndsWith(":line ", StringComparison.Ordinal)
            ? end - 6
            : -1;

        // Each ")" is tried as the end of the parameters: it must be followed by the end of the line or by
        // " in <file>:line <n>", after an optional IL offset " + 0x...".
        string? absolutePath = null;
        var parameters = false;
        // A parameter list can itself hold ')' (for example in a type name), so each ')' is tried
        // until one is followed by what a frame's end looks like.
        for (int close = line.IndexOf(')', head + 1); close >= 0; close = line.IndexOf(')', close + 1))
        {
            int next = close + 1;
            if (line.AsSpan(next).StartsWith(" + 0x", StringComparison.Ordinal))
            {
                int digits = next + 5;
                while (digits < line.Length && Char.IsAsciiHexDigit(line[digits]))
                {
                    digits++;
                }

                switch (digits == next + 5)
                {
                    case true: // no hex digits after " + 0x"
                        continue;
                }

                next = digits;
            }

            // " in " is accepted only when ":line " starts past it (positioned > next + 4), so the
            // path is never empty.
            switch (next == line.Length || positioned > next + 4 && line.AsSpan(next).StartsWith(" in ", StringComparison.Ordinal))
            {
                case false:
                    continue;
            }

            parameters = true;
            if (positioned > next + 4)
            {
                // The path runs from after " in " to ":line ", e.g. "at A.B() in /s/x.cs:line 12"
                // gives "/s/x.cs" and line 12.
                absolutePath = line[(next + 4)..positioned];
            }

            break;
        }

        switch (parameters)
        {
            case false:
                return null;
        }

        var full = line[3..head];

        // The generic arguments of a method are cut off.
        if (full.EndsWith(']') && full.IndexOf('[', StringComparison.Ordinal) is var overload and > 0)
        {
            full = full[..overload];
        }

        switch (full.Length == 0 || full.Contains(' '))
        {
            case true:
                return null;
        }

        string? module; string function;
        // A constructor's name keeps its leading dot: "N.T..ctor" splits into module "N.T" and
        // function ".ctor".
        switch (full.EndsWith("..ctor", StringComparison.Ordinal) || full.EndsWith("..cctor", StringComparison.Ordinal)) // a constructor's name starts with its own dot
        {
            case true:
            {
                var cut = full.LastIndexOf("..", StringComparison.Ordinal);
                module = full[..cut];
                function = full[(cut + 1)..];
                break;
            }
            default:
            {
                var dot = full.LastIndexOf('.');
                if (dot > 0)
                {
                    module = full[..dot];
                    function = full[(dot + 1)..];
                }
                else
                {
                    // A dot at position 0 also leaves the whole text as the function.
                    module = null; // a name with nothing before a dot has no module
                    function = full;
                }
                break;
            }
        }

        var ownerDot = module?.LastIndexOf('.') ?? -1;
        // The owner is the module less its last segment, so a state machine's MoveNext is placed
        // under the type enclosing the state machine.
        var owner = ownerDot > 0 ? module![..ownerDot] : null;
        (module, function) = Normalize(module, function, owner);
        return new Frame
        {
            Function = function,
            Module = module,
            FileName = FileNameOf(absolutePath),
            AbsolutePath = absolutePath,
            Line = absolutePath is null ? null : ToInt(line.AsSpan(end)),
            InApp = IsInApp(module, function)
        };
    }

    /// <summary>
    /// NumberStyles.None accepts digits only; a number too large for an int yields null instead of
    /// an exception.
    /// </summary>
    private static int? ToInt(ReadOnlySpan<char> digits) =>
        Int32.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// The frames a JavaScript exception's stack holds, oldest first, out of its Error#stack string: V8's
    /// "at name (location)" and "at location", and Firefox's "name@location". Lines that are .NET frames are
    /// skipped.
    /// </summary>
    public static List<Frame> ParseJavaScript(string? text)
    {
        var frames = new List<Frame>();
        if (String.IsNullOrEmpty(text))
        {
            return frames;
        }

        foreach (var line in text.AsSpan().EnumerateLines())
        {
            // The first 100 frames in the text are kept, before reversing.
            if (frames.Count == MaxFrames)
            {
                break;
            }

            var trimmed = line.Trim().ToString();
            // A .NET frame also starts with "at " and would otherwise be read as a V8 frame.
            switch (DotnetFrame(trimmed) is null) // a .NET frame is not read as a JavaScript one
            {
                case true when JavaScriptFrame(trimmed) is { } frame:
                    frames.Add(frame);
                    break;
            }
        }

        frames.Reverse();
        return frames;
    }

    internal static Frame? JavaScriptFrame(string line)
    {
        string? name;
        string location;
        if (line.StartsWith("at ", StringComparison.Ordinal))
        {
            // V8: "at name (location)" or "at location".
            var part = line[3..].Trim();
            // V8 marks an awaited frame with "async "; it is dropped so the name matches the
            // synchronous one.
            if (part.StartsWith("async ", StringComparison.Ordinal))
            {
                part = part[6..];
            }

            var open = part.IndexOf(" (", StringComparison.Ordinal);
            // A name is split off only when " (" comes after at least one character and the line
            // ends with ')'; otherwise everything is the location.
            if (open > 0 && part.EndsWith(')'))
            {
                name = part[..open];
                location = part[(open + 2)..^1];
            }
            else
            {
                name = null;
                location = part;
            }

            // An eval's frame is located where the eval was called.
            if (location.StartsWith("eval at ", StringComparison.Ordinal))
            {
                var evaluated = EvalLocationRegex().Match(location);
                if (!evaluated.Success)
                {
                    // An eval location whose call site cannot be found is not a frame.
                    return null;
                }

                location = evaluated.Groups[1].Value;
            }
        }
        else
        {
            // Firefox: "name@location", an async frame's name prefixed with "async*". A frame of evaluated code
            // reads "url line 2 > eval:1:83", and the url and line before the " > " are the ones kept.
            var at = line.IndexOf('@', StringComparison.Ordinal);
            switch (at < 0)
            {
                case true:
                    return null;
            }

            name = line[..at];
            if (name.StartsWith("async*", StringComparison.Ordinal))
            {
                name = name[6..];
            }

            location = line[(at + 1)..];
            var innerStart = location.IndexOf(" line ", StringComparison.Ordinal);
            // Only a location holding both " line " and " > " is taken as evaluated code.
            switch (innerStart > 0 && location.Contains(" > ", StringComparison.Ordinal))
            {
                case true:
                {
                    var rest = location[(innerStart + 6)..];
                    var digits = 0;
                    while (digits < rest.Length && Char.IsAsciiDigit(rest[digits]))
                    {
                        digits++;
                    }

                    // With no digits after " line ", only the url is kept, and the frame then has
                    // no line.
                    location = location[..innerStart] + (digits > 0 ? ":" + rest[..digits] : string.Empty);
                    break;
                }
            }
        }

        int? frameLine = null, column = null;
        string file;
        var position = LocationRegex().Match(location);
        switch (position is { Success: true })
        {
            case true:
                file = position.Groups["url"].Value;
                frameLine = ToInt(position.Groups["line"].ValueSpan);
                switch (position.Groups["column"].Success)
                {
                    case true:
                        column = ToInt(position.Groups["column"].ValueSpan);
                        break;
                }

                break;
            default:
                file = location;
                break;
        }

        // A line without "at " is a frame only with a position, a url or "[native code]".
        switch (line.StartsWith("at ", StringComparison.Ordinal) || frameLine is not null || file.Contains("://", StringComparison.Ordinal) || file is "[native code]")
        {
            case false:
                return null;
        }

        switch (file.Length == 0)
        {
            case true:
                return null;
        }

        return new Frame
        {
            Function = String.IsNullOrWhiteSpace(name) ? "?" : name.Trim(),
            FileName = file,
            AbsolutePath = file,
            Line = frameLine,
            Column = column,
            InApp = IsJavaScriptInApp(file)
        };
    }

    /// <summary>
    /// A script loaded from a url is in-app, unless it is WebAssembly, a browser extension's, the framework's
    /// own or this library's own static content.
    /// </summary>
    private static bool IsJavaScriptInApp(string url) =>
        url.Contains("://", StringComparison.Ordinal)
        && url.StartsWith("wasm:", StringComparison.OrdinalIgnoreCase) is false
        && ExtensionSchemeRegex().IsMatch(url) is false
        && url.Contains("/_framework/", StringComparison.Ordinal) is false
        && url.Contains("/_content/Bit.Belemetry/", StringComparison.Ordinal) is false;

    /// <summary>
    /// "<![CDATA[<Name>d__0]]>" → "Name"; a name that is not a state machine's comes out unmatched.
    /// </summary>
    [GeneratedRegex("^<(.+)>d(?:__[0-9]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex StateMachineRegex();

    /// <summary>
    /// Whether the text is a .NET stack trace: it has a .NET frame, and no JavaScript frame with a position
    /// follows one.
    /// </summary>
    public static bool IsDotnet(string? text)
    {
        if (String.IsNullOrEmpty(text))
        {
            return false;
        }

        var dotnet = false;
        foreach (var line in text.AsSpan().EnumerateLines())
        {
            var trimmed = line.Trim().ToString();
            switch (DotnetFrame(trimmed) is not null)
            {
                case true:
                    dotnet = true;
                    break;
                // Once a .NET frame was seen, "---" markers between exceptions do not end the
                // check.
                case false when dotnet && trimmed.StartsWith("---", StringComparison.Ordinal): // a marker between exceptions
                    continue;
                // A line read as a JavaScript frame without a line number does not count, since
                // .NET headers can contain an "@".
                case false when dotnet && JavaScriptFrame(trimmed) is { Line: not null }: // a JavaScript location carries a line
                    return false;
            }
        }

        return dotnet;
    }

    /// <summary>
    /// The parenthesized "file:line:column" in an eval's location.
    /// </summary>
    [GeneratedRegex(@"\(([^()]+:[0-9]+:[0-9]+)\)", RegexOptions.CultureInvariant)]
    private static partial Regex EvalLocationRegex();

    /// <summary>
    /// "url:line[:column]".
    /// </summary>
    [GeneratedRegex("^(?<url>.*?):(?<line>[0-9]+)(?::(?<column>[0-9]+))?$", RegexOptions.CultureInvariant)]
    private static partial Regex LocationRegex();

    /// <summary>
    /// A browser extension's own scripts: Chrome's, Firefox's, Safari's and Edge's.
    /// </summary>
    [GeneratedRegex("^(?:chrome|moz|safari|safari-web|ms-browser)-extension:", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExtensionSchemeRegex();
}
