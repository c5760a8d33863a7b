namespace Bit.BlazorUI;

/// <summary>
/// Resolved transport and renderer services.
/// </summary>
public sealed class BitAiServices
{
}
