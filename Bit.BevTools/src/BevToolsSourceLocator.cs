using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Bit.BevTools;

/// <summary>
/// Finds where a piece of the app is written, from its portable PDB.
/// </summary>
internal static partial class BevToolsSourceLocator
{
    /// <summary>
    /// Mark the assemblies of the updated types (all loaded assemblies, when none are named) as edited,
    /// so locations found in them may have moved.
    /// </summary>
    internal static void ClearCache(Type[]? updatedTypes)
    {
        // Null means the edit did not say which types changed, so every loaded assembly is marked.
        var assemblies = updatedTypes is null
            ? AppDomain.CurrentDomain.GetAssemblies()
            : updatedTypes.Select(t => t.Assembly).Distinct();

        foreach (var assembly in assemblies)
        {
            // The value is unused; the dictionary serves as a set, and marking the same assembly
            // twice is harmless.
            Edited.TryAdd(assembly, 0);
        }
    }

    /// <summary>
    /// Whether the browser still needs symbols for this assembly before it can answer.
    /// </summary>
    /// <remarks>
    /// True only in the browser, for an assembly with no file to read the symbols from, whose
    /// symbols are neither loaded nor already refused.
    /// </remarks>
    public static bool NeedsDownload(Assembly assembly)
    {
        // Only the browser downloads symbols; an assembly with a file reads them from disk, and a
        // dynamic one has none to fetch.
        if (!OperatingSystem.IsBrowser() || !string.IsNullOrEmpty(SafeLocation(assembly)) || assembly.IsDynamic)
        {
            return false;
        }

        // A refused download is remembered by name, so it is not asked for again.
        return !Loaded.TryGetValue(assembly, out _) && !Unavailable.ContainsKey(assembly.FullName ?? "");
    }

    /// <summary>
    /// Why this assembly has no symbols, once a download has been refused.
    /// </summary>
    public static string? WhyUnavailable(Assembly assembly) =>
        Unavailable.TryGetValue(assembly.FullName ?? "", out var why) ? why : null;

    /// <summary>
    /// Lend an assembly its symbols, which the browser fetched because this one has no file.
    /// </summary>
    public static void Provide(Assembly assembly, byte[]? pdb)
    {
        lock (Lock)
        {
            // Symbols already present win; a second download for the same assembly is ignored.
            if (Loaded.TryGetValue(assembly, out _))
            {
                return;
            }

            if (pdb is null || pdb.Length is 0)
            {
                Unavailable[assembly.FullName ?? ""] =
                    $"The app serves no symbols (PDB) for {assembly.GetName().Name}: a Release build, or one published without them.";
                return;
            }

            try
            {
                // The reader built by Symbols keeps the provider alive for the life of the
                // assembly, as the table holds it weakly by assembly.
                Loaded.Add(assembly, new Symbols(MetadataReaderProvider.FromPortablePdbImage(System.Collections.Immutable.ImmutableArray.Create(pdb))));
            }
            catch (Exception ex)
            {
                Unavailable[assembly.FullName ?? ""] = $"The symbols of {assembly.GetName().Name} could not be read: {ex.GetType().Name}.";
            }
        }
    }

    public static BevToolsSourceLocation? Of(MethodBase method, string? editorUrlTemplate)
    {
        var symbols = SymbolsOf(method.Module.Assembly);
        if (symbols is null)
        {
            return null;
        }

        // An async or iterator method's body lives in its generated state machine, whose MoveNext
        // carries the sequence points.
        var source = StateMachineBody(method) ?? method;
        if (FirstPoint(symbols.Reader, source) is not var (path, line, column))
        {
            return null;
        }

        return Location((path, line, column), editorUrlTemplate) with
        {
            MayHaveMoved = Edited.ContainsKey(method.Module.Assembly),
        };
    }

    /// <summary>
    /// Where, within a method, an IL offset lies.
    /// </summary>
    public static BevToolsSourceLocation? At(MethodBase method, int ilOffset, string? editorUrlTemplate)
    {
        if (ilOffset < 0 || SymbolsOf(method.Module.Assembly) is not { } symbols)
        {
            return null;
        }

        try
        {
            // The offset may fall between sequence points; the last one at or before it is taken.
            var reader = symbols.Reader;
            // The low three bytes of a metadata token are the row number; the top byte is the
            // table. A token of 0x06000012 gives MethodDef row 0x12, the handle the PDB is keyed
            // by.
            var handle = MetadataTokens.MethodDefinitionHandle(method.MetadataToken & 0x00FFFFFF);
            var debug = reader.GetMethodDebugInformation(handle.ToDebugInformationHandle());

            (string Path, int Line, int Column)? point = null;
            foreach (var sequence in debug.GetSequencePoints())
            {
                // Sequence points come in ascending offset order, so nothing later can lie at or
                // before the offset.
                if (sequence.Offset > ilOffset)
                {
                    break;
                }

                // A hidden point is skipped and the previous visible one stays the answer.
                if (sequence.IsHidden || sequence.Document.IsNil)
                {
                    continue;
                }

                point = (reader.GetString(reader.GetDocument(sequence.Document).Name), sequence.StartLine, sequence.StartColumn);
            }

            return point is var (path, line, column)
                ? Location((path, line, column), editorUrlTemplate) with
                  {
                      MayHaveMoved = Edited.ContainsKey(method.Module.Assembly),
                  }
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Where in the app a type (a component, or a handler's class) is written, one location per
    /// source file its methods and constructors have symbols in.
    /// </summary>
    /// <remarks>
    /// Each file gets the earliest line found in it. A member the compiler writes itself carries no
    /// sequence points, and is passed over.<br/>
    /// <br/>
    /// .razor files come first, then the rest by path; at most four are returned.
    /// </remarks>
    public static IReadOnlyList<BevToolsSourceLocation> Of(Type type, string? editorUrlTemplate)
    {
        if (SymbolsOf(type.Assembly) is not { } symbols)
        {
            return [];
        }

        // The same class can be partly declared in a .razor file and partly in a .cs one, and then
        // their line numbers must not be mixed.
        Dictionary<string, (int Line, int Column)> files = new(StringComparer.OrdinalIgnoreCase);
        foreach (var member in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Concat<MethodBase>(type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
        {
            // Keep the earliest line seen in each file.
            if (FirstPoint(symbols.Reader, StateMachineBody(member) ?? member) is var (path, line, column)
                && (!files.TryGetValue(path, out var first) || line < first.Line))
            {
                // A file is first added at its first member, then moved only to an earlier line.
                files[path] = (line, column);
            }
        }

        // Sorting comes before Take, so the four kept are always the .razor files first.
        return files
            .OrderBy(p => IsRazor(p.Key) ? 0 : 1)
            .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Take(4)
            // A .razor file is opened at its first line: its sequence points are those of the class it compiles to.
            .Select(p => Location(
                    IsRazor(p.Key) ? (p.Key, 1, 1) : (p.Key, p.Value.Line, p.Value.Column), editorUrlTemplate)
                with
                {
                    // Every location takes the same mark, since all are in the one assembly.
                    MayHaveMoved = Edited.ContainsKey(type.Assembly),
                })
            .ToArray();
    }

    private static bool IsRazor(string path) => path.EndsWith(".razor", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns a template into a usable URL, or null when there is none to use.
    /// </summary>
    /// <remarks>
    /// Null when no template was given. The path is encoded segment by segment, not wholesale, so the
    /// separators (and a drive letter's colon) survive. The result must start with a scheme, and not
    /// one that runs script (javascript, data, vbscript), so a link to a file never becomes one to
    /// run something.
    /// </remarks>
    public static string? EditorUrl(string? template, string path, int line, int column)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return null;
        }

        // Backslashes become slashes first, so a Windows path and a Unix one are escaped alike.
        // "C:\src\a b.razor" becomes "C:/src/a%20b.razor"; only the colon is put back, so other
        // reserved characters stay escaped.
        var escaped = string.Join("/", path.Replace('\\', '/').Split('/').Select(segment =>
            Uri.EscapeDataString(segment).Replace("%3A", ":", StringComparison.Ordinal)));

        var resolved = template
            .Replace("{path}", escaped, StringComparison.Ordinal)
            .Replace("{line}", line.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{column}", column.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

        // The check runs on the resolved text, not the template, so a scheme pieced together from
        // a substituted path is caught too.
        var scheme = SchemeRegex().Match(resolved);
        // A template with no scheme at all (a bare path) fails the match and also gives null.
        return scheme.Success && scheme.Groups[1].Value.ToLowerInvariant() is not ("javascript" or "data" or "vbscript")
            ? resolved
            : null;
    }

    /// <summary>
    /// The scheme of a URL: a letter, then letters, digits, "+", "-" or ".", then a colon.
    /// </summary>
    [GeneratedRegex(@"^([a-zA-Z][a-zA-Z0-9+.-]*):", RegexOptions.CultureInvariant)]
    private static partial Regex SchemeRegex();

    private static BevToolsSourceLocation Location((string Path, int Line, int Column) point, string? template) =>
        new(point.Path, point.Line, point.Column, EditorUrl(template, point.Path, point.Line, point.Column));

    /// <summary>
    /// The generated type an async or iterator method compiles to, whose MoveNext carries the
    /// body's sequence points; null for an ordinary method.
    /// </summary>
    private static MethodBase? StateMachineBody(MethodBase method) =>
        method.GetCustomAttribute<System.Runtime.CompilerServices.StateMachineAttribute>(false)?.StateMachineType
            ?.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// The file, line and column of a method's first sequence point, or null when it has none.
    /// Hidden points are skipped - the compiler's own, with line 0xFEEFEE.
    /// </summary>
    private static (string Path, int Line, int Column)? FirstPoint(MetadataReader reader, MethodBase method)
    {
        try
        {
            // Same masking as in At: only the row is kept, since the PDB's method debug rows share
            // the MethodDef table's numbering.
            var handle = MetadataTokens.MethodDefinitionHandle(method.MetadataToken & 0x00FFFFFF);
            var debug = reader.GetMethodDebugInformation(handle.ToDebugInformationHandle());

            foreach (var sequence in debug.GetSequencePoints())
            {
                if (sequence.IsHidden || sequence.Document.IsNil)
                {
                    continue;
                }

                return (reader.GetString(reader.GetDocument(sequence.Document).Name), sequence.StartLine, sequence.StartColumn);
            }
        }
        catch
        {
            // A method the symbols do not describe: nothing to link.
        }

        return null;
    }

    private static string SafeLocation(Assembly assembly)
    {
        try
        {
            // Reading Location of a dynamic assembly throws, so it is answered empty without
            // trying.
            return assembly.IsDynamic ? "" : assembly.Location;
        }
        catch
        {
            // Any failure to read the location counts as having no file, which sends the caller
            // down the no-file path.
            return "";
        }
    }

    private static Symbols? SymbolsOf(Assembly assembly)
    {
        if (Loaded.TryGetValue(assembly, out var symbols))
        {
            return symbols;
        }

        var location = SafeLocation(assembly);
        if (string.IsNullOrEmpty(location))
        {
            // In the browser the symbols arrive through Provide; elsewhere, say why there are none.
            if (!OperatingSystem.IsBrowser() && !assembly.IsDynamic)
            {
                // TryAdd keeps the first reason given for this name.
                Unavailable.TryAdd(assembly.FullName ?? "", $"{assembly.GetName().Name} has no file on disk (a single-file publish, or loaded from memory), so its symbols cannot be read.");
            }
            return null;
        }

        // Loading is slow, and several links on a page can ask at once; do it once.
        lock (Lock)
        {
            // Checked again under the lock: another caller may have loaded the symbols between the
            // first check and taking the lock.
            if (Loaded.TryGetValue(assembly, out symbols))
            {
                return symbols;
            }

            symbols = ReadFromDisk(assembly, location, out var why);
            // A null result is stored too, so a failed read is not tried again on every lookup;
            // AddOrUpdate replaces a value Provide may have added meanwhile.
            Loaded.AddOrUpdate(assembly, symbols);

            if (symbols is null)
            {
                // Every assembly with an empty FullName shares the one key "", so their reasons
                // overwrite each other.
                Unavailable[assembly.FullName ?? ""] = why ?? "No symbols.";
            }

            return symbols;
        }
    }

    /// <summary>
    /// Whether a PDB is the one of the build an assembly was compiled in, judged by the id the PDB
    /// records against the one the assembly names.
    /// </summary>
    internal static bool IsBuildOf(MetadataReaderProvider provider, Guid expected)
    {
        var id = provider.GetMetadataReader(MetadataReaderOptions.ApplyWindowsRuntimeProjections, null).DebugMetadataHeader?.Id;
        // The first 16 bytes of the PDB id are the GUID the CodeView record carries; a PDB with no
        // debug header never matches.
        return id is { } && new BlobContentId(id.Value).Guid == expected;
    }

    /// <summary>
    /// Forget which assemblies were marked as edited.
    /// </summary>
    internal static void ForgetEdits()
    {
        Edited.Clear();
    }

    /// <summary>
    /// Find and open the symbols compiled with an assembly, and say why there are none.
    /// </summary>
    /// <remarks>
    /// A PDB embedded in the assembly serves directly; otherwise a PDB file is looked for,
    /// checked against the build's id.
    /// </remarks>
    private static Symbols? ReadFromDisk(Assembly assembly, string location, out string? why)
    {
        why = null;

        try
        {
            using var stream = File.OpenRead(location);
            using var pe = new PEReader(stream);

            var debug = pe.ReadDebugDirectory();

            // An entry with zero size holds no PDB and falls through to the CodeView search.
            if (debug.FirstOrDefault(e => e.Type == DebugDirectoryEntryType.EmbeddedPortablePdb) is { DataSize: > 0 } embedded)
            {
                // An embedded PDB always belongs to this build.
                return new Symbols(pe.ReadEmbeddedPortablePdbDebugDirectoryData(embedded));
            }

            // With no CodeView entry there is no build id to match a PDB file against.
            if (debug.FirstOrDefault(e => e.Type is DebugDirectoryEntryType.CodeView) is not { DataSize: > 0 } codeView)
            {
                why = $"{assembly.GetName().Name} was built without symbols.";
                return null;
            }

            var record = pe.ReadCodeViewDebugDirectoryData(codeView);
            string? mismatched = null;

            // Beside the dll first, then where the dll says its PDB was written; either must match
            // the build's id.
            foreach (var candidate in new[] { Path.ChangeExtension(location, ".pdb"), record.Path }
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)))
            {
                MetadataReaderProvider? provider = null;

                try
                {
                    provider = MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(candidate));

                    if (IsBuildOf(provider, record.Guid))
                    {
                        var found = new Symbols(provider);
                        // Nulled so the finally leaves the provider open for the returned Symbols.
                        provider = null; // owned by the result

                        return found;
                    }
                }
                catch (Exception pdbEx)
                {
                    // Only the last failing candidate's exception type is kept for the message.
                    mismatched = pdbEx.GetType().Name;
                }
                finally
                {
                    // Disposes a provider that did not match or failed to read, closing its file
                    // stream.
                    provider?.Dispose();
                }
            }

            why = mismatched is null
                ? $"No symbols matching this build of {assembly.GetName().Name} were found beside it."
                : $"The symbols beside {assembly.GetName().Name} could not be read ({mismatched}), and none other matching this build were found.";

            return null;
        }
        catch (Exception ex)
        {
            why = $"The symbols of {assembly.GetName().Name} could not be read: {ex.GetType().Name}.";
            return null;
        }
    }

    private sealed class Symbols(MetadataReaderProvider provider)
    {
        /// <summary>
        /// The reader is made once and reused; it is only valid while the provider is undisposed.
        /// </summary>
        public MetadataReader Reader { get; } = provider.GetMetadataReader(MetadataReaderOptions.ApplyWindowsRuntimeProjections);
        public MetadataReaderProvider Provider { get; } = provider;
    }

    /// <summary>
    /// Held weakly by assembly, so a collectible assembly's symbols are released along with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Assembly, Symbols> Loaded = new();
    private static readonly ConcurrentDictionary<string, string> Unavailable = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<Assembly, byte> Edited = new();
    private static readonly object Lock = new();
}
