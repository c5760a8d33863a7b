namespace Bit.BevTools;

/// <summary>A command matched by a search, with its score and the argument text that goes with it.</summary>
public sealed record BevToolsCommandMatch(IBevToolsCommand Command, int Score, string Argument);
