using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// <para>
/// Gaussian blur computed as a stream of rows. Each stage keeps only the window of rows its
/// next output needs, so the blurred region is never held in full between the passes.
/// </para>
/// <para>
/// The Gaussian is approximated by three chained box passes whose radii come from
/// <see cref="BoxesForGauss"/>. When the boxes miss a small sigma by more than a tenth, a
/// sampled Gaussian kernel is convolved instead.
/// </para>
/// </summary>
internal static class BraretorBoxBlur
{
    /// <summary>
    /// Receives one finished row, unpremultiplied, with y relative to the region's top. With a
    /// consumer the span is a single scratch row that is reused for the next row, so it must be
    /// used within the call.
    /// </summary>
    public delegate void BlurredRow(int y, ReadOnlySpan<BraretorRgba32> row);

    /// <summary>Receives one produced <c>float4</c> row.</summary>
    private delegate void RowSink(int y, ReadOnlySpan<Vector4> row);

    /// <summary>
    /// One stage of the push pipeline.
    /// </summary>
    private interface IRowStage : IDisposable
    {
        /// <summary>
        /// Receives source row <paramref name="y"/> (the span is only valid during the call) and
        /// pushes every output row that can now be produced downstream.
        /// </summary>
        void Push(int y, ReadOnlySpan<Vector4> row, RowSink emit);
    }

    /// <summary>
    /// A box blur of radius <c>r</c> in both directions, clamping at the edges. Each row is
    /// blurred horizontally with a running sum as it arrives; the vertical pass keeps running
    /// column sums and emits row <c>y</c> once row <c>y + r</c> has been received.
    /// </summary>
    private sealed class BoxPass : IRowStage
    {
        private readonly int _r, _w, _h;
        private readonly float _iarr;
        // Ring of the most recent horizontally blurred rows (at most 2*r+2),
        // plus the running column sums and the output row.
        private readonly Vector4[][] _ring;
        private readonly Vector4[] _sum, _out;
        private int _received, _emitted;
        private bool _started;

        public BoxPass(int r, int w, int h)
        {
            _r = r; _w = w; _h = h;
            _iarr = 1f / (r + r + 1);
            var pool = ArrayPool<Vector4>.Shared;
            // The vertical pass adds row y+r while it drops row y-r-1, so 2r+2 consecutive rows
            // must exist together. A shorter region keeps all h rows. For example, r=2 keeps 6
            // rows.
            _ring = new Vector4[Math.Min(2 * r + 2, h)][];
            for (var i = 0; i < _ring.Length; i++) _ring[i] = pool.Rent(w);
            _sum = pool.Rent(w);
            _out = pool.Rent(w);
        }

        private Span<Vector4> Row(int y) => _ring[y % _ring.Length].AsSpan(0, _w);

        public void Push(int y, ReadOnlySpan<Vector4> src, RowSink emit)
        {
            var row = Row(y);
            var r = _r;
            var w = _w;
            var iarr = new Vector4(_iarr);
            var first = src[0];
            var last = src[w - 1];

            // Prime the running sum with the window around x = -1, clamped at both edges.
            var lane = (r + 1) * first;
            // The window for x=-1 spans -r-1..r-1: r+1 copies of the first pixel, then pixels
            // 0..r-1, with positions past the width taken as the last pixel. For example, with r=1
            // the sum is 3*src[0], and x=0 then adds src[1] and drops one src[0].
            var head = Math.Min(r, w);
            for (var i = 0; i < head; i++) lane += src[i];
            // Radii can reach about 1e8 because sigma is capped there. Past 1024 clamped taps, one
            // multiply replaces the per-tap loop.
            if (r - head > 1024)
            {
                lane += (r - head) * last;
            }
            else
            {
                for (var i = head; i < r; i++) lane += last;
            }
            for (var x = 0; x < w; x++)
            {
                var hi = x + r < w ? src[x + r] : last;
                var lo = x - r - 1 >= 0 ? src[x - r - 1] : first;
                lane += hi - lo;
                row[x] = lane * iarr;
            }

            _received = y + 1;
            Drain(emit);
        }

        private void Drain(RowSink emit)
        {
            var r = _r;
            if (!_started)
            {
                // Priming reads rows 0..min(r,h)-1. When r exceeds h it also reads row h-1, and
                // all h rows have already arrived by then.
                if (_received < Math.Min(r, _h) || _received == 0) return;

                // Prime the column sums with the window around y = -1, clamped at both edges.
                var first = Row(0);
                var c = Math.Min(r, _h);
                var sum = _sum.AsSpan(0, _w);
                for (var x = 0; x < _w; x++)
                {
                    var lane = (r + 1) * first[x];
                    for (var i = 0; i < c; i++) lane += Row(i)[x];
                    if (r - c > 1024)
                    {
                        lane += (r - c) * Row(_h - 1)[x];
                    }
                    else
                    {
                        for (var i = c; i < r; i++) lane += Row(_h - 1)[x];
                    }
                    sum[x] = lane;
                }

                _started = true;
            }

            // Row y is emitted once row min(y+r, h-1) is in. The sum then adds that row and drops
            // row max(y-r-1, 0), clamping like the horizontal pass.
            while (_emitted < _h && Math.Min(_emitted + r, _h - 1) < _received)
            {
                // I(i+r) runs off the bottom edge — hold the last row.
                var i1 = Row(Math.Min(_emitted + r, _h - 1));
                var i0 = Row(Math.Max(_emitted - r - 1, 0));
                var sum = _sum.AsSpan(0, _w);
                var frow = _out.AsSpan(0, _w);
                var iarr = new Vector4(_iarr);
                for (var x = 0; x < frow.Length; x++)
                {
                    var lane = sum[x] + i1[x] - i0[x];
                    sum[x] = lane;
                    frow[x] = lane * iarr;
                }

                emit(_emitted++, frow);
            }
        }

        public void Dispose()
        {
            var pool = ArrayPool<Vector4>.Shared;
            foreach (var row in _ring) pool.Return(row);
            pool.Return(_sum);
            pool.Return(_out);
        }
    }

    /// <summary>
    /// Separable convolution with a sampled Gaussian kernel, clamping at the edges. Used for
    /// small sigmas that the box approximation cannot match closely enough.
    /// </summary>
    private sealed class GaussianPass : IRowStage
    {
        private readonly float[] _kernel;
        private readonly Vector4[] _lanes;
        private readonly int _w, _h, _radius;
        private readonly Vector4[][] _ring;
        private readonly Vector4[] _out;
        private int _received, _emitted;

        public GaussianPass(float[] kernel, int w, int h)
        {
            _kernel = kernel;
            _w = w;
            _h = h;
            _lanes = Array.ConvertAll(kernel, k => new Vector4(k));
            _radius = kernel.Length / 2;
            var pool = ArrayPool<Vector4>.Shared;
            // Holds the 2r+1 rows one output row needs.
            _ring = new Vector4[Math.Min(kernel.Length, h)][];
            for (var i = 0; i < _ring.Length; i++) _ring[i] = pool.Rent(w);
            _out = pool.Rent(w);
        }

        private Span<Vector4> Row(int y) => _ring[y % _ring.Length].AsSpan(0, _w);

        public void Push(int y, ReadOnlySpan<Vector4> src, RowSink emit)
        {
            var lanes = _lanes;
            var w = _w;
            var r = _radius;
            var row = Row(y);
            for (var x = 0; x < w; x++)
            {
                var lane = Vector4.Zero;
                // Interior pixels use the contiguous slice, so only the r pixels at each edge pay
                // for clamping.
                if (x >= r && x + r < w)
                {
                    var ins = src.Slice(x - r, lanes.Length);
                    for (var i = 0; i < lanes.Length; i++) lane += ins[i] * lanes[i];
                }
                else
                {
                    for (var i = 0; i < lanes.Length; i++)
                        lane += src[Math.Clamp(x + i - r, 0, w - 1)] * lanes[i];
                }

                row[x] = lane;
            }

            _received = y + 1;
            // Output row e reads rows e-r..e+r, clamped. Every ready row is emitted as soon as it
            // can be, so the newest row is never more than 2r past e-r, and e-r is still in the
            // ring.
            while (_emitted < _h && Math.Min(_emitted + r, _h - 1) < _received)
            {
                var frow = _out.AsSpan(0, w);
                // The rented row still holds the previous output, so it is cleared before
                // accumulating.
                frow.Clear();
                for (var i = 0; i < lanes.Length; i++)
                {
                    var ins = Row(Math.Clamp(_emitted + i - r, 0, _h - 1));
                    var k = lanes[i];
                    for (var x = 0; x < frow.Length; x++) frow[x] += ins[x] * k;
                }

                emit(_emitted++, frow);
            }
        }

        public void Dispose()
        {
            var pool = ArrayPool<Vector4>.Shared;
            foreach (var row in _ring) pool.Return(row);
            pool.Return(_out);
        }
    }

    /// <summary>
    /// Standard deviation of the chained boxes: a box of size <c>s</c> adds
    /// <c>(s^2 - 1) / 12</c> to the variance.
    /// </summary>
    private static double BoxSigma(int[] radii)
    {
        double v = 0;
        foreach (var r in radii) v += ((2.0 * r + 1) * (2.0 * r + 1) - 1) / 12.0;
        return Math.Sqrt(v);
    }

    /// <summary>
    /// Radii of <paramref name="n"/> box passes whose chain approximates a Gaussian of
    /// <paramref name="sigma"/>: the first passes use the largest odd width not above the ideal
    /// one, the rest the next odd width.
    /// </summary>
    public static int[] BoxesForGauss(float sigma, int n)
    {
        // For example, sigma=3 and n=3 give sqrt(37)≈6.08, so wid is 6, made odd to 5, and up is
        // 7. Then m=round(1.5)=2, and the radii are [2,2,3]: widths 5,5,7, box sigma sqrt(8)≈2.83.
        var wid = (int)Math.Floor(Math.Sqrt(12f * sigma * sigma / n + 1));
        if (wid % 2 == 0) wid--;
        var up = wid + 2;
        var m = (int)Math.Round(
            (12f * sigma * sigma - n * wid * wid - 4 * n * wid - 3 * n) / (-4.0 * wid - 4.0));
        var radii = new int[n];
        for (var i = 0; i < n; i++)
        {
            radii[i] = ((i < m ? wid : up) - 1) / 2;
        }

        return radii;
    }

    /// <summary>
    /// Gaussian blur of <paramref name="region"/> in place, clamping at the region's own edge.
    /// </summary>
    public static void GaussianInPlace(BraretorImageBuffer buffer, Rectangle region, float sigma,
        BraretorOperationContext context)
    {
        Gaussian(buffer, region, sigma, context, consume: null);
    }

    /// <summary>
    /// Gaussian blur of a <paramref name="region"/> as a row stream: the passes are chained and
    /// each finished row is handed to <paramref name="consume"/> as it is produced, or stored
    /// back into the region when there is no consumer.
    /// </summary>
    public static void Gaussian(BraretorImageBuffer buffer, Rectangle region, float sigma,
        BraretorOperationContext context, BlurredRow? consume)
    {
        if (region.Width <= 0 || region.Height <= 0) return;
        // This keeps 12*sigma*sigma finite in float, so the widths in BoxesForGauss fit in an int.
        // Sigma 1e8 gives a width of about 2e8.
        sigma = Math.Min(sigma, 1e8f);

        var stages = new List<IRowStage>();
        var radii = BoxesForGauss(sigma, 3);
        // For example, sigma 0.5 yields radii [0,0,0] and a box sigma of 0, so the 5-tap sampled
        // kernel is used. This check applies only below 2.
        if (sigma < 2 && Math.Abs(BoxSigma(radii) - sigma) > 0.1 * sigma)
        {
            // No box combination lies within a tenth of the requested sigma:
            // convolve the sampled, truncated Gaussian instead.
            stages.Add(new GaussianPass(SampledKernel(sigma), region.Width, region.Height));
        }
        else
        {
            foreach (var radius in radii)
            {
                // A zero radius is the identity, so it adds no stage.
                if (radius > 0) stages.Add(new BoxPass(radius, region.Width, region.Height));
            }
        }

        Run(buffer, region, stages, context, consume);
    }

    /// <summary>
    /// Loads the region's rows premultiplied and drives them through the chain of stages. The
    /// last sink stores each finished row unpremultiplied, either back into the buffer or into a
    /// scratch row handed to the consumer.
    /// </summary>
    private static void Run(BraretorImageBuffer buffer, Rectangle region, List<IRowStage> stages,
        BraretorOperationContext context, BlurredRow? consume)
    {
        var w = region.Width;
        var h = region.Height;
        var rent = ArrayPool<Vector4>.Shared;
        var pxRow = rent.Rent(w);
        // Only a consumer needs a scratch output row; without one, rows are stored straight into
        // the buffer.
        var finished = consume is null ? null : ArrayPool<BraretorRgba32>.Shared.Rent(w);
        var stored = 0;
        try
        {
            // The innermost sink stores the row; each stage pushes into the sink after it,
            // so the chain is built from the inside out.
            var sinks = new RowSink[stages.Count + 1];
            sinks[stages.Count] = (y, row) =>
            {
                if (consume is null)
                {
                    // Writing row y back cannot disturb a later read. Each stage emits row y only
                    // after receiving row y or later, so every later load is of a row after y.
                    BraretorPixelRows.StoreUnpremultiplied(row, buffer.GetRow(region.Y + y).Slice(region.X, w));
                }
                else
                {
                    var store = finished.AsSpan(0, w);
                    BraretorPixelRows.StoreUnpremultiplied(row, store);
                    consume(y, store);
                }

                stored++;
            };
            for (var s = stages.Count - 1; s >= 0; s--)
            {
                // These are per-iteration locals. A lambda that captured the shared for-variable s
                // would see its final value.
                var stage = stages[s];
                var next = sinks[s + 1];
                sinks[s] = (y, row) => stage.Push(y, row, next);
            }

            for (var y = 0; y < h; y++)
            {
                // Cancellation and progress are checked every 32 rows to keep their cost off each
                // row.
                if ((y & 31) == 0)
                {
                    context.ThrowIfCancellationRequested();
                    context.ReportProgress(y / (double)h);
                }

                // One scratch row serves every load because each stage copies the row into its own
                // ring during Push.
                var src = pxRow.AsSpan(0, w);
                // Premultiplied values make averaging weight each colour by its alpha, so fully
                // transparent pixels add no colour to the blur.
                BraretorPixelRows.LoadPremultiplied(buffer.GetRow(region.Y + y).Slice(region.X, w), src);
                sinks[0](y, src);
            }

            // Once the last source row is in, every stage must have emitted all rows.
            if (stored != h) throw new InvalidOperationException($"The blur stored {stored} of {h} rows.");
            context.ReportProgress(1);
        }
        finally
        {
            rent.Return(pxRow);
            if (finished is not null) ArrayPool<BraretorRgba32>.Shared.Return(finished);
            // Stages return their rented rows even when the blur is cancelled or throws.
            foreach (var s in stages) s.Dispose();
        }
    }

    /// <summary>
    /// Gaussian sampled at offsets <c>-r..r</c> with <c>r = max(1, ceil(3 * sigma))</c>,
    /// normalised so the taps sum to 1.
    /// </summary>
    private static float[] SampledKernel(float sigma)
    {
        // Taps reach three sigmas, with at least one on each side. For example, sigma 0.5 gives
        // r=2, which is five taps.
        var r = Math.Max(1, (int)Math.Ceiling(3f * sigma));
        var kernel = new float[2 * r + 1];
        var sum = 0.0;
        for (var t = -r; t <= r; t++)
        {
            var w = Math.Exp(-(t * t) / (2.0 * sigma * sigma));
            kernel[t + r] = (float)w;
            sum += w;
        }

        for (var i = 0; i < kernel.Length; i++) kernel[i] = (float)(kernel[i] / sum);

        return kernel;
    }
}
