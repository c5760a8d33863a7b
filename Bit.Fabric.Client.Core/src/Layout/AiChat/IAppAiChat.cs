namespace Bit.Fabric.Client.Core.Components.Layout.AiChat;

/// <summary>What <see cref="AppAiChatPanel"/> asks of the chat it hosts.</summary>
public interface IAppAiChat
{
    /// <summary>Stops any reply and starts a new, empty conversation.</summary>
    Task Clear();

    /// <summary>The panel was closed (the chat stays mounted).</summary>
    Task OnPanelClosed();

    /// <summary>Sends a prompt as if the user had typed it.</summary>
    Task SendPrompt(string prompt);
}

/// <summary>The chat's state the panel's open button shows.</summary>
/// <param name="IsInVoiceCall">A voice call with the assistant is running.</param>
/// <param name="NeedsAnswer">The assistant waits for the user (a tool call to approve).</param>
public record AppAiChatStatus(bool IsInVoiceCall, bool NeedsAnswer);
