namespace Bit.Blow;

/// <summary>
/// A single error: a stable <see cref = "Code"/> for matching/filtering and a human
/// <see cref = "Message"/>.
/// </summary>
public readonly record struct BlowError(string Code, string Message);
