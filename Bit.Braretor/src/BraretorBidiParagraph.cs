using System;
using System.Collections.Generic;

namespace Bit.Braretor;

/// <summary>
/// The Unicode Bidirectional Algorithm (TR#9) for a single paragraph: rules X1-X8
/// explicit levels, X9-X10 isolating run sequences, W1-W7, N0, N1, N2, I1-I2, levels for
/// the characters removed by X9, followed by a per-line L1 and L2 resolution.
/// </summary>
internal sealed class BraretorBidiParagraph
{
	/// <summary>
	/// Deepest explicit embedding level; a push computing a level above this overflows instead of
	/// entering the stack.
	/// </summary>
	private const int MaxDepth = 125;

	private readonly BraretorBidiClass[] _initial;
	private readonly int[] _codePoints;
	private readonly BraretorBidiClass[] _types;
	private readonly byte[] _levels;
	private readonly int[] _matchingPdi;
	private readonly int[] _matchingInitiator;

	/// <summary>
	/// Gets the paragraph embedding level (0 left to right, 1 right to left), from P2/P3 or
	/// the direction override given to <see cref="Create"/>.
	/// </summary>
	public byte ParagraphLevel { get; }

	/// <summary>
	/// Creates a bidi paragraph from code points, supplying bracket data for N0 resolution.
	/// </summary>
	/// <param name="direction">
	/// The paragraph embedding level used in place of rules P2/P3: 0 for left to right, 1
	/// for right to left, or -1 to derive it from the first strong character.
	/// </param>
	public static BraretorBidiParagraph Create(ReadOnlySpan<int> codePoints, int direction = -1)
	{
		var types = new BraretorBidiClass[codePoints.Length];
		for (var index = 0; index < types.Length; index++)
			types[index] = BraretorUnicodeData.GetBidiClass(codePoints[index]);
		return new BraretorBidiParagraph(types, codePoints.ToArray(), direction);
	}

	/// <summary>
	/// Runs the algorithm over caller-supplied initial bidi classes.
	/// </summary>
	public BraretorBidiParagraph(BraretorBidiClass[] types, int[] codePoints, int direction)
	{
		_initial = types;
		_codePoints = codePoints;
		// Working copy changed by overrides; _initial keeps the original classes for X9 removal,
		// L1 and isolate matching.
		_types = (BraretorBidiClass[])types.Clone();
		_levels = new byte[types.Length];
		_matchingPdi = new int[types.Length];
		_matchingInitiator = new int[types.Length];

		// Isolates must be matched before P2/P3, since the first strong search skips over a
		// matched isolate's content.
		MatchIsolates();
		ParagraphLevel = direction is 0 or 1
			? (byte)direction
			: FirstStrongLevel(0, types.Length) ?? 0;
		ResolveExplicitLevels();
		foreach (var sequence in IsolatingRunSequences())
			sequence.Resolve();
		AssignLevelsToRemovedCharacters();
	}

	/// <summary>
	/// Determines whether a character is removed by X9 and is therefore invisible to
	/// W1-W7, N0-N2 and I1-I2, taking the level of the preceding character.
	/// </summary>
	public static bool IsRemovedByX9(BraretorBidiClass type) =>
		type is BraretorBidiClass.BN or BraretorBidiClass.RLE or BraretorBidiClass.LRE
			or BraretorBidiClass.RLO or BraretorBidiClass.LRO or BraretorBidiClass.PDF;

	/// <summary>
	/// Gets the embedding levels of a line's characters after rule L1 has reset the
	/// segment and paragraph separators, the whitespace before them and the whitespace at
	/// the end of the line to the paragraph level.
	/// </summary>
	public byte[] GetLineLevels(int start, int end)
	{
		// Range slice copies, so resetting levels for L1 never alters the paragraph's resolved
		// levels.
		var levels = _levels[start..end];
		var resetRun = true;
		// Scans backwards so whitespace is known to be trailing, or to precede a separator, before
		// it is reached.
		for (var index = levels.Length - 1; index >= 0; index--)
		{
			var original = _initial[start + index];
			if (original is BraretorBidiClass.B or BraretorBidiClass.S)
			{
				levels[index] = ParagraphLevel;
				resetRun = true;
			}
			else if (resetRun && IsWhitespaceForL1(original))
				levels[index] = ParagraphLevel;
			else
				resetRun = false;
		}
		return levels;
	}

	/// <summary>
	/// Gets the visual order of a line's characters, as positions within the line, from
	/// rule L2: from the highest level down to the lowest odd level, each maximal run of
	/// characters at or above that level is reversed.
	/// </summary>
	public static int[] GetVisualOrder(ReadOnlySpan<byte> levels)
	{
		var order = new int[levels.Length];
		for (var index = 0; index < order.Length; index++)
			order[index] = index;
		if (levels.Length == 0)
			return order;

		var highest = (byte)0;
		var lowestOdd = (byte)255;
		foreach (var level in levels)
		{
			if (level > highest)
				highest = level;
			if ((level & 1) == 1 && level < lowestOdd)
				lowestOdd = level;
		}

		// Reversal stops at the lowest odd level and never at level 0; with all levels even,
		// lowestOdd stays 255 and nothing is reversed.
		for (var atLeast = highest; atLeast >= lowestOdd && atLeast > 0; atLeast--)
		{
			for (var start = 0; start < levels.Length; )
			{
				if (levels[start] < atLeast)
				{
					start++;
					continue;
				}
				var end = start;
				while (end < levels.Length && levels[end] >= atLeast)
					end++;
				// Example: levels 0 1 1 2 2 give order 0 4 3 1 2 after the level 2 pass and then
				// the level 1 pass.
				Array.Reverse(order, start, end - start);
				start = end;
			}
		}

		return order;
	}

	private static bool IsWhitespaceForL1(BraretorBidiClass type) =>
		type is BraretorBidiClass.WS or BraretorBidiClass.FSI or BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.PDI
			|| IsRemovedByX9(type);

	private void MatchIsolates()
	{
		Array.Fill(_matchingPdi, -1);
		Array.Fill(_matchingInitiator, -1);
		var initiators = new Stack<int>();
		for (var index = 0; index < _initial.Length; index++)
		{
			var type = _initial[index];
			if (type == BraretorBidiClass.B)
			{
				// A paragraph separator ends every open isolate, so a later PDI cannot match an
				// initiator from before it.
				initiators.Clear();
			}
			else if (type is BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.FSI)
			{
				initiators.Push(index);
			}
			else if (type == BraretorBidiClass.PDI && initiators.Count > 0)
			{
				// A PDI matches the innermost open initiator; an unmatched PDI keeps -1 in
				// _matchingInitiator.
				var initiator = initiators.Pop();
				_matchingPdi[initiator] = index;
				_matchingInitiator[index] = initiator;
			}
		}
	}

	private byte? FirstStrongLevel(int start, int end)
	{
		for (var index = start; index < end; index++)
		{
			switch (_initial[index])
			{
				case BraretorBidiClass.L:
					return 0;
				case BraretorBidiClass.R or BraretorBidiClass.AL:
					return 1;
				case BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.FSI:
					// An unmatched initiator runs to the paragraph end, so nothing after it can
					// count as strong.
					if (_matchingPdi[index] < 0)
						return null;
					// Jumps to the matching PDI; the loop increment then resumes after it.
					index = _matchingPdi[index];
					break;
				case BraretorBidiClass.B:
					return null;
			}
		}
		return null;
	}

	private void ResolveExplicitLevels()
	{
		// One entry for the paragraph level plus room for every level up to MaxDepth.
		var stack = new Status[MaxDepth + 2];
		var top = 0;
		stack[top++] = new Status(ParagraphLevel, BraretorBidiClass.ON, false);
		var overflowIsolates = 0;
		var overflowEmbeddings = 0;
		var validIsolates = 0;

		for (var index = 0; index < _types.Length; index++)
		{
			var type = _initial[index];
			var status = stack[top - 1];
			switch (type)
			{
				case BraretorBidiClass.RLE or BraretorBidiClass.LRE or BraretorBidiClass.RLO or BraretorBidiClass.LRO:
				{
					// RLE/RLO take the next odd level and LRE/LRO the next even one; from level 0,
					// RLE gives 1 and LRE gives 2.
					var next = (byte)(type is BraretorBidiClass.RLE or BraretorBidiClass.RLO
						? status.Level + 1 | 1
						: status.Level + 2 & ~1);
					// Level stored first so an overflowed embedding still has one; X9 later
					// replaces it anyway.
					_levels[index] = status.Level;
					if (next <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
					{
						var overrideClass = type == BraretorBidiClass.LRO
							? BraretorBidiClass.L
							: type == BraretorBidiClass.RLO ? BraretorBidiClass.R : BraretorBidiClass.ON;
						stack[top++] = new Status(next, overrideClass, false);
						_levels[index] = next;
					}
					else if (overflowIsolates == 0)
					{
						overflowEmbeddings++;
					}
					break;
				}
				case BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.FSI:
				{
					// The initiator itself belongs to the outer level and takes the outer
					// override, before its own level is pushed.
					_levels[index] = status.Level;
					if (status.Override != BraretorBidiClass.ON)
						_types[index] = status.Override;

					var rightToLeft = type == BraretorBidiClass.RLI
						|| (type == BraretorBidiClass.FSI
							&& FirstStrongLevel(index + 1, _matchingPdi[index] is < 0 ? _types.Length : _matchingPdi[index]) == 1);
					var next = (byte)(rightToLeft ? status.Level + 1 | 1 : status.Level + 2 & ~1);
					if (next <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
					{
						validIsolates++;
						stack[top++] = new Status(next, BraretorBidiClass.ON, true);
					}
					else
					{
						overflowIsolates++;
					}
					break;
				}
				case BraretorBidiClass.PDI:
					// A PDI closing an overflowed isolate pops nothing; a PDI with no valid
					// isolate open changes no state.
					if (overflowIsolates > 0)
					{
						overflowIsolates--;
					}
					else if (validIsolates > 0)
					{
						// Closing a valid isolate also discards overflowed embeddings and every
						// embedding opened inside it.
						overflowEmbeddings = 0;
						while (!stack[top - 1].Isolate)
							top--;
						top--;
						validIsolates--;
					}
					// Status is read again after popping so the PDI takes the level and override
					// outside its isolate.
					status = stack[top - 1];
					_levels[index] = status.Level;
					if (status.Override != BraretorBidiClass.ON)
						_types[index] = status.Override;
					break;
				case BraretorBidiClass.PDF:
					_levels[index] = status.Level;
					if (overflowIsolates > 0)
					{
						// Nothing.
					}
					else if (overflowEmbeddings > 0)
					{
						overflowEmbeddings--;
					}
					else if (!status.Isolate && top >= 2)
					{
						top--;
					}
					break;
				case BraretorBidiClass.B:
					_levels[index] = ParagraphLevel;
					break;
				case BraretorBidiClass.BN:
					_levels[index] = status.Level;
					break;
				default:
					_levels[index] = status.Level;
					if (status.Override != BraretorBidiClass.ON)
						_types[index] = status.Override;
					break;
			}
		}
	}

	/// <summary>
	/// Rule X10: the isolating run sequences, the level runs joined across matched
	/// isolates, skipping characters removed by X9. A run that begins with a matched PDI
	/// continues the sequence of its initiator.
	/// </summary>
	private List<IsolatingRunSequence> IsolatingRunSequences()
	{
		var runs = new List<List<int>>();
		List<int>? current = null;
		var currentLevel = -1;
		for (var index = 0; index < _types.Length; index++)
		{
			if (IsRemovedByX9(_initial[index]))
				continue;
			if (current is null || _levels[index] != currentLevel)
			{
				// Characters removed by X9 do not break a level run, so runs on either side at the
				// same level join.
				current = [];
				runs.Add(current);
				currentLevel = _levels[index];
			}
			current.Add(index);
		}

		var runStarting = new Dictionary<int, int>();
		for (var run = 0; run < runs.Count; run++)
			runStarting[runs[run][0]] = run;

		var sequences = new List<IsolatingRunSequence>();
		foreach (var run in runs)
		{
			var first = run[0];
			// Runs starting with a matched PDI are appended to their initiator's sequence and are
			// not started separately.
			if (_initial[first] == BraretorBidiClass.PDI && _matchingInitiator[first] >= 0)
				continue;

			var positions = new List<int>();
			var segment = run;
			while (true)
			{
				positions.AddRange(segment);
				var last = segment[^1];
				if (_initial[last] is not (BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.FSI)
					|| _matchingPdi[last] < 0)
					break;
				var next = _matchingPdi[last];
				// A matching PDI removed from no run cannot occur, but a missing key ends the
				// chaining instead of throwing.
				if (!runStarting.TryGetValue(next, out var nextRun))
					break;
				segment = runs[nextRun];
			}
			sequences.Add(new IsolatingRunSequence(this, positions.ToArray()));
		}
		return sequences;
	}

	private void AssignLevelsToRemovedCharacters()
	{
		for (var index = 0; index < _levels.Length; index++)
		{
			if (!IsRemovedByX9(_initial[index]))
				continue;
			// Rule X9 has no statement for a sequence of several removed characters at the
			// start of a paragraph; they take the paragraph level. A removed character's
			// level is set only so line processing sees a value; rule L1 is the authority.
			_levels[index] = index == 0 ? ParagraphLevel : _levels[index - 1];
		}
	}

	private static BraretorBidiClass DirectionOf(int level) => (level & 1) != 0 ? BraretorBidiClass.R : BraretorBidiClass.L;

	private readonly record struct Status(byte Level, BraretorBidiClass Override, bool Isolate);

	private sealed class IsolatingRunSequence
	{
		private readonly BraretorBidiParagraph _p;
		private readonly int[] _indexes;
		private readonly BraretorBidiClass[] _types;
		private readonly byte _level;
		private readonly BraretorBidiClass _sos;
		private readonly BraretorBidiClass _eos;

		public IsolatingRunSequence(BraretorBidiParagraph paragraph, int[] indexes)
		{
			_p = paragraph;
			_indexes = indexes;
			_types = new BraretorBidiClass[indexes.Length];
			for (var index = 0; index < indexes.Length; index++)
				_types[index] = paragraph._types[indexes[index]];
			_level = paragraph._levels[indexes[0]];

			// X10: the start of the sequence, significant for rules W2 and N0, is compared
			// with the end of the preceding character that is not removed by X9.
			var previous = indexes[0] - 1;
			while (previous >= 0 && IsRemovedByX9(paragraph._initial[previous]))
				previous--;
			var previousLevel = previous >= 0 ? paragraph._levels[previous] : paragraph.ParagraphLevel;
			// The higher of the two levels decides: levels 1 and 2 give level 2, so sos is L.
			_sos = DirectionOf(Math.Max(previousLevel, _level));

			// A sequence ending with an isolate initiator is compared with the paragraph
			// level; any other with the next character that is not removed by X9.
			var last = indexes[^1];
			int endLevel;
			// A trailing initiator is matched by a PDI in the same sequence or runs to the
			// paragraph end, so the paragraph level is used.
			if (paragraph._initial[last] is BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.FSI)
			{
				endLevel = paragraph.ParagraphLevel;
			}
			else
			{
				var following = last + 1;
				while (following < paragraph._types.Length && IsRemovedByX9(paragraph._initial[following]))
					following++;
				endLevel = following < paragraph._types.Length ? paragraph._levels[following] : paragraph.ParagraphLevel;
			}
			_eos = DirectionOf(Math.Max(endLevel, _level));
		}

		public void Resolve()
		{
			ResolveWeakTypes();
			ResolvePairedBrackets();
			ResolveNeutralTypes();
			ResolveImplicitLevels();
		}

		private static bool IsIsolateControl(BraretorBidiClass t) =>
			t is BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.FSI or BraretorBidiClass.PDI;

		private static bool IsNeutralOrIsolate(BraretorBidiClass t) =>
			t is BraretorBidiClass.B or BraretorBidiClass.S or BraretorBidiClass.WS or BraretorBidiClass.ON or BraretorBidiClass.FSI
				or BraretorBidiClass.LRI or BraretorBidiClass.RLI or BraretorBidiClass.PDI;

		/// <summary>
		/// Rules W1-W7: weak types, resolved on the sequence's own copy of the types
		/// without changing the original types.
		/// </summary>
		private void ResolveWeakTypes()
		{
			var count = _types.Length;

			// W1: an NSM takes the type of the previous character, or of the sequence
			// start when there is no previous character, and becomes ON when the previous
			// character is an isolate initiator or PDI.
			for (var index = 0; index < count; index++)
			{
				if (_types[index] != BraretorBidiClass.NSM)
					continue;
				if (index == 0)
					_types[index] = _sos;
				else
					_types[index] = IsIsolateControl(_types[index - 1]) ? BraretorBidiClass.ON : _types[index - 1];
			}

			// W2: an EN whose last strong type was AL (from the sequence start when there
			// is none) becomes AN.
			var last = _sos;
			for (var index = 0; index < count; index++)
			{
				switch (_types[index])
				{
					case BraretorBidiClass.L or BraretorBidiClass.R or BraretorBidiClass.AL:
						last = _types[index];
						break;
					case BraretorBidiClass.EN when last == BraretorBidiClass.AL:
						_types[index] = BraretorBidiClass.AN;
						break;
				}
			}

			// W3: AL becomes R.
			for (var index = 0; index < count; index++)
			{
				if (_types[index] == BraretorBidiClass.AL)
					_types[index] = BraretorBidiClass.R;
			}

			// W4: a single ES between two ENs becomes EN; a single CS between two ENs
			// becomes EN, and between two ANs becomes AN.
			for (var index = 1; index < count - 1; index++)
			{
				var left = _types[index - 1];
				var current = _types[index];
				if (current == BraretorBidiClass.ES && left == BraretorBidiClass.EN && _types[index + 1] == BraretorBidiClass.EN)
					_types[index] = BraretorBidiClass.EN;
				else if (current == BraretorBidiClass.CS && left == BraretorBidiClass.EN && _types[index + 1] == BraretorBidiClass.EN)
					_types[index] = BraretorBidiClass.EN;
				else if (current == BraretorBidiClass.CS
					&& left == BraretorBidiClass.AN && _types[index + 1] == BraretorBidiClass.AN)
					_types[index] = BraretorBidiClass.AN;
			}

			// W5: a run of ET adjacent to an EN on either side becomes EN.
			for (var index = 0; index < count; index++)
			{
				if (_types[index] != BraretorBidiClass.ET)
					continue;
				var runStart = index;
				var runEnd = index;
				while (runEnd < count && _types[runEnd] == BraretorBidiClass.ET)
					runEnd++;
				var adjacentEn =
					(runStart > 0 && _types[runStart - 1] == BraretorBidiClass.EN)
					|| (runEnd < count && _types[runEnd] == BraretorBidiClass.EN);
				if (adjacentEn)
				{
					for (var position = runStart; position < runEnd; position++)
						_types[position] = BraretorBidiClass.EN;
				}
				// Skips the whole ET run just handled; the loop increment then moves past it.
				index = runEnd - 1;
			}

			// W6: the remaining separators and terminators become ON.
			for (var index = 0; index < count; index++)
			{
				switch (_types[index])
				{
					case BraretorBidiClass.ES or BraretorBidiClass.ET or BraretorBidiClass.CS:
						_types[index] = BraretorBidiClass.ON;
						break;
				}
			}

			// W7: an EN whose last strong type was L becomes L.
			last = _sos;
			for (var index = 0; index < count; index++)
			{
				switch (_types[index])
				{
					case BraretorBidiClass.L or BraretorBidiClass.R:
						last = _types[index];
						break;
					case BraretorBidiClass.EN when last == BraretorBidiClass.L:
						_types[index] = BraretorBidiClass.L;
						break;
				}
			}
		}

		/// <summary>
		/// Rule N0: pairs of opening and closing brackets, found from the bracket data with
		/// U+2329 and U+232A matched as U+3008 and U+3009, take the embedding direction when
		/// a strong type of that direction is inside the pair. When only the opposite
		/// direction is inside, they take it if it also precedes the pair, and otherwise the
		/// embedding direction. At most 63 open brackets are held; the search stops once
		/// the stack is full.
		/// </summary>
		private void ResolvePairedBrackets()
		{
			var codePoints = _p._codePoints;
			// Paragraphs built through the public constructor may pass null code points; no
			// brackets are paired then.
			if (codePoints is null)
				return;
			var pairs = LocateBracketPairs(codePoints);
			if (pairs.Count == 0)
				return;
			var embedding = DirectionOf(_level);
			foreach (var (open, close) in pairs)
			{
				var found = StrongInside(open, close, embedding);
				if (found is null)
					continue;
				var direction = found == embedding
					? embedding
					: StrongBefore(open) == found ? found.Value : embedding;
				SetBracket(open, direction);
				SetBracket(close, direction);
			}
		}

		private List<(int Open, int Close)> LocateBracketPairs(int[] codePoints)
		{
			const int capacity = 63;
			var stack = new List<(int Canonical, int Position)>();
			var pairs = new List<(int Open, int Close)>();
			for (var index = 0; index < _indexes.Length; index++)
			{
				// Only characters still ON after W rules can pair, so overridden brackets are
				// skipped.
				if (_types[index] != BraretorBidiClass.ON)
					continue;
				var codePoint = codePoints[_indexes[index]];
				if (!BraretorUnicodeData.TryGetBracket(codePoint, out var pair, out var opening))
					continue;
				if (opening)
				{
					// On a full stack the whole search stops, keeping the pairs found so far.
					if (stack.Count == capacity)
						break;
					stack.Add((Canonical(pair), index));
					continue;
				}
				var comparison = Canonical(codePoint);
				for (var entry = stack.Count - 1; entry >= 0; entry--)
				{
					if (stack[entry].Canonical != comparison)
						continue;
					pairs.Add((stack[entry].Position, index));
					// A closer matches the nearest equal open bracket and drops every open bracket
					// above it, unmatched.
					stack.RemoveRange(entry, stack.Count - entry);
					break;
				}
			}
			// N0 handles pairs in order of their openers, so a pair resolved earlier affects later
			// StrongBefore results.
			pairs.Sort((a, b) => a.Open.CompareTo(b.Open));
			return pairs;

			static int Canonical(int codePoint) => codePoint switch
			{
				0x2329 => 0x3008,
				0x232A => 0x3009,
				_ => codePoint,
			};
		}

		private static BraretorBidiClass? StrongOf(BraretorBidiClass t) => t switch
		{
			BraretorBidiClass.L => BraretorBidiClass.L,
			BraretorBidiClass.R or BraretorBidiClass.AL or BraretorBidiClass.EN or BraretorBidiClass.AN => BraretorBidiClass.R,
			_ => null,
		};

		private BraretorBidiClass? StrongInside(int open, int close, BraretorBidiClass embedding)
		{
			BraretorBidiClass? found = null;
			for (var position = open + 1; position < close; position++)
			{
				if (StrongOf(_types[position]) is not { } strong)
					continue;
				if (strong == embedding)
					return embedding;
				found = strong;
			}
			return found;
		}

		private BraretorBidiClass StrongBefore(int open)
		{
			for (var position = open - 1; position >= 0; position--)
			{
				if (StrongOf(_types[position]) is { } strong)
					return strong;
			}
			return _sos;
		}

		private void SetBracket(int position, BraretorBidiClass direction)
		{
			_types[position] = direction;
			// NSMs after a bracket originally took the bracket's ON by W1, so they follow its new
			// direction.
			for (var following = position + 1; following < _types.Length && _p._initial[_indexes[following]] == BraretorBidiClass.NSM; following++)
				_types[following] = direction;
		}

		/// <summary>
		/// Rules N1 and N2: neutral and isolate runs between strong types, with EN and
		/// AN treated as R and the rest of the strong types as their own class.
		/// </summary>
		private void ResolveNeutralTypes()
		{
			static BraretorBidiClass AsStrong(BraretorBidiClass t) => t switch
			{
				BraretorBidiClass.R or BraretorBidiClass.EN or BraretorBidiClass.AN => BraretorBidiClass.R,
				_ => t,
			};

			var count = _types.Length;
			var embedding = DirectionOf(_level);
			for (var index = 0; index < count; index++)
			{
				if (!IsNeutralOrIsolate(_types[index]))
					continue;
				var runStart = index;
				var runEnd = index;
				while (runEnd < count && IsNeutralOrIsolate(_types[runEnd]))
					runEnd++;

				var before = runStart == 0 ? _sos : AsStrong(_types[runStart - 1]);
				var after = runEnd == count ? _eos : AsStrong(_types[runEnd]);
				// Both sides agreeing fixes the run (N1); otherwise it takes the embedding
				// direction (N2).
				var resolved = before == after ? before : embedding;
				for (var position = runStart; position < runEnd; position++)
					_types[position] = resolved;
				index = runEnd - 1;
			}
		}

		/// <summary>
		/// Rules I1 and I2: implicit levels, raising even levels by one for R and by two
		/// for EN and AN, and odd levels by one for L, EN and AN.
		/// </summary>
		private void ResolveImplicitLevels()
		{
			for (var index = 0; index < _indexes.Length; index++)
			{
				var type = _types[index];
				var level = _p._levels[_indexes[index]];
				if ((level & 1) == 0)
				{
					if (type == BraretorBidiClass.R)
						level++;
					else if (type is BraretorBidiClass.EN or BraretorBidiClass.AN)
						level += 2;
				}
				else
				{
					switch (type)
					{
						case BraretorBidiClass.L or BraretorBidiClass.EN or BraretorBidiClass.AN:
							level++;
							break;
					}
				}
				_p._levels[_indexes[index]] = level;
			}
		}
	}
}
