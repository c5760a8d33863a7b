/*
 * Two immutable records pair a message part or a tool call with its message, plus an optional
 * conversation and chat session.
 */
namespace Bit.BlazorUI;

public sealed record BitAiMessagePartContext(
    BitAiMessagePart Part,
    BitAiMessage Message,
    BitAiConversation? Conversation = null,
    BitAiChatSession? Session = null);

public sealed record BitAiToolCallContext(
    BitAiToolCallPart Call,
    BitAiMessage Message,
    BitAiChatSession? Session = null);
