/*
 * Holds per-part CSS values for the AI chat and applies shared parameter values to a chat
 * instance. BitAiChatClassStyles groups plain strings for the root, footer and footer column with
 * nested style objects for the message list, empty state and scroll-to-latest area; the same type
 * serves both the Classes and the Styles properties. UpdateParameters first applies the base
 * parameters, then hands each non-null property to the chat's TakeFromCascade.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Bit.BlazorUI;

/// <summary>
/// Class object for the BitAiChat component's CssClasses.
/// </summary>
public class BitAiChatClassStyles
{
    private BitAiMessageListClassStyles? _messageListClass;
    private BitAiEmptyStateClassStyles? _emptyState;
    private BitAiScrollToLatestClassStyles? _scrollToLatest;

    /// <inheritdoc cref="BitAiChatParams.Classes" />
    public string? Root { get; set; }

    /// <inheritdoc cref="BitAiChatParams.MessageListClasses" />
    public BitAiMessageListClassStyles? MessageList
    {
        get => _messageListClass;
        set
        {
            _messageListClass = value;
        }
    }

    /// <inheritdoc cref="BitAiChatParams.EmptyStateClasses" />
    public BitAiEmptyStateClassStyles? EmptyState
    {
        get => _emptyState;
        set
        {
            _emptyState = value;
        }
    }

    /// <inheritdoc cref="BitAiChatParams.Footer" />
    public string? Footer { get; set; }

    /// <inheritdoc cref="BitAiChatParams.FooterColumn" />
    public string? FooterColumn { get; set; }

    /// <inheritdoc cref="BitAiChatParams.ScrollToLatestClasses" />
    public BitAiScrollToLatestClassStyles? ScrollToLatest
    {
        get => _scrollToLatest;
        set
        {
            _scrollToLatest = value;
        }
    }
}

/// <summary>
/// BitAiChat parameters class.
/// </summary>
public partial class BitAiChatParams : BitComponentBaseParams
{
    public BitAiChatClassStyles? Classes { get; set; }
    public BitAiChatClassStyles? Styles { get; set; }
    public IReadOnlyList<string>? Suggestions { get; set; }

    /// <summary>Gives the chat each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiChat bitAiChat)
    {
        // A null chat returns before anything is applied, including the base parameters.
        if (bitAiChat is null) return;

        UpdateBaseParameters(bitAiChat);
        // Null properties are not passed on; each call supplies the property name plus getter and
        // setter lambdas so TakeFromCascade can read and write the matching chat property.
        if (Classes is not null) bitAiChat.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiChat.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
        if (Suggestions is not null) bitAiChat.TakeFromCascade(nameof(Suggestions), Suggestions, c => c.Suggestions, (c, v) => c.Suggestions = v);
    }
}
