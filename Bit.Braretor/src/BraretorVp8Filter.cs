/*
 * Smooths pixels across block edges of a decoded plane in place: step crosses the edge and advance
 * moves along it. Each public routine tests the pixels straddling the edge, then adjusts them
 * through Common or, for macroblock edges with low variance, a wider six-pixel blend.
 * NormalThreshold reads four pixels before pos and three after, so callers must keep those indices
 * inside px.
 */
namespace Bit.Braretor;

/// <summary>
/// VP8 in-loop deblocking filters: a simple edge filter, a macroblock-edge filter and a
/// subblock (inner) edge filter. Each routine takes byte data plus (pos, step, advance[, count])
/// so it can run over rows and columns of any plane.
/// </summary>
internal static class BraretorVp8Filter
{
	/// <summary>
	/// Bounds filter intermediates to the signed 8-bit range.
	/// </summary>
	private static int SignedClamp(int v)
	{
		if (v < -128) return -128;
		if (v > 127) return 127;
		return v;
	}

	public static void SimpleEdge(byte[] px, int pos, int step, int advance, int limit)
	{
		for (int i = 0; i < 16; i++)
		{
			int p1 = px[pos - 2 * step], p0 = px[pos - step], q0 = px[pos], q1 = px[pos + step];
			// For example, p0=100, q0=104 and p1=q1 give 8, so the pixel is filtered when limit is
			// at least 8.
			if ((Math.Abs(p0 - q0) * 2 + (Math.Abs(p1 - q1) >> 1)) <= limit)
				Common(px, pos, step, outerTaps: true);
			pos += advance;
		}
	}

	public static void MacroblockEdge(byte[] px, int pos, int step, int advance, int count,
		int edgeLimit, int interior, int hevThreshold)
	{
		for (int i = 0; i < count; i++)
		{
			if (NormalThreshold(px, pos, step, edgeLimit, interior))
			{
				if (HighEdgeVariance(px, pos, step, hevThreshold))
				{
					Common(px, pos, step, outerTaps: true);
				}
				else
				{
					int p2 = px[pos - 3 * step], p1 = px[pos - 2 * step], p0 = px[pos - step];
					int q0 = px[pos], q1 = px[pos + step], q2 = px[pos + 2 * step];
					// Weights 27, 18 and 9 out of 128 shrink with distance from the edge. For
					// val=10, p0 and q0 move by (270+63)>>7=2, and the outer pairs move by 1.
					int val = SignedClamp(SignedClamp(p1 - q1) + 3 * (q0 - p0));
					int rounded = (27 * val + 63) >> 7;
					px[pos - step] = BraretorVp8Decoder.Clip8(p0 + rounded);
					px[pos] = BraretorVp8Decoder.Clip8(q0 - rounded);
					rounded = (18 * val + 63) >> 7;
					px[pos - 2 * step] = BraretorVp8Decoder.Clip8(p1 + rounded);
					px[pos + step] = BraretorVp8Decoder.Clip8(q1 - rounded);
					rounded = (9 * val + 63) >> 7;
					px[pos - 3 * step] = BraretorVp8Decoder.Clip8(p2 + rounded);
					px[pos + 2 * step] = BraretorVp8Decoder.Clip8(q2 - rounded);
				}
			}
			pos += advance;
		}
	}

	public static void SubblockEdge(byte[] px, int pos, int step, int advance, int count,
		int edgeLimit, int interior, int hevThreshold)
	{
		for (int i = 0; i < count; i++)
		{
			if (NormalThreshold(px, pos, step, edgeLimit, interior))
				Common(px, pos, step, outerTaps: HighEdgeVariance(px, pos, step, hevThreshold));
			pos += advance;
		}
	}

	private static bool NormalThreshold(byte[] px, int pos, int step, int edgeLimit, int interior)
	{
		int p3 = px[pos - 4 * step], p2 = px[pos - 3 * step], p1 = px[pos - 2 * step], p0 = px[pos - step];
		int q0 = px[pos], q1 = px[pos + step], q2 = px[pos + 2 * step], q3 = px[pos + 3 * step];
		// The edge step must be within 2*edgeLimit+interior, and each neighbouring pair on either
		// side must be within interior.
		return Math.Abs(p0 - q0) * 2 + (Math.Abs(p1 - q1) >> 1) <= 2 * edgeLimit + interior
			&& Math.Abs(p3 - p2) <= interior && Math.Abs(p2 - p1) <= interior
			&& Math.Abs(p1 - p0) <= interior && Math.Abs(q3 - q2) <= interior
			&& Math.Abs(q2 - q1) <= interior && Math.Abs(q1 - q0) <= interior;
	}

	private static bool HighEdgeVariance(byte[] px, int pos, int step, int threshold)
		=> Math.Abs(px[pos - 2 * step] - px[pos - step]) > threshold
		   || Math.Abs(px[pos + step] - px[pos]) > threshold;

	private static void Common(byte[] px, int pos, int step, bool outerTaps)
	{
		int p1 = px[pos - 2 * step], p0 = px[pos - step], q0 = px[pos], q1 = px[pos + step];
		int a = 3 * (q0 - p0);
		if (outerTaps) a += SignedClamp(p1 - q1);
		a = SignedClamp(a);
		// If p1=q1 and q0-p0=8, then a=24, f1=28>>3=3 and f2=27>>3=3, so p0 rises by 3 and q0
		// falls by 3.
		int f1 = Math.Min(a + 4, 127) >> 3;
		int f2 = Math.Min(a + 3, 127) >> 3;
		px[pos - step] = BraretorVp8Decoder.Clip8(p0 + f2);
		px[pos] = BraretorVp8Decoder.Clip8(q0 - f1);
		if (!outerTaps)
		{
			// Half of f1, rounded up, applied to the next pixel out on each side.
			a = (f1 + 1) >> 1;
			px[pos - 2 * step] = BraretorVp8Decoder.Clip8(p1 + a);
			px[pos + step] = BraretorVp8Decoder.Clip8(q1 - a);
		}
	}
}
