/*
 * A named provider that asynchronously and cancellably returns a read-only list of component
 * descriptions for a request.
 */
using System.Collections.Generic;

namespace Bit.Belemetry;

public interface IBelemetryComponentContextProvider
{
    string Name { get; }

    ValueTask<IReadOnlyList<BelemetryComponentInfo>> DescribeAsync(BelemetryComponentContextRequest request, CancellationToken cancellationToken);
}
