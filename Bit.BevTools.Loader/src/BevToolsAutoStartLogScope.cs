using System;
using System.Collections.Generic;

namespace Bit.BevTools;

/// <summary>
/// One logging scope that was open when an entry was captured: its pairs, or its text, and its type.
/// </summary>
internal sealed class BevToolsAutoStartLogScope
{
    public IReadOnlyList<BevToolsAutoStartLogValue>? Pairs
    {
        get;
        init;
    }

    public string? Text
    {
        get;
        init;
    }

    public Type? Type
    {
        get;
        init;
    }

    /// <summary>
    /// True only when the scope's recorded type is `string`.
    /// </summary>
    public bool IsString => Type == typeof(string);
}
