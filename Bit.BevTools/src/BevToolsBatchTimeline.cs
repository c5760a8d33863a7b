using System.Diagnostics;

namespace Bit.BevTools;

/// <summary>
/// One batch's renders laid out on a shared zero-based clock, stacked by
/// ownership depth.
/// </summary>
internal sealed class BevToolsBatchTimeline
{
	public static readonly BevToolsBatchTimeline Empty = new(Array.Empty<BevToolsTimelineBar>(), 0, 0, 0);

	/// <param name="omitted">Renders beyond the bar cap.</param>
	private BevToolsBatchTimeline(IReadOnlyList<BevToolsTimelineBar> bars, double spanMs, int depth, int omitted)
	{
		Bars = bars;
		SpanMs = spanMs;
		Depth = depth;
		Omitted = omitted;
	}

	public IReadOnlyList<BevToolsTimelineBar> Bars { get; }

	/// <summary>The batch's overall duration — the panel's time axis.</summary>
	public double SpanMs { get; }

	/// <summary>Stack depth — the panel's lane count.</summary>
	public int Depth { get; }
	public int Omitted { get; }

	public static BevToolsBatchTimeline Build(IEnumerable<BevToolsComponentRecord> records, long batchId, int maxBars)
	{
		List<(BevToolsComponentRecord Record, BevToolsRenderSample Render)> renders = new();
		var rendered = new HashSet<long>();
		foreach (var record in records)
		{
			if (record.IsBevTools || record.IsHidden)
			{
				continue;
			}

			foreach (var render in record.Renders)
			{
				if (render.BatchId == batchId)
				{
					renders.Add((record, render));
					rendered.Add(record.InstanceId);
				}
			}
		}

		// A batch with no visible renders yields the shared Empty: no bars, zero span and zero
		// lanes.
		if (renders.Count == 0)
		{
			return Empty;
		}

		// Sorted by start so index 0 is the clock's zero, and the cap keeps the earliest renders.
		renders.Sort((a, b) => a.Render.StartTicks.CompareTo(b.Render.StartTicks));
		var firstTicks = renders[0].Render.StartTicks;
		// Depths memoised per record: the walk otherwise repeats per render.
		// The ancestor chain is computed once — iteratively, as the tree is unbounded depth.
		var above = new Dictionary<long, int>();
		// Depth is the number of rendered ancestors; renderless ones add no lane. Example:
		// rendered root, renderless child, rendered grandchild gives the grandchild depth 1.
		int DepthOf(BevToolsComponentRecord record)
		{
			var chain = new List<BevToolsComponentRecord>();
			var depth = 0;
			for (var cursor = record; cursor is not null; cursor = cursor.Parent)
			{
				if (above.TryGetValue(cursor.InstanceId, out var cached))
				{
					// The cache holds the cursor's own depth; the record below it is one deeper
					// only if the cursor rendered.
					depth = cached + (rendered.Contains(cursor.InstanceId) ? 1 : 0);
					break;
				}
				chain.Add(cursor);
			}
			for (var i = chain.Count - 1; i >= 0; i--)
			{
				above[chain[i].InstanceId] = depth;
				if (rendered.Contains(chain[i].InstanceId))
				{
					depth++;
				}
			}
			return above[record.InstanceId];
		}

		var bars = new List<BevToolsTimelineBar>(Math.Min(renders.Count, maxBars));
		var span = 0d;
		foreach (var (record, render) in renders.Take(maxBars))
		{
			// Converts Stopwatch ticks using the Stopwatch frequency, not TimeSpan ticks.
			var start = Stopwatch.GetElapsedTime(firstTicks, render.StartTicks).TotalMilliseconds;
			bars.Add(new(record.InstanceId, record.DisplayName, DepthOf(record), start, render.DurationMs));
			// The span runs to the latest end, which may belong to a render other than the last to
			// start.
			span = Math.Max(span, start + render.DurationMs);
		}

		// Depths are zero-based, so lanes are the deepest bar plus one. Omitted stays zero when
		// under the cap.
		return new(bars, span, bars.Max(b => b.Depth) + 1, Math.Max(0, renders.Count - maxBars));
	}
}
