namespace Bit.BlazorUI;

/// <summary>
/// Reports user feedback (thumbs up / thumbs down) on a single <see cref="BitAiMessage"/>.
/// </summary>
/// <param name="Message">The message the user reacted to.</param>
/// <param name="Feedback">The kind of feedback the user gave.</param>
public sealed record BitAiMessageFeedback(BitAiMessage Message, BitAiFeedbackKind Feedback);
