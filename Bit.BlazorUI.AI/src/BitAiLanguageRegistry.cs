using System.Collections.Concurrent;

namespace Bit.BlazorUI;

/// <summary>
/// Describes the syntax rules of a language used for code highlighting.
/// </summary>
public sealed record BitAiLanguageDefinition
{
    public BitAiLanguageDefinition(string id)
    {
        // An empty or whitespace ID is rejected because the ID is always used as a registry key.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        Id = id;
    }

    /// <summary>
    /// The unique identifier of the language.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Alternative names and common extensions that map to this language.
    /// <example>"csharp" => "cs", "ext" => "extension"</example>
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];

    /// <summary>
    /// The set of reserved keywords.
    /// </summary>
    public IReadOnlySet<string> Keywords { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The set of identifiers that should be highlighted as types (e.g. type names, primitive types).
    /// </summary>
    public IReadOnlySet<string> Types { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The set of built-in constant literals (e.g. true, false, null).
    /// </summary>
    public IReadOnlySet<string> Constants { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Characters that start a line-level comment (e.g. //).
    /// </summary>
    public IReadOnlyList<string> LineComments { get; init; } = ["//"];

    /// <summary>
    /// Block comments that start and end with specific delimiters (e.g. /* ... */).
    /// </summary>
    public IReadOnlyList<(string Start, string End)> BlockComments { get; init; } = [("/*", "*/")];

    /// <summary>
    /// Delimiter characters that enclose a string literal.
    /// </summary>
    public IReadOnlyList<char> StringDelimiters { get; init; } = ['"', '\''];

    /// <summary>
    /// Whether escape sequences are recognized inside strings.
    /// </summary>
    public bool StringEscapes { get; } = true;

    /// <summary>
    /// The character used to escape a string delimiter (e.g. '\\').
    /// </summary>
    public char StringEscapeCharacter { get; init; } = '\\';

    /// <summary>
    /// Whether strings can span multiple lines.
    /// </summary>
    public bool MultiLineStrings { get; init; }

    /// <summary>
    /// Whether this is a markup language (e.g. Razor) that needs special comment handling.
    /// </summary>
    public bool IsMarkup { get; init; }

    /// <summary>
    /// Whether colon-delimited properties (name: value) are recognized.
    /// </summary>
    public bool ColonProperties { get; init; }

    /// <summary>
    /// Whether language keywords are case-insensitive (e.g. VB.NET).
    /// </summary>
    public bool IgnoreCase { get; init; }

    /// <summary>
    /// The optional prefix character for attribute/annotation keywords (e.g. '@').
    /// </summary>
    public char? AnnotationPrefix { get; init; }

    /// <summary>
    /// Whether to enable character-based detection of lifetime annotations (e.g. Rust's 'a, 'b, 'c).
    /// </summary>
    public bool Lifetimes { get; init; }

    /// <summary>
    /// Whether URL functions are recognized.
    /// </summary>
    public bool UrlFunctions { get; init; }

    /// <summary>
    /// The optional prefix for variable characters (e.g. "$" in bash and Makefile).
    /// </summary>
    public char? VariablePrefix { get; init; }

    /// <summary>
    /// Whether command names containing hyphens are recognized as a single command (e.g. PowerShell's Start-Sleep).
    /// </summary>
    public bool HyphenatedCommands { get; init; }
}

/// <summary>
/// A registry of built-in languages and utilities for registering custom community package definitions.
/// </summary>
public static class BitAiLanguageRegistry
{
    /// <summary>
    /// Holds one entry per ID and per alias, all pointing at the same definition instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitAiLanguageDefinition> Languages;

    static BitAiLanguageRegistry()
    {
        // Keys compare case-insensitively, so "CSharp" and "csharp" are the same key. IDs or
        // aliases differing only in case replace each other.
        Languages = new(StringComparer.OrdinalIgnoreCase);

        // The static constructor runs before the first Register or Find call, so built-ins are
        // present first. Later built-ins sharing a name override earlier ones, and custom
        // registrations override built-ins.
        foreach (var language in BitAiBuiltInLanguages.All)
        {
            Register(language);
        }
    }

    /// <summary>
    /// Registers a custom language definition (for community packages).
    /// Overwrites existing definition if the ID or alias exactly matches.
    /// </summary>
    public static void Register(BitAiLanguageDefinition language)
    {
        // Throws before any key is touched, so a null leaves the registry unchanged.
        ArgumentNullException.ThrowIfNull(language);

        // Check if another definition is already registered under the same ID
        if (Languages.TryGetValue(language.Id, out var existing) && ReferenceEquals(existing, language) is false)
        {
            // Redirect every key that pointed to the replaced definition.
            foreach (var (key, val) in Languages)
            {
                // Reference comparison is used because record equality is value-based and could
                // match a different instance with equal values.
                if (ReferenceEquals(val, existing))
                {
                    // TryUpdate only swaps a key still holding the replaced instance, so a key
                    // changed by another thread in the meantime is left alone. Old aliases missing
                    // from the new definition keep resolving, now to the new definition.
                    Languages.TryUpdate(key, language, existing);
                }
            }
        }

        // The ID and aliases are written after the redirect, so they win over any key another
        // definition held. The last registration of a name or alias always replaces earlier ones.
        Languages[language.Id] = language;

        foreach (var alias in language.Aliases)
        {
            Languages[alias] = language;
        }
    }

    /// <summary>
    /// Finds a language definition by name or alias. Returns null if not supported.
    /// </summary>
    public static BitAiLanguageDefinition? Find(string name) => name is not null && Languages.TryGetValue(name, out var result) ? result : default;
}
