/*
 * Holds optional values for BitAiPromptInput that can be set once and cascaded to many instances.
 * Every component member is nullable here, so "unset" can be told apart from a real value such as
 * false or 0. UpdateParameters applies the base members first and then hands each set member to
 * the component through TakeFromCascade. TakeSnapshot captures all members in a fixed order, and
 * MergeOver layers this instance over a basis, with set values winning. Adding a member means
 * updating all three methods.
 */
namespace Bit.BlazorUI;

/// <summary>
/// The cascading parameters of the BitAiPromptInput component.
/// </summary>
public class BitAiPromptInputParams : BitComponentBaseParams, IBitComponentParams, IBitGeneratedParams
{
    /// <summary>
    /// Represents the name parameter for the IBitComponentParams interface.
    /// </summary>
    public const string ParamName = "BitParams.BitAiPromptInput";

    /// <summary>
    /// Retrieves the parameter name of the component.
    /// </summary>
    public string Name => ParamName;


    /// <inheritdoc cref="BitAiPromptInput.Accept" />
    public string? Accept { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.AllowAttachments" />
    public bool? AllowAttachments { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.AllowDictation" />
    public bool? AllowDictation { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.Classes" />
    public BitAiPromptInputClassStyles? Classes { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.Commands" />
    public IReadOnlyList<BitAiSlashCommand>? Commands { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.DictationLanguage" />
    public string? DictationLanguage { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.MaxAttachmentSize" />
    public long? MaxAttachmentSize { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.MaxAttachments" />
    public int? MaxAttachments { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.MaxInlineSize" />
    public long? MaxInlineSize { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.MaxLength" />
    public int? MaxLength { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.Mentions" />
    public IReadOnlyList<BitAiMentionItem>? Mentions { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.Placeholder" />
    public string? Placeholder { get; set; }

    /// <inheritdoc cref="BitAiPromptInput.Styles" />
    public BitAiPromptInputClassStyles? Styles { get; set; }


    /// <summary>
    /// Applies the set parameters to the given BitAiPromptInput component.
    /// </summary>
    /// <param name="bitAiPromptInput">The instance of BitAiPromptInput to be updated.</param>
    public void UpdateParameters(BitAiPromptInput bitAiPromptInput)
    {
        // If the component is null, the method returns and changes nothing.
        if (bitAiPromptInput is null) return;

        // Base members such as Class, Style and Id are applied before the component-specific ones
        // below.
        UpdateBaseParameters(bitAiPromptInput);

        // Strings are tested with HasValue(), nullable value types with .HasValue, and reference
        // members with a null check. Only members that pass reach TakeFromCascade, so this method
        // never touches the component's own value for an unset member.
        if (Accept.HasValue())
        {
            // Each call passes the member name, the cascaded value, a getter and a setter, so
            // TakeFromCascade can read and write the component property without reflection on the
            // name.
            bitAiPromptInput.TakeFromCascade("Accept", Accept, p => p.Accept, (p, v) => p.Accept = v);
        }

        if (AllowAttachments.HasValue)
        {
            bitAiPromptInput.TakeFromCascade("AllowAttachments", AllowAttachments.Value, p => p.AllowAttachments, (p, v) => p.AllowAttachments = v);
        }

        if (AllowDictation.HasValue)
        {
            bitAiPromptInput.TakeFromCascade("AllowDictation", AllowDictation.Value, p => p.AllowDictation, (p, v) => p.AllowDictation = v);
        }

        if (Classes is not null)
        {
            bitAiPromptInput.TakeFromCascade("Classes", Classes, p => p.Classes, (p, v) => p.Classes = v);
        }

        if (Commands is not null)
        {
            bitAiPromptInput.TakeFromCascade("Commands", Commands, p => p.Commands, (p, v) => p.Commands = v);
        }

        if (DictationLanguage.HasValue())
        {
            bitAiPromptInput.TakeFromCascade("DictationLanguage", DictationLanguage, p => p.DictationLanguage, (p, v) => p.DictationLanguage = v);
        }

        if (MaxAttachmentSize.HasValue)
        {
            bitAiPromptInput.TakeFromCascade("MaxAttachmentSize", MaxAttachmentSize.Value, p => p.MaxAttachmentSize, (p, v) => p.MaxAttachmentSize = v);
        }

        if (MaxAttachments.HasValue)
        {
            bitAiPromptInput.TakeFromCascade("MaxAttachments", MaxAttachments.Value, p => p.MaxAttachments, (p, v) => p.MaxAttachments = v);
        }

        if (MaxInlineSize.HasValue)
        {
            bitAiPromptInput.TakeFromCascade("MaxInlineSize", MaxInlineSize.Value, p => p.MaxInlineSize, (p, v) => p.MaxInlineSize = v);
        }

        if (MaxLength.HasValue)
        {
            // Unlike the other nullable members, MaxLength is passed as the int? itself rather
            // than .Value.
            bitAiPromptInput.TakeFromCascade("MaxLength", MaxLength, p => p.MaxLength, (p, v) => p.MaxLength = v);
        }

        if (Mentions is not null)
        {
            bitAiPromptInput.TakeFromCascade("Mentions", Mentions, p => p.Mentions, (p, v) => p.Mentions = v);
        }

        if (Placeholder.HasValue())
        {
            bitAiPromptInput.TakeFromCascade("Placeholder", Placeholder, p => p.Placeholder, (p, v) => p.Placeholder = v);
        }

        if (Styles is not null)
        {
            bitAiPromptInput.TakeFromCascade("Styles", Styles, p => p.Styles, (p, v) => p.Styles = v);
        }
    }

    /// <summary>
    /// The values are returned as one array whose positions are fixed: component members first,
    /// then base members. Reordering or inserting entries changes every later position.
    /// </summary>
    object? IBitGeneratedParams.TakeSnapshot()
    {
        // Only the exact type produces a snapshot. A subclass gets null here, because its extra
        // members would not appear in the array.
        if (GetType() != typeof(BitAiPromptInputParams)) return null;

        // Classes and Styles go through Generated.SnapshotTaker.Take, and the Commands, Mentions
        // and HtmlAttributes collections through BitParamsSnapshot.Of, instead of being stored
        // directly like the plain values.
        return BitParamsSnapshot.Object(typeof(BitAiPromptInputParams), new object?[]
        {
            Accept,
            AllowAttachments,
            AllowDictation,
            Generated.SnapshotTaker.Take(Classes, 1),
            BitParamsSnapshot.Of(Commands, 1),
            DictationLanguage,
            MaxAttachmentSize,
            MaxAttachments,
            MaxInlineSize,
            MaxLength,
            BitParamsSnapshot.Of(Mentions, 1),
            Placeholder,
            Generated.SnapshotTaker.Take(Styles, 1),
            AriaLabel,
            Class,
            Dir,
            Disabled,
            ForceAnimation,
            BitParamsSnapshot.Of(HtmlAttributes, 1),
            Id,
            Style,
            TabIndex,
            Visibility,
        });
    }

    /// <summary>
    /// Builds a new instance in which this object's set values win and the basis fills the gaps.
    /// Neither input is modified.
    /// </summary>
    IBitComponentParams? IBitGeneratedParams.MergeOver(IBitComponentParams basis)
    {
        if (GetType() != typeof(BitAiPromptInputParams)) return null;

        // A basis that is not exactly BitAiPromptInputParams is treated as null, so the result is
        // then a copy of this instance's values.
        var basisParams = basis as BitAiPromptInputParams;
        if (basisParams is not null && basisParams.GetType() != typeof(BitAiPromptInputParams))
        {
            basisParams = null;
        }

        // ?? only replaces null, so a set false or 0 is kept. For example, with AllowAttachments
        // false here and true in the basis, the result is false. With Placeholder null here and
        // "Ask" in the basis, the result is "Ask". HtmlAttributes is not picked whole: the two
        // dictionaries are combined by MergeAttributes and the result is cast to Dictionary.
        return new BitAiPromptInputParams
        {
            Accept = Accept ?? basisParams?.Accept,
            AllowAttachments = AllowAttachments ?? basisParams?.AllowAttachments,
            AllowDictation = AllowDictation ?? basisParams?.AllowDictation,
            Classes = Classes ?? basisParams?.Classes,
            Commands = Commands ?? basisParams?.Commands,
            DictationLanguage = DictationLanguage ?? basisParams?.DictationLanguage,
            MaxAttachmentSize = MaxAttachmentSize ?? basisParams?.MaxAttachmentSize,
            MaxAttachments = MaxAttachments ?? basisParams?.MaxAttachments,
            MaxInlineSize = MaxInlineSize ?? basisParams?.MaxInlineSize,
            MaxLength = MaxLength ?? basisParams?.MaxLength,
            Mentions = Mentions ?? basisParams?.Mentions,
            Placeholder = Placeholder ?? basisParams?.Placeholder,
            Styles = Styles ?? basisParams?.Styles,
            AriaLabel = AriaLabel ?? basisParams?.AriaLabel,
            Class = Class ?? basisParams?.Class,
            Dir = Dir ?? basisParams?.Dir,
            Disabled = Disabled ?? basisParams?.Disabled,
            ForceAnimation = ForceAnimation ?? basisParams?.ForceAnimation,
            HtmlAttributes = (Dictionary<string, object>)BitParamsSnapshot.MergeAttributes(HtmlAttributes, basisParams?.HtmlAttributes),
            Id = Id ?? basisParams?.Id,
            Style = Style ?? basisParams?.Style,
            TabIndex = TabIndex ?? basisParams?.TabIndex,
            Visibility = Visibility ?? basisParams?.Visibility,
        };
    }
}
