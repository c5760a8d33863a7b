/*
 * A named snapshot source whose result dictionary and its values are both nullable, so it may
 * return null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bit.Belemetry;

public interface IBelemetrySnapshotProvider
{
    string Name { get; }

    ValueTask<IReadOnlyDictionary<string, object?>?> CaptureAsync(BelemetrySnapshotContext context, CancellationToken cancellationToken);
}
