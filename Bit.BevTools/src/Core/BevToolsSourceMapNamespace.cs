namespace Bit.BevTools.SourceMap;

/// <summary>The protocol imports this namespace; nothing in it is called yet.</summary>
internal static class BevToolsSourceMapNamespace;
