using System.Runtime.InteropServices;

namespace Bit.Braretor;

/// <summary>
/// LSB-first bit reader over VP8L compressed image data. Keeps more than 56 bits buffered in a
/// 64-bit window and reports overruns (reads past the end of the compressed data) rather than
/// throwing, so a truncated stream surfaces as an invalid decode rather than an exception.
/// </summary>
internal sealed class BraretorVp8LBitReader
{
	private readonly byte[] _data;
	private int _pos;
	private readonly int _end;
	private readonly int _length;
	private ulong _buffer;
	private int _bits;
	private long _consumed;

	public BraretorVp8LBitReader(ReadOnlyMemory<byte> data)
	{
		// Reuses the backing array when there is one; otherwise copies the data once.
		var seg = MemoryMarshal.TryGetArray(data, out var s) ? s : new ArraySegment<byte>(data.ToArray());
		_data = seg.Array!;
		_pos = seg.Offset;
		_end = seg.Offset + seg.Count;
		_length = seg.Count;
		Fill();
	}

	/// <summary>True if more bits have been consumed than the compressed data contains.</summary>
	public bool IsOverrun => _consumed > (long)_length * 8;

	/// <summary>Bits remaining in the compressed data (negative when overrun).</summary>
	public long RemainingBits => (long)_length * 8 - _consumed;

	private void Fill()
	{
		// Refill byte by byte until more than 56 bits are buffered, treating past-end as zero bits.
		while (_bits <= 56)
		{
			// Reading past the end yields zero bits instead of throwing; IsOverrun reports it
			// later.
			byte b = _pos < _end ? _data[_pos] : (byte)0;
			_pos++;
			_buffer |= (ulong)b << _bits;
			_bits += 8;
		}
	}

	/// <summary>Reads <paramref name="count"/> bits (0..32), LSB first.</summary>
	public uint ReadBits(int count)
	{
		// Avoids building the mask for zero bits and returns nothing consumed.
		if (count == 0) return 0;
		// After a refill more than 56 bits are buffered, so any count up to 32 fits.
		if (_bits < count) Fill();
		var value = (uint)(_buffer & ((1UL << count) - 1));
		_buffer >>= count;
		_bits -= count;
		_consumed += count;
		return value;
	}

	/// <summary>Returns up to 32 buffered bits without consuming them (for table peeking).</summary>
	public uint Peek()
	{
		if (_bits < 32) Fill();
		return (uint)_buffer;
	}

	/// <summary>
	/// Assumes count is no more than the bits buffered, e.g. the length of a code just matched
	/// through Peek.
	/// </summary>
	public void Skip(int count)
	{
		_buffer >>= count;
		_bits -= count;
		_consumed += count;
	}
}
