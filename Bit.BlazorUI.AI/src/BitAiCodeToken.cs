/*
 * Pairs a token kind with a text span given as start offset and length.
 */
namespace Bit.BlazorUI;

public readonly record struct BitAiCodeToken(BitAiTokenKind Kind, int Start, int Length);
