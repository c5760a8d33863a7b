using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Braretor;

/// <summary>
/// Braretor-owned image transformation operation. The public surface needed by
/// advanced callers is IBraretorImageOperation; this abstract class provides
/// shared helpers for the built-in operations.
/// </summary>
public abstract class BraretorImageOperation : IBraretorImageOperation
{
    public abstract string Name { get; }

    public abstract BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context);

    public virtual Size GetOutputSize(Size inputSize) => inputSize;

    public virtual IBraretorImageOperation ForScale(double scale) => this;

    /// <summary>
    /// True when the operation is guaranteed to leave the image unchanged.
    /// </summary>
    public virtual bool IsIdentity => false;

    protected static BraretorImageBuffer GetOutputBuffer(
        BraretorImageBuffer source,
        BraretorOperationContext context,
        int width,
        int height,
        bool clear = false)
    {
        // The source is reused only when the context allows mutating it and the output size is
        // unchanged.
        if (context.CanMutateSource && source.Width == width && source.Height == height)
        {
            return source;
        }

        // A fresh buffer gets the source metadata but not its pixels. Whether it is cleared
        // depends on the caller's flag.
        var output = context.Allocate(width, height, clear);
        output.Metadata = source.Metadata;
        return output;
    }

    protected static BraretorImageBuffer GetMutableCopy(BraretorImageBuffer source, BraretorOperationContext context) =>
        context.CanMutateSource ? source : source.Clone(context.Allocator);

    public override string ToString() => Name;
}

/// <summary>
/// Shared row-band scaffolding for multithreaded resamplers. Bands are
/// contiguous row ranges whose count depends on the row count, the pixels
/// per row and the degree of parallelism, so each band writes a disjoint
/// output region. Cancellation surfaces as
/// <see cref="OperationCanceledException"/>.
/// </summary>
internal static class BraretorParallelRows
{
    /// <summary>
    /// Only the calling thread reports progress. Worker bands just add their row counts, and the
    /// caller reports the final total after the loop.
    /// </summary>
    private sealed class BandProgress
    {
        private readonly BraretorOperationContext _context;
        private readonly int _rows;
        private readonly int _callerThread;
        private int _done;
        private int _reported;

        public BandProgress(BraretorOperationContext context, int rows, int callerThread)
        {
            _context = context;
            _rows = rows;
            _callerThread = callerThread;
        }

        public void Completed(int count)
        {
            Interlocked.Add(ref _done, count);
            if (Environment.CurrentManagedThreadId == _callerThread)
            {
                ReportOnCaller();
            }
        }

        public void ReportOnCaller()
        {
            var value = Volatile.Read(ref _done);
            // Reports only when the count has grown, so progress never repeats or goes backwards.
            // _reported is only written on the caller thread.
            if (value <= _reported)
            {
                return;
            }

            _reported = value;
            _context.ReportProgress(value / (double)_rows);
        }
    }

    public static void For(
        BraretorOperationContext context,
        int top,
        int bottom,
        long pixelsPerRow,
        BraretorRowBand body)
    {
        var rows = bottom - top;
        if (rows <= 0)
        {
            return;
        }

        var bands = BandCount(context.MaxDegreeOfParallelism, rows, pixelsPerRow);
        if (bands <= 1)
        {
            body(top, bottom, context);
            return;
        }

        // Nested parallelism is capped off: each band runs with a single
        // degree of parallelism so inner work doesn't multiply the threads.
        var bandContext = new BraretorOperationContext(
            context.Allocator,
            context.Limits,
            context.CancellationToken,
            null,
            context.CanMutateSource,
            maxDegreeOfParallelism: 1);
        var progress = context.Progress is null
            ? null
            : new BandProgress(context, rows, Environment.CurrentManagedThreadId);
        // Never more workers than bands.
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Min(context.MaxDegreeOfParallelism, bands), CancellationToken = context.CancellationToken };

        BraretorParallelRows.For(
            fromInclusive: 0,
            toExclusive: bands,
            options,
            band =>
            {
                // Bounds use long arithmetic so rows * band cannot overflow. For example, 10 rows
                // in 3 bands give 0-3, 3-6 and 6-10, so every row is covered exactly once.
                var bandTop = top + (int)((long)rows * band / bands);
                var bandBottom = top + (int)((long)rows * (band + 1) / bands);
                body(bandTop, bandBottom, bandContext);
                progress?.Completed(bandBottom - bandTop);
            });
        progress?.ReportOnCaller();
    }

    /// <summary>
    /// Parallel.For that rethrows a single exception instead of an
    /// AggregateException: cancellation surfaces as
    /// OperationCanceledException, otherwise the first failure that isn't a
    /// cancellation is rethrown with its original stack trace.
    /// </summary>
    public static void For(int fromInclusive, int toExclusive, ParallelOptions options, Action<int> body)
    {
        try
        {
            Parallel.For(fromInclusive, toExclusive, options, body);
        }
        catch (AggregateException ex)
        {
            // A cancelled token takes precedence over any other failure and surfaces as
            // OperationCanceledException.
            options.CancellationToken.ThrowIfCancellationRequested();
            ReadOnlyCollection<Exception> exceptions = ex.Flatten().InnerExceptions;
            // Falls back to the first exception when every failure is a cancellation.
            var failure = exceptions.FirstOrDefault(static e => e is not OperationCanceledException) ?? exceptions[0];
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    // Roughly 32768 target pixels per band, no more than two bands per
    // degree of parallelism granted and no more bands than rows.
    internal static int BandCount(int maxDegreeOfParallelism, int rows, long pixelsPerRow)
    {
        if (maxDegreeOfParallelism <= 1 || rows <= 1)
        {
            return 1;
        }

        // For example, 1000 rows of 4000 pixels at 8 degrees of parallelism give 4,000,000 /
        // 32,768 = 122 footprint bands, capped at 16. 100 rows of 100 pixels give 0, which is
        // raised to 1, so the work runs serially.
        var footprintBands = rows * Math.Max(1L, pixelsPerRow) / 32_768L;
        return (int)Math.Max(1L, Math.Min(Math.Min(rows, 2L * maxDegreeOfParallelism), footprintBands));
    }
}
