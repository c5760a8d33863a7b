/*
 * The internal persistence contract for HTTP requests: save one, load up to a given count, delete
 * one by string id, or clear all.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bit.Belemetry;

internal interface IBelemetryRequestStore
{
    ValueTask SaveAsync(BelemetryHttpRequest request, CancellationToken cancellationToken);

    ValueTask<IReadOnlyList<BelemetryHttpRequest>> LoadAsync(int max, CancellationToken cancellationToken);

    ValueTask DeleteAsync(string id, CancellationToken cancellationToken);

    ValueTask ClearAsync();
}
