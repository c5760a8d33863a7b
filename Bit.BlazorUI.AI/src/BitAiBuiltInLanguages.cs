/*
 * Declares the fifteen language definitions the highlighter knows from the start. Each is built
 * with an object initializer that sets its name, aliases, word sets and lexing switches, and any
 * setting not assigned keeps the definition type's default. Word sets come from Words, and All
 * lists the definitions in registration order.
 */
namespace Bit.BlazorUI;

/// <summary>
/// The languages the code highlighter knows without registration.
/// </summary>
public static class BitAiBuiltInLanguages
{
    /// <summary>
    /// Splits on single spaces and drops empty pieces, so doubled spaces are harmless and a
    /// repeated word is stored once; with ignoreCase the set uses OrdinalIgnoreCase, so a lookup of
    /// SELECT matches select.
    /// </summary>
    private static HashSet<string> Words(string words, bool ignoreCase = false)
        => new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Sets '@' as the annotation prefix; comment and string settings are left unassigned, so C#
    /// uses the definition type's defaults.
    /// </summary>
    public static BitAiLanguageDefinition CSharp { get; } = new("csharp")
    {
        Aliases = ["cs", "c#", "dotnet"],
        Keywords = Words("abstract as async await base break case catch checked class const continue default delegate do else enum event explicit extern finally fixed for foreach get goto if implicit in init interface internal is lock nameof namespace new operator out override params partial private protected public readonly record ref required return sealed set sizeof stackalloc static struct switch this throw try typeof unchecked unsafe using value var virtual volatile when where while with yield"),
        Types = Words("bool byte char decimal double dynamic float int long nint nuint object sbyte short string uint ulong ushort void"),
        Constants = Words("true false null"),
        AnnotationPrefix = '@',
    };

    /// <summary>
    /// Adds the backtick to the string delimiters and turns on MultiLineStrings; unlike C#, no
    /// annotation prefix is set.
    /// </summary>
    public static BitAiLanguageDefinition JavaScript { get; } = new("javascript")
    {
        Aliases = ["js", "jsx", "mjs", "cjs"],
        Keywords = Words("async await break case catch class const continue debugger default delete do else export extends finally for from function get if import in instanceof let new of return set static super switch this throw try typeof var void while with yield"),
        Types = Words("Array Boolean Date Error Map Number Object Promise RegExp Set String Symbol"),
        Constants = Words("true false null undefined NaN Infinity"),
        StringDelimiters = ['"', '\'', '`'],
        MultiLineStrings = true,
    };

    /// <summary>
    /// Shares JavaScript's string settings and constants, only assigned in another order, which
    /// changes nothing here; the Types set mixes lowercase primitives with generic names such as
    /// Record and Partial.
    /// </summary>
    public static BitAiLanguageDefinition TypeScript { get; } = new("typescript")
    {
        StringDelimiters = ['"', '\'', '`'],
        MultiLineStrings = true,
        Constants = Words("true false null undefined NaN Infinity"),
        Aliases = ["ts", "tsx"],
        Keywords = Words("abstract as async await break case catch class const continue declare default delete do else enum export extends finally for from function get if implements import in infer instanceof interface is keyof let namespace new of private protected public readonly return satisfies set static super switch this throw try type typeof var void while yield"),
        Types = Words("any boolean never number object string symbol unknown void bigint Array Promise Record Partial Readonly"),
    };

    /// <summary>
    /// Only the three literals are listed as words, with no Keywords or Types; ColonProperties is
    /// set and the double quote is the sole string delimiter.
    /// </summary>
    public static BitAiLanguageDefinition Json { get; } = new("json")
    {
        Aliases = ["jsonc", "json5"],
        Constants = Words("true false null"),
        StringDelimiters = ['"'],
        ColonProperties = true,
    };

    /// <summary>
    /// Line comment markers are cleared and the one block pair is the markup comment; the xml, svg,
    /// razor and cshtml aliases all reuse this markup definition.
    /// </summary>
    public static BitAiLanguageDefinition Html { get; } = new("html")
    {
        Aliases = ["htm", "xml", "svg", "xhtml", "razor", "cshtml"],
        LineComments = [],
        BlockComments = [("<!--", "-->")],
        StringDelimiters = ['"'],
        IsMarkup = true,
    };

    /// <summary>
    /// The keywords are at-rules and !important with their punctuation kept inside each word, since
    /// Words splits only on spaces; line comments are cleared while BlockComments stays unassigned.
    /// </summary>
    public static BitAiLanguageDefinition Css { get; } = new("css")
    {
        Aliases = ["scss", "less"],
        Keywords = Words("@media @import @keyframes @font-face @supports @layer @container !important"),
        LineComments = [],
        ColonProperties = true,
        UrlFunctions = true,
    };

    /// <summary>
    /// Constants are capitalized and matched case-sensitively, so lowercase true is not one; '#' is
    /// the line comment marker, block comments are cleared, and '@' is the annotation prefix.
    /// </summary>
    public static BitAiLanguageDefinition Python { get; } = new("python")
    {
        Aliases = ["py", "python3"],
        Keywords = Words("and as assert async await break class continue def del elif else except finally for from global if import in is lambda match nonlocal not or pass raise return try while with yield"),
        Types = Words("bool bytes dict float int list object set str tuple"),
        Constants = Words("True False None"),
        LineComments = ["#"],
        BlockComments = [],
        AnnotationPrefix = '@',
    };

    /// <summary>
    /// Built-in commands such as echo and cd sit in Keywords beside the control words, and '$' is
    /// the variable prefix.
    /// </summary>
    public static BitAiLanguageDefinition Bash { get; } = new("bash")
    {
        Aliases = ["sh", "shell", "zsh", "console"],
        Keywords = Words("case do done elif else esac export fi for function if in local return select then until while echo cd exit set unset source"),
        Constants = Words("true false"),
        LineComments = ["#"],
        BlockComments = [],
        VariablePrefix = '$',
    };

    /// <summary>
    /// Both word sets are built with ignoreCase and IgnoreCase is set as well; the constants keep
    /// their '$' inside the word, and block comments run from '&lt;#' to '#&gt;'.
    /// </summary>
    public static BitAiLanguageDefinition PowerShell { get; } = new("powershell")
    {
        Aliases = ["ps", "ps1", "pwsh"],
        Keywords = Words("begin break catch class continue data do dynamicparam else elseif end enum exit filter finally for foreach function if in param process return switch throw trap try until using while", true),
        Constants = Words("$true $false $null", true),
        LineComments = ["#"],
        BlockComments = [("<#", "#>")],
        VariablePrefix = '$',
        HyphenatedCommands = true,
        IgnoreCase = true,
    };

    /// <summary>
    /// All three sets ignore case; '--' is the only line comment marker and the single quote the
    /// only string delimiter, and null is listed both as a keyword and as a constant.
    /// </summary>
    public static BitAiLanguageDefinition Sql { get; } = new("sql")
    {
        Aliases = ["tsql", "mysql", "postgresql", "sqlite"],
        Keywords = Words("add all alter and as asc begin between by case check column commit constraint create database default delete desc distinct drop else end exists foreign from full group having if in index inner insert into is join key left like limit not null offset on or order outer primary references right rollback select set table then top union unique update values view when where with", true),
        Types = Words("bigint bit char date datetime decimal float int integer nvarchar real smallint text time timestamp varchar uuid boolean", true),
        Constants = Words("true false null", true),
        LineComments = ["--"],
        StringDelimiters = ['\''],
        IgnoreCase = true,
    };

    /// <summary>
    /// Constants are case-sensitive and include yes, no, on, off and ~ beside true, false and null.
    /// </summary>
    public static BitAiLanguageDefinition Yaml { get; } = new("yaml")
    {
        Aliases = ["yml"],
        Constants = Words("true false null yes no on off ~"),
        LineComments = ["#"],
        BlockComments = [],
        ColonProperties = true,
    };

    /// <summary>
    /// The kotlin and kt aliases point to this definition, so Kotlin code is colored with Java's
    /// words.
    /// </summary>
    public static BitAiLanguageDefinition Java { get; } = new("java")
    {
        Aliases = ["kotlin", "kt"],
        Keywords = Words("abstract assert break case catch class const continue default do else enum extends final finally for goto if implements import instanceof interface native new package private protected public return static strictfp super switch synchronized this throw throws transient try var volatile while"),
        Types = Words("boolean byte char double float int long short void String Object"),
        Constants = Words("true false null"),
        AnnotationPrefix = '@',
    };

    /// <summary>
    /// All three quote characters delimit strings, but unlike JavaScript, MultiLineStrings is not
    /// set.
    /// </summary>
    public static BitAiLanguageDefinition Go { get; } = new("go")
    {
        Aliases = ["golang"],
        Keywords = Words("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var"),
        Types = Words("bool byte complex64 complex128 error float32 float64 int int8 int16 int32 int64 rune string uint uint8 uint16 uint32 uint64 uintptr any"),
        Constants = Words("true false nil iota"),
        StringDelimiters = ['"', '\'', '`'],
    };

    /// <summary>
    /// Only the double quote delimits strings and Lifetimes is set; Some, Ok and Err are listed as
    /// constants beside None.
    /// </summary>
    public static BitAiLanguageDefinition Rust { get; } = new("rust")
    {
        Aliases = ["rs"],
        Keywords = Words("as async await break const continue crate dyn else enum extern fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait type unsafe use where while"),
        Types = Words("bool char f32 f64 i8 i16 i32 i64 i128 isize str u8 u16 u32 u64 u128 usize String Vec Option Result Box"),
        Constants = Words("true false None Some Ok Err"),
        StringDelimiters = ['"'],
        Lifetimes = true,
    };

    /// <summary>
    /// Only the name and one alias are given; every other setting keeps the definition type's
    /// default.
    /// </summary>
    public static BitAiLanguageDefinition Diff { get; } = new("diff")
    {
        Aliases = ["patch"],
    };

    /// <summary>Every built-in language, registered in this order.</summary>
    public static IReadOnlyList<BitAiLanguageDefinition> All { get; } =
        [CSharp, JavaScript, TypeScript, Json, Html, Css, Python, Bash, PowerShell, Sql, Yaml, Java, Go, Rust, Diff];
}
