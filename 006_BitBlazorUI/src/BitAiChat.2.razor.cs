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
        // Reads return the instance last assigned; Init is not run again on read, so it has run
        // only once per assignment.
        get => _messageListClass;
        set
        {
            // The backing field must be set before Init, since the call goes through the getter;
            // assigning null skips Init.
            _messageListClass = value;
            MessageList?.Init();
        }
    }

    /// <inheritdoc cref="BitAiChatParams.EmptyStateClasses" />
    public BitAiEmptyStateClassStyles? EmptyState
    {
        get => _emptyState;
        set
        {
            // Each assignment of a new instance runs Init on it, so sharing one instance between
            // chats runs Init again for each.
            _emptyState = value;
            EmptyState?.Init();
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
            ScrollToLatest?.Init();
        }
    }
}

/// <summary>
/// BitAiChat parameters class.
/// </summary>
public partial class BitAiChatParams : BitComponentBaseParams
{
    /// <inheritdoc cref="BitAiChat.UpdateParameters(BitAiChat)"/>
    public void UpdateParameters(BitAiChat bitAiChat)
    {
        // A null chat is ignored rather than thrown on, so callers can pass an unset reference.
        if (bitAiChat is null) return;

        // Every value is copied, including nulls, so any earlier setting on the chat is
        // overwritten by this bundle.
        bitAiChat.ChildContent = ChildContent;
        bitAiChat.Classes = Classes;
        bitAiChat.MessageListClasses = MessageListClasses;
        bitAiChat.Blocks = Blocks;
        bitAiChat.BlockStreams = BlockStreams;
        bitAiChat.Context = Context;
        bitAiChat.Disabled = Disabled;
        bitAiChat.EmptyState = EmptyState;
        bitAiChat.EmptyStateClasses = EmptyStateClasses;
        bitAiChat.Footer = Footer;
        bitAiChat.FooterColumn = FooterColumn;
        bitAiChat.UserMessageAlign = UserMessageAlign;
        bitAiChat.Role = Role;
        bitAiChat.Suggestions = Suggestions;
        bitAiChat.UsedSuggestions = UsedSuggestions;
        bitAiChat.ScrollConfig = ScrollConfig;
        bitAiChat.Styles = Styles;
        bitAiChat.ScrollToLatest = ScrollToLatest;
        bitAiChat.BlockRendererOptions = BlockRendererOptions;
        bitAiChat.ScrollToLatestClasses = ScrollToLatestClasses;
    }
}
