namespace Bit.BevTools;

/// <summary>One cookie the page can read: its name and size, never its value.</summary>
public sealed record BevToolsCookieInfo(string Name, int Size);
