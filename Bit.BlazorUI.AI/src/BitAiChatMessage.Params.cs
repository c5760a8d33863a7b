using System.Diagnostics.CodeAnalysis;

#pragma warning disable CS1573 // XML comment for parameter has no matching param tag (because it's declared in a partial class)

namespace Bit.BlazorUI;

/// <summary>
/// Params for <see cref="BitAiChatMessage"/>.
/// </summary>
public partial class BitAiChatMessageParams : BitComponentBaseParams
{
}
