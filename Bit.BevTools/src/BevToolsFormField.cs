/*
 * Immutable record for one form field: its name, modified flag, change count and messages.
 */
using System.Collections.Generic;

namespace Bit.BevTools;

public sealed record BevToolsFormField(
    string Name,
    bool Modified,
    int Changes,
    IReadOnlyList<string> Messages);
