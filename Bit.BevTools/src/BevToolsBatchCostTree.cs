namespace Bit.BevTools;

/// <summary>
/// The same renders as a caller→callee cost tree ("who called it"), for a
/// selected batch. Leaf siblings rendering the same component are consolidated
/// as `×N` — the point is to read the cascade, not follow its full size.
/// </summary>
internal sealed class BevToolsBatchCostTree
{
	public static readonly BevToolsBatchCostTree Empty = new(Array.Empty<BevToolsBatchNode>(), 0, 0);

	/// <param name="omitted">Rendering components this batch has that the tree does not show —
	/// cut off by the row cap.</param>
	private BevToolsBatchCostTree(IReadOnlyList<BevToolsBatchNode> rows, double totalMs, int omitted)
	{
		Rows = rows;
		TotalMs = totalMs;
		Omitted = omitted;
	}

	public IReadOnlyList<BevToolsBatchNode> Rows { get; }
	public double TotalMs { get; }
	public int Omitted { get; }

	public static BevToolsBatchCostTree Build(IEnumerable<BevToolsComponentRecord> records, long batchId, int maxRows)
	{
		// Per-component totals cover the component's whole subtree, not just itself.
		var rendered = new Dictionary<long, (BevToolsComponentRecord Record, int Renders, double Ms)>();
		// Tools' own and hidden components are left out of both the rows and the counts, so
		// Omitted covers only visible components.
		foreach (var record in records)
		{
			if (record.IsBevTools || record.IsHidden)
			{
				continue;
			}

			var renders = 0;
			var ms = 0d;
			foreach (var sample in record.Renders)
			{
				if (sample.BatchId == batchId)
				{
					renders++;
					ms += sample.DurationMs;
				}
			}

			// A component with no render in this batch gets no entry. Its rendered descendants
			// reattach to the nearest rendered ancestor instead.
			if (renders > 0)
			{
				rendered[record.InstanceId] = (record, renders, ms);
			}
		}

		var children = new Dictionary<long, List<long>>();
		var roots = new List<long>();
		foreach (var (id, (record, _, _)) in rendered)
		{
			// Walk up over renderless ancestors so nothing orphans.
			var parent = record.Parent;
			while (parent is not null && !rendered.ContainsKey(parent.InstanceId))
			{
				parent = parent.Parent;
			}
			// A component with no rendered ancestor becomes a root.
			if (parent is null)
			{
				roots.Add(id);
			}
			else
			{
				if (!children.TryGetValue(parent.InstanceId, out var list))
				{
					list = children[parent.InstanceId] = new();
				}
				list.Add(id);
			}
		}

		// Subtree totals, children before parents (iterative — depth is unbounded).
		var totals = new Dictionary<long, double>(rendered.Count);
		// Post-order: a node goes back on the stack as visited beneath its children, so they pop
		// and get totals first. Example: a 3 ms parent over two 2 ms leaves totals 7 ms.
		var stack = new Stack<(long Id, bool Visited)>(roots.Select(r => (r, false)));
		while (stack.TryPop(out var entry))
		{
			if (entry.Visited || !children.TryGetValue(entry.Id, out var kids))
			{
				// A leaf has no child list, so its total is its own ms.
				totals[entry.Id] = rendered[entry.Id].Ms + (children.TryGetValue(entry.Id, out var childIds) ? childIds.Sum(c => totals[c]) : 0);
			}
			else
			{
				stack.Push((entry.Id, true));
				foreach (var child in kids)
				{
					stack.Push((child, false));
				}
			}
		}

		var rows = new List<BevToolsBatchNode>();
		Emit(roots, 0);
		// Omitted counts rendered components absent from the rows, with each ×N row counting as N.
		return new(rows, roots.Sum(r => totals[r]), rendered.Count - rows.Sum(n => n.Instances));

		void Emit(List<long> ids, int depth)
		{
			// Leaf siblings of the same type roll up as ×N — one row each, with
			// the combined count and ms. Only a single instance is expanded into
			// its children.
			var grouped = ids.Where(id => !children.ContainsKey(id))
				.GroupBy(id => rendered[id].Record.TypeName)
				.Where(g => g.Count() > 1)
				.ToList();
			var grouped_ids = grouped.SelectMany(g => g).ToHashSet();
			// Singles and merged groups are ranked together by subtree ms, largest first, so the
			// cap drops the cheapest.
			foreach (var (group, subtree) in ids.Where(id => !grouped_ids.Contains(id)).Select(id => ((IReadOnlyList<long>)new SingleItemList<long>(id), totals[id]))
				.Concat(grouped.Select(g => ((IReadOnlyList<long>)g.ToList(), g.Sum(id => totals[id])))).OrderByDescending(r => r.Item2))
			{
				// The cap spans all depths. Once it is reached, each enclosing Emit also returns
				// at its next check.
				if (rows.Count >= maxRows)
				{
					return;
				}
				// A merged row takes its id and name from the group's first instance.
				var record = rendered[group[0]].Record;
				rows.Add(new(group[0], record.DisplayName, group.Count, depth, group.Sum(id => rendered[id].Renders), group.Sum(id => rendered[id].Ms), subtree));
				if (group.Count == 1 && children.TryGetValue(group[0], out var kids))
				{
					Emit(kids, depth + 1);
				}
			}
		}
	}
}

internal sealed record BevToolsBatchNode(long InstanceId, string Name, int Instances, int Depth, int Renders, double SelfMs, double TotalMs);
