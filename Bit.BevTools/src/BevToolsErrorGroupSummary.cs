using System;
using System.Collections.Generic;

namespace Bit.BevTools;

// Summary of one error group: occurrences = SUM(count), records = COUNT(*), first/last by time,
// components = the non-null distinct ComponentNames ordered by occurrences.
internal sealed record BevToolsErrorGroupSummary(
    string Group, string Source, string ExceptionType, string MessageTemplate,
    int Occurrences, int Records, int DistinctMessages,
    IReadOnlyList<string> Components, DateTimeOffset FirstAt, DateTimeOffset LastSeen,
    string? SourceLocation, long LatestId);
