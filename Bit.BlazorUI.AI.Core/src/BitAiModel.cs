namespace Bit.BlazorUI;

/// <summary>
/// A model of the application's catalog and what it can take.
/// </summary>
public sealed record BitAiModel(string Name, BitAiModelCapabilities Capabilities);
