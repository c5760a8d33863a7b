/*
 * Applies a pointwise operation to every row, either in place or into a newly allocated buffer. A
 * channel-separable operation is evaluated once on all 256 codes, and each pixel then becomes four
 * table lookups. A fused operation can replace its leading separable stages with float tables and
 * its trailing curve stages with byte tables, so only the middle stages run per pixel on a float
 * scratch row. Any other operation loads, processes and stores each row. RowProcessor owns the
 * rented tables and must outlive every band.
 */
namespace Bit.Braretor;

/// <summary>
/// Executes pointwise operations row by row. Channel-separable operations and
/// separable prefixes or curve suffixes of fused operations are mapped through
/// precomputed 8-bit lookup tables.
/// </summary>
internal static class BraretorPointOperationExecutor
{
    /// <summary>
    /// When the context allows mutation the source itself is the output, and each row is read
    /// before it is overwritten. An allocated output gets the source metadata.
    /// </summary>
    public static BraretorImageBuffer Run(BraretorImageBuffer source, BraretorOperationContext context,
        BraretorPointOperation operation)
    {
        ArgumentNullException.ThrowIfNull(source);
        var output = context.CanMutateSource
            ? source : context.Allocate(source.Width, source.Height);
        if (!ReferenceEquals(output, source)) output.Metadata = source.Metadata;
        try
        {
            using var processor = new RowProcessor(operation);
            var width = source.Width;
            var height = source.Height;
            BraretorParallelRows.For(processor.Context(context), 0, height,
                processor.UsesTablesOnly ? width / 4 : width, (start, end, band) =>
            {
                // Each band rents its own float scratch row for the fused and generic paths. The
                // table path needs none and gets an empty span.
                var rented = processor.UsesTablesOnly ? null
                    : System.Buffers.ArrayPool<System.Numerics.Vector4>.Shared.Rent(width);
                try
                {
                    var scratch = rented.AsSpan(0, rented is null ? 0 : width);
                    // Cancellation and progress are checked every 64 rows on the table path and
                    // every 16 otherwise, counting from the band start. Progress reports y over
                    // the full height.
                    var checkMask = processor.UsesTablesOnly ? 63 : 15;
                    for (var y = start; y < end; y++)
                    {
                        if (((y - start) & checkMask) == 0)
                        {
                            band.ThrowIfCancellationRequested();
                            band.ReportProgress((double)y / height);
                        }
                        processor.Process(source.GetRow(y), output.GetRow(y), scratch);
                    }
                }
                finally
                {
                    if (rented is not null)
                        System.Buffers.ArrayPool<System.Numerics.Vector4>.Shared.Return(rented);
                }
            });
            context.ReportProgress(1);
            return output;
        }
        catch
        {
            // Only an allocated output is disposed. An in-place source stays with the caller,
            // possibly partly processed.
            if (!ReferenceEquals(output, source)) output.Dispose();
            throw;
        }
    }

    /// <summary>Computes an exact per-channel 8-bit curve by evaluating all 256 codes.</summary>
    private static ByteTables Tabulate(BraretorPointOperation operation, int start)
    {
        // Probe pixel i is gray with alpha i, so it tests every channel at value i at once. This
        // is exact only because a separable operation maps each channel independently.
        var rented = RentProbe();
        var colors = System.Buffers.ArrayPool<BraretorRgba32>.Shared.Rent(256);
        try
        {
            var probe = rented.AsSpan(0, 256);
            if (operation is BraretorFusedPointOperation fused)
                fused.ProcessRowRange(start, fused.Stages.Count, probe, true);
            else operation.ProcessRow(probe);
            var results = colors.AsSpan(0, 256);
            BraretorPixelRows.Store(probe, results);
            var tables = new ByteTables();
            for (var code = 0; code < 256; code++)
            {
                var result = results[code];
                tables.Red[code] = result.R;
                // Entries are pre-shifted to their channel's byte position, so four lookups OR
                // into one packed pixel.
                tables.Green[code] = (uint)result.G << 8;
                tables.Blue[code] = (uint)result.B << 16;
                tables.Alpha[code] = (uint)result.A << 24;
                // AlphaChanges stays false only when alpha maps to itself for all 256 codes, which
                // lets the mapper copy alpha bits unchanged.
                tables.AlphaChanges |= result.A != code;
            }
            return tables;
        }
        finally
        {
            System.Buffers.ArrayPool<System.Numerics.Vector4>.Shared.Return(rented);
            System.Buffers.ArrayPool<BraretorRgba32>.Shared.Return(colors);
        }
    }

    private static void MapThroughTables(ReadOnlySpan<BraretorRgba32> source,
        Span<BraretorRgba32> destination, ByteTables tables)
    {
        var red = tables.Red;
        var green = tables.Green;
        var blue = tables.Blue;
        var alpha = tables.Alpha;
        // A little-endian uint preserves RGBA's byte layout.
        var s = System.Runtime.InteropServices.MemoryMarshal.Cast<BraretorRgba32, uint>(source);
        var d = System.Runtime.InteropServices.MemoryMarshal.Cast<BraretorRgba32, uint>(destination);
        if (tables.AlphaChanges)
        {
            for (var index = 0; index < s.Length; index++)
            {
                // For R=10, G=20, B=30, A=255 the value is 0xFF1E140A, and the result is red[10] |
                // green[20] | blue[30] | alpha[255]. Each element is read before it is written, so
                // source and destination may be the same span.
                var value = s[index];
                d[index] = red[(int)value & 255] | green[(int)(value >> 8) & 255] |
                    blue[(int)(value >> 16) & 255] | alpha[(int)(value >> 24)];
            }
        }
        else for (var index = 0; index < s.Length; index++)
        {
            var value = s[index];
            d[index] = red[(int)value & 255] | green[(int)(value >> 8) & 255] |
                blue[(int)(value >> 16) & 255] | (value & 0xFF000000u);
        }
    }

    /// <summary>Precomputes complete curves for fixed separable prefixes. They return
    /// <see cref="System.Buffers.ArrayPool{Single}"/> buffers; their exact
    /// lengths are intentionally not promised.</summary>
    private static float[][] BuildPrefixTables(BraretorFusedPointOperation fused, int count)
    {
        // The float results of the prefix stages are kept per channel, so the later stages see
        // unrounded values. Only indices 0 to 255 of the rented arrays are used.
        var rentedProbe = RentProbe();
        try
        {
            var probe = rentedProbe.AsSpan(0, 256);
            fused.ProcessRowRange(0, count, probe, true);
            var pool = System.Buffers.ArrayPool<float>.Shared;
            var tables = new[] { pool.Rent(256), pool.Rent(256), pool.Rent(256), pool.Rent(256) };
            for (var code = 0; code < 256; code++)
            {
                tables[0][code] = probe[code].X;
                tables[1][code] = probe[code].Y;
                tables[2][code] = probe[code].Z;
                tables[3][code] = probe[code].W;
            }
            return tables;
        }
        finally { System.Buffers.ArrayPool<System.Numerics.Vector4>.Shared.Return(rentedProbe); }
    }

    private static System.Numerics.Vector4[] RentProbe()
    {
        var codes = System.Buffers.ArrayPool<BraretorRgba32>.Shared.Rent(256);
        var probe = System.Buffers.ArrayPool<System.Numerics.Vector4>.Shared.Rent(256);
        // The byte codes go back to the pool here. The Vector4 probe is returned by the caller.
        for (var i = 0; i < 256; i++) codes[i] = new BraretorRgba32((byte)i, (byte)i, (byte)i, (byte)i);
        BraretorPixelRows.Load(codes.AsSpan(0, 256), probe.AsSpan(0, 256));
        System.Buffers.ArrayPool<BraretorRgba32>.Shared.Return(codes);
        return probe;
    }

    private static void LoadThroughTables(ReadOnlySpan<BraretorRgba32> source,
        Span<System.Numerics.Vector4> destination, float[][] tables)
    {
        var red = tables[0];
        var green = tables[1];
        var blue = tables[2];
        var alpha = tables[3];
        for (var index = 0; index < source.Length; index++)
        {
            var color = source[index];
            // One lookup per byte replaces both the Load conversion and the prefix stages.
            destination[index] = new System.Numerics.Vector4(red[color.R], green[color.G],
                blue[color.B], alpha[color.A]);
        }
    }

    internal sealed class RowProcessor : IDisposable
    {
        private readonly BraretorPointOperation _operation;
        private readonly BraretorFusedPointOperation? _fused;
        /// <summary>
        /// _prefix counts the leading stages replaced by float tables, and _suffix is the stage
        /// index where the byte tables take over.
        /// </summary>
        private readonly int _prefix;
        private readonly int _suffix;
        private readonly ByteTables? _tables;
        private readonly float[][]? _prefixTables;
        private readonly ByteTables? _suffixTables;

        public RowProcessor(BraretorPointOperation operation)
        {
            _operation = operation;
            if (operation.IsChannelSeparable)
            {
                _tables = Tabulate(operation, 0);
                return;
            }
            _fused = operation as BraretorFusedPointOperation;
            _prefix = _fused?.SeparablePrefixLength ?? 0;
            // When CurveSuffixStart equals the stage count, no suffix tables are built.
            _suffix = _fused?.CurveSuffixStart ?? 1;
            if (_prefix > 0) _prefixTables = BuildPrefixTables(_fused!, _prefix);
            if (_fused is not null && _suffix < _fused.Stages.Count)
                _suffixTables = Tabulate(_fused, _suffix);
        }

        public bool UsesTablesOnly => _tables is not null;

        /// <summary>
        /// Operations that cannot process rows concurrently are limited to a single worker.
        /// </summary>
        public BraretorOperationContext Context(BraretorOperationContext context) =>
            UsesTablesOnly || _operation.CanProcessRowsConcurrently
                ? context : context.WithParallelism(1);

        public void Process(ReadOnlySpan<BraretorRgba32> source, Span<BraretorRgba32> target,
            Span<System.Numerics.Vector4> scratch)
        {
            if (_tables is not null)
            {
                MapThroughTables(source, target, _tables);
                return;
            }
            var row = scratch.Slice(0, source.Length);
            if (_fused is null)
            {
                BraretorPixelRows.Load(source, row);
                _operation.ProcessRow(row);
                BraretorPixelRows.Store(row, target);
                return;
            }
            if (_prefixTables is null) BraretorPixelRows.Load(source, row);
            else LoadThroughTables(source, row, _prefixTables);
            // Stages from _prefix up to _suffix run on floats. The suffix stages then see the
            // stored 8-bit result, the same kind of input Tabulate evaluated them on.
            _fused.ProcessRowRange(_prefix, _suffix, row, false);
            BraretorPixelRows.Store(row, target);
            if (_suffixTables is not null) MapThroughTables(target, target, _suffixTables);
        }

        public void Dispose()
        {
            // Run disposes the processor only after the parallel loop has returned, so no band
            // still reads these tables.
            _tables?.Dispose();
            if (_prefixTables is not null) foreach (var table in _prefixTables)
                    System.Buffers.ArrayPool<float>.Shared.Return(table);
            _suffixTables?.Dispose();
        }
    }

    private sealed class ByteTables : IDisposable
    {
        public readonly uint[] Red = Rent(), Green = Rent(), Blue = Rent(), Alpha = Rent();
        public bool AlphaChanges;

        private static uint[] Rent() => System.Buffers.ArrayPool<uint>.Shared.Rent(256);

        public void Dispose()
        {
            System.Buffers.ArrayPool<uint>.Shared.Return(Red);
            System.Buffers.ArrayPool<uint>.Shared.Return(Green);
            System.Buffers.ArrayPool<uint>.Shared.Return(Blue);
            System.Buffers.ArrayPool<uint>.Shared.Return(Alpha);
        }
    }
}
