using System;

namespace Bit.Braretor;

/// <summary>
/// Unicode character properties looked up in the packed tables of BraretorUnicodeTables:
/// bidi classes, joining types, scripts, default ignorables, mirroring and bracket pairs.
/// </summary>
internal static class BraretorUnicodeData
{
	/// <summary>
	/// Gets the bidi class of a code point.
	/// </summary>
	public static BraretorBidiClass GetBidiClass(int codePoint) =>
		(BraretorBidiClass)Find(BraretorUnicodeTables.BidiClassRuns, codePoint, 5);

	/// <summary>
	/// Gets the joining type of a code point.
	/// </summary>
	public static BraretorJoiningType GetJoiningType(int codePoint) =>
		(BraretorJoiningType)Find(BraretorUnicodeTables.JoiningTypeRuns, codePoint, 3);

	/// <summary>
	/// Gets the script of a code point.
	/// </summary>
	public static BraretorUnicodeScript GetScript(int codePoint) =>
		(BraretorUnicodeScript)Find(BraretorUnicodeTables.ScriptRuns, codePoint, 3);

	/// <summary>
	/// Gets whether a code point is in the Default_Ignorable_Code_Point set of
	/// DerivedCoreProperties.txt.
	/// </summary>
	public static bool IsDefaultIgnorable(int codePoint) =>
		Find(BraretorUnicodeTables.IgnorableRuns, codePoint, 1) == 1;

	/// <summary>
	/// Gets the Bidi_Mirroring_Glyph of a code point, as in BidiMirroring.txt, or -1
	/// when it has none.
	/// </summary>
	public static int GetMirror(int codePoint)
	{
		var pairs = BraretorUnicodeTables.MirrorPairs;
		var low = 0;
		// Table holds source and mirror pairs sorted by source code point.
		var high = pairs.Length / 2 - 1;
		while (low <= high)
		{
			// Unsigned shift keeps the midpoint non-negative even if the sum overflows.
			var middle = (low + high) >>> 1;
			var from = (int)pairs[middle * 2];
			if (from == codePoint)
				return (int)pairs[middle * 2 + 1];
			if (from < codePoint)
				low = middle + 1;
			else
				high = middle - 1;
		}
		return -1;
	}

	/// <summary>
	/// Gets the bidi bracket data of a code point, as in BidiBrackets.txt: the paired
	/// code point and whether it is an opening bracket. Returns false for code points
	/// that are not brackets.
	/// </summary>
	public static bool TryGetBracket(int codePoint, out int pair, out bool opening)
	{
		var triples = BraretorUnicodeTables.BracketTriples;
		var low = 0;
		// Each entry is three values: code point, paired code point and 1 for opening; entries are
		// sorted by code point.
		var high = triples.Length / 3 - 1;
		while (low <= high)
		{
			var middle = (low + high) >>> 1;
			var from = (int)triples[middle * 3];
			if (from == codePoint)
			{
				pair = (int)triples[middle * 3 + 1];
				opening = triples[middle * 3 + 2] == 1u;
				return true;
			}
			if (from < codePoint)
				low = middle + 1;
			else
				high = middle - 1;
		}
		pair = 0;
		opening = false;
		return false;
	}

	/// <summary>
	/// Finds the value of a property in packed runs, each holding its first code point
	/// shifted left by the given number of bits and its value in those low bits: the value
	/// of the last run starting at or below the code point, or 0 beyond U+10FFFF.
	/// </summary>
	private static int Find(ReadOnlySpan<uint> runs, int codePoint, int bits)
	{
		// Negative inputs become large when cast to uint, so they also return 0.
		if ((uint)codePoint > 0x10FFFF)
			return 0;
		// Example with 5 bits: U+0041 becomes 0x820; the range check keeps the shifted value
		// within 32 bits.
		var key = (uint)(codePoint << bits);
		var low = 0;
		var high = runs.Length - 1;
		while (low < high)
		{
			// Midpoint rounds up so that low = middle always makes progress; the result is the
			// last run start at or below the key.
			var middle = (low + high + 1) >>> 1;
			if ((runs[middle] & ~((1u << bits) - 1)) <= key)
				low = middle;
			else
				high = middle - 1;
		}
		// Code points below the first run start still get the first run's value.
		return (int)(runs[low] & ((1u << bits) - 1));
	}
}
