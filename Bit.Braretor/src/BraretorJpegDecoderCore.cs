/*
 * Decodes an in-memory JPEG into an RGBA buffer in two phases. Decode walks the markers and stores
 * the quantization tables, Huffman tables, restart interval and Adobe transform in fields. It
 * reads the single frame header, which sizes each component's coefficient array, and passes every
 * SOS to DecodeScan, which fills the coefficients block by block. The entropy reader state
 * (_position, _accumulator, _bitCount, _markerReached, _eobRun) is shared by all the bit-level
 * methods and is reset per scan and per restart interval. When the markers end, Output
 * dequantizes, inverse-transforms, upsamples and colour-converts each component.
 */
namespace Bit.Braretor;

/// <summary>
/// Decodes the frame of a JPEG (ITU T.81): baseline, extended and progressive Huffman-coded
/// scans with restart intervals, any chroma subsampling, grayscale, YCbCr, RGB and Adobe
/// CMYK/YCCK. The coefficients of every scan are kept and transformed once at the end, then
/// chroma is upsampled with the triangle filter and converted to RGBA.
/// </summary>
internal sealed class BraretorJpegDecoderCore
{
    private readonly byte[] _data;
    private readonly BraretorDecodeOptions _options;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Indexed by table id 0 to 3 and stored in natural order. A null slot means the table was
    /// never defined; Output reports that only for a component that uses it.
    /// </summary>
    private readonly int[]?[] _quant = new int[4][];
    /// <summary>
    /// Indexed by table id 0 to 3. A later DHT with the same id replaces the table, so each scan
    /// uses whatever was defined last before it.
    /// </summary>
    private readonly HuffmanTable?[] _dcTables = new HuffmanTable[4];
    private readonly HuffmanTable?[] _acTables = new HuffmanTable[4];
    private Component[] _components = [];
    /// <summary>
    /// An MCU covers 8*_hMax by 8*_vMax pixels. The MCU counts round up, so partial MCUs at the
    /// right and bottom edges are included.
    /// </summary>
    private int _width, _height, _hMax, _vMax, _mcusPerLine, _mcusPerColumn;
    private bool _progressive;
    private int _restartInterval;
    /// <summary>
    /// -1 means no Adobe APP14 segment was seen. With three components, 0 forces RGB; with four, 2
    /// selects YCCK instead of plain CMYK.
    /// </summary>
    private int _adobeTransform = -1;

    // The entropy decoder: bits are taken from _accumulator (the low _bitCount bits), stuffed
    // zero bytes are dropped and a marker stops the reading (zeros are supplied after it).
    private int _position;
    /// <summary>
    /// New bytes enter at the low end, so the next unread bit is bit _bitCount - 1.
    /// </summary>
    private uint _accumulator;
    private int _bitCount;
    /// <summary>
    /// Once set, Fill supplies zero bytes instead of reading, so decoding past a marker yields
    /// zeros and leaves the marker unconsumed.
    /// </summary>
    private bool _markerReached;
    /// <summary>
    /// The number of further blocks in the current progressive AC scan whose band holds nothing
    /// more; reset at every scan and every restart.
    /// </summary>
    private int _eobRun;

    public BraretorJpegDecoderCore(ReadOnlySpan<byte> data, BraretorDecodeOptions options, CancellationToken cancellationToken)
    {
        // Copying the span lets the decoder keep the data in a field and index it across method
        // calls.
        _data = data.ToArray();
        _options = options;
        _ct = cancellationToken;
    }

    private sealed class Component
    {
        /// <summary>
        /// Tq is masked to 0 to 3 when read, so it always indexes _quant. DcPrediction is the
        /// running DC value, reset at each scan and each restart.
        /// </summary>
        public int Id, H, V, Tq, DcTable, AcTable, DcPrediction;
        /// <summary>
        /// BlocksPerLine and BlocksPerColumn count the blocks holding image data; the ForMcu counts
        /// pad to whole MCUs and lay out Coefficients. For example, width 17 with hMax 2 gives two
        /// MCUs per line: H=1 gives 2 and 2, and H=2 gives 3 data blocks in 4 padded ones.
        /// </summary>
        public int BlocksPerLine, BlocksPerColumn, BlocksPerLineForMcu, BlocksPerColumnForMcu;
        /// <summary>
        /// 64 values per block, blocks row-major with BlocksPerLineForMcu per row, each block in
        /// natural order because the zigzag is undone on store.
        /// </summary>
        public short[] Coefficients = [];
    }

    /// <summary>A Huffman table: codes of up to 8 bits are found in one lookup, longer ones by
    /// the code ranges of each length (T.81 F.2.2.3).</summary>
    private sealed class HuffmanTable
    {
        /// <summary>
        /// Each entry is length &lt;&lt; 8 | symbol. Every real entry has a length of at least 1,
        /// so zero marks a code longer than 8 bits.
        /// </summary>
        public readonly ushort[] Lookup = new ushort[256];
        /// <summary>
        /// The largest code of each length, or -1 when there is none of that length.
        /// </summary>
        public readonly int[] MaxCode = new int[18];
        /// <summary>
        /// Added to a code of that length, it gives the code's index in Values.
        /// </summary>
        public readonly int[] Offset = new int[17];
        public readonly byte[] Values;

        public HuffmanTable(ReadOnlySpan<byte> counts, ReadOnlySpan<byte> values)
        {
            Values = values.ToArray();
            var code = 0;
            var k = 0;
            // The codes are canonical: codes of one length are consecutive, and moving to the next
            // length doubles the code.
            for (var length = 1; length <= 16; length++)
            {
                // For example, if the first 3-bit code is 0b100 = 4 and two symbols are already
                // assigned, Offset[3] is -2 and code 4 maps to Values[2].
                Offset[length] = k - code;
                for (var i = 0; i < counts[length - 1]; i++, k++, code++)
                {
                    if (length <= 8)
                    {
                        // Every 8-bit pattern that starts with the code maps to it.
                        var first = code << (8 - length);
                        // For example, the 3-bit code 0b101 starts at 5 << 5 = 160 and fills the
                        // 32 entries 160 to 191.
                        for (var j = 0; j < 1 << (8 - length); j++)
                            Lookup[first + j] = (ushort)(length << 8 | values[k]);
                    }
                }

                // The loop leaves code one past the last code of this length, so code - 1 is the
                // largest.
                MaxCode[length] = counts[length - 1] == 0 ? -1 : code - 1;
                code <<= 1;
            }

            MaxCode[17] = int.MaxValue;
        }
    }

    public BraretorImageBuffer Decode(IBraretorPixelAllocator allocator)
    {
        var data = _data;
        // Needs the SOI marker and at least four bytes before any marker is read.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            throw new BraretorImageDecodeException("Not a JPEG file.");

        _position = 2;
        var frameSeen = false;
        while (true)
        {
            _ct.ThrowIfCancellationRequested();
            // NextMarker skips any bytes that are not a marker, so garbage between segments is
            // passed over.
            var marker = NextMarker();
            // EOI or the end of the data ends the walk; whatever tables and coefficients were
            // gathered are then output.
            if (marker is 0xD9 or -1)
                break;
            // SOI and RSTn carry no length field, so there is nothing to skip after them.
            if (marker is 0xD8 or >= 0xD0 and <= 0xD7)
                continue;
            if (_position + 2 > data.Length)
                throw new BraretorImageDecodeException("Truncated JPEG data.");

            // The big-endian length counts its own two bytes, so the payload is length - 2 bytes
            // and the next segment starts at _position + length.
            var length = data[_position] << 8 | data[_position + 1];
            if (length < 2 || _position + length > data.Length)
                throw new BraretorImageDecodeException("Truncated JPEG segment.");
            var payload = data.AsSpan(_position + 2, length - 2);
            var next = _position + length;

            switch (marker)
            {
                case 0xDB:
                    ReadQuantizationTables(payload);
                    break;
                case 0xC4:
                    ReadHuffmanTables(payload);
                    break;
                case 0xDD:
                    if (payload.Length < 2) throw new BraretorImageDecodeException("Invalid JPEG restart interval.");
                    // Counted in MCUs for interleaved scans and in blocks for single-component
                    // scans; 0 turns restarts off.
                    _restartInterval = payload[0] << 8 | payload[1];
                    break;
                case 0xEE:
                    // Adobe APP14: the colour transform is its last byte.
                    if (payload.Length >= 12 && payload.StartsWith("Adobe"u8))
                        _adobeTransform = payload[11];
                    break;
                // SOF1 (extended sequential) takes the same decoding path as SOF0 baseline; only
                // SOF2 is progressive.
                case 0xC0 or 0xC1 or 0xC2:
                    if (frameSeen) throw new BraretorImageDecodeException("A JPEG holds more than one frame.");
                    frameSeen = true;
                    _progressive = marker == 0xC2;
                    ReadFrame(payload);
                    break;
                case 0xC3 or >= 0xC5 and <= 0xC7 or >= 0xC9 and <= 0xCB or >= 0xCD and <= 0xCF:
                    throw new BraretorImageDecodeException("Lossless, hierarchical and arithmetic-coded JPEGs are not supported.");
                case 0xDA:
                    if (!frameSeen) throw new BraretorImageDecodeException("A JPEG scan comes before its frame.");
                    // The position moves past the scan header first because the entropy-coded data
                    // starts there. The continue skips the update below, so the walk resumes where
                    // the scan's reader stopped.
                    _position = next;
                    DecodeScan(payload);
                    continue;
            }

            _position = next;
        }

        if (!frameSeen)
            throw new BraretorImageDecodeException("The JPEG holds no frame.");

        return Output(allocator);
    }

    /// <summary>The marker at or after the position (bytes before it are skipped), with the
    /// position moved past it; -1 at the end of the data.</summary>
    private int NextMarker()
    {
        var data = _data;
        while (_position + 1 < data.Length)
        {
            // 0xFF 0x00 is a stuffed byte and 0xFF 0xFF is fill, so neither counts as a marker.
            if (data[_position] == 0xFF && data[_position + 1] is not (0x00 or 0xFF))
            {
                var marker = data[_position + 1];
                _position += 2;
                return marker;
            }

            _position++;
        }

        return -1;
    }

    private void ReadQuantizationTables(ReadOnlySpan<byte> payload)
    {
        while (payload.Length > 0)
        {
            var precision = payload[0] >> 4;
            var id = payload[0] & 15;
            // Any nonzero precision is read as 16-bit entries.
            var size = precision == 0 ? 64 : 128;
            if (id > 3 || payload.Length < 1 + size)
                throw new BraretorImageDecodeException("Invalid JPEG quantization table.");
            var table = new int[64];
            for (var k = 0; k < 64; k++)
                table[BraretorJpegConstants.ZigZag[k]] = precision == 0 ? payload[1 + k] : payload[1 + 2 * k] << 8 | payload[2 + 2 * k];
            _quant[id] = table;
            payload = payload[(1 + size)..];
        }
    }

    private void ReadHuffmanTables(ReadOnlySpan<byte> payload)
    {
        while (payload.Length > 0)
        {
            if (payload.Length < 17)
                throw new BraretorImageDecodeException("Invalid JPEG Huffman table.");
            var tableClass = payload[0] >> 4;
            var id = payload[0] & 15;
            var counts = payload.Slice(1, 16);
            var total = 0;
            foreach (var count in counts) total += count;
            // At most 256 symbols may follow, and the payload must hold them all before the table
            // is built.
            if (id > 3 || tableClass > 1 || total > 256 || payload.Length < 17 + total)
                throw new BraretorImageDecodeException("Invalid JPEG Huffman table.");
            var table = new HuffmanTable(counts, payload.Slice(17, total));
            (tableClass == 0 ? _dcTables : _acTables)[id] = table;
            payload = payload[(17 + total)..];
        }
    }

    private void ReadFrame(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 6 || payload[0] != 8)
            throw new BraretorImageDecodeException("Only 8-bit JPEGs are supported.");
        _height = payload[1] << 8 | payload[2];
        _width = payload[3] << 8 | payload[4];
        var count = payload[5];
        // A zero height is how a frame defers its height to a DNL marker.
        if (_width == 0 || _height == 0)
            throw new BraretorImageDecodeException("JPEGs whose height follows in a DNL marker are not supported.");
        if (count is not (1 or 3 or 4) || payload.Length < 6 + 3 * count)
            throw new BraretorImageDecodeException("Invalid JPEG frame header.");
        (_options.Limits ?? BraretorImageLimits.Unrestricted).Validate(_width, _height);

        // The components and their coefficient arrays are allocated only after the limits check
        // above, so an oversized header fails before any large allocation.
        _components = new Component[count];
        for (var i = 0; i < count; i++)
        {
            var c = payload.Slice(6 + 3 * i, 3);
            _components[i] = new Component { Id = c[0], H = c[1] >> 4, V = c[1] & 15, Tq = c[2] & 3 };
            if (_components[i].H is < 1 or > 4 || _components[i].V is < 1 or > 4)
                throw new BraretorImageDecodeException("Invalid JPEG sampling factors.");
        }

        _hMax = _components.Max(static c => c.H);
        _vMax = _components.Max(static c => c.V);
        // For example, width 100 with hMax 2 gives (100 + 15) / 16 = 7 MCUs per line.
        _mcusPerLine = (_width + 8 * _hMax - 1) / (8 * _hMax);
        _mcusPerColumn = (_height + 8 * _vMax - 1) / (8 * _vMax);
        foreach (var c in _components)
        {
            // The sampled width is rounded up first, then the block count: width 100, H 1, hMax 2
            // gives 50 samples and 7 blocks.
            c.BlocksPerLine = ((_width * c.H + _hMax - 1) / _hMax + 7) / 8;
            c.BlocksPerColumn = ((_height * c.V + _vMax - 1) / _vMax + 7) / 8;
            c.BlocksPerLineForMcu = _mcusPerLine * c.H;
            c.BlocksPerColumnForMcu = _mcusPerColumn * c.V;
            // The arrays start zeroed, which progressive scans rely on when they add bits to
            // existing values; a component no scan names keeps all-zero coefficients.
            c.Coefficients = new short[c.BlocksPerLineForMcu * c.BlocksPerColumnForMcu * 64];
        }
    }

    private void DecodeScan(ReadOnlySpan<byte> header)
    {
        var count = header.Length > 0 ? header[0] : 0;
        if (count is < 1 or > 4 || header.Length < 4 + 2 * count)
            throw new BraretorImageDecodeException("Invalid JPEG scan header.");
        var components = new Component[count];
        for (var i = 0; i < count; i++)
        {
            var id = header[1 + 2 * i];
            components[i] = _components.FirstOrDefault(c => c.Id == id)
                ?? throw new BraretorImageDecodeException("A JPEG scan names an unknown component.");
            components[i].DcTable = header[2 + 2 * i] >> 4;
            components[i].AcTable = header[2 + 2 * i] & 15;
            // DC prediction starts at zero in every scan.
            components[i].DcPrediction = 0;
        }

        var spectralStart = header[1 + 2 * count];
        var spectralEnd = header[2 + 2 * count];
        var approximationHigh = header[3 + 2 * count] >> 4;
        var approximationLow = header[3 + 2 * count] & 15;
        // Sequential scans ignore Ss, Se, Ah and Al and always code all 64 coefficients at full
        // precision.
        if (!_progressive)
            (spectralStart, spectralEnd, approximationHigh, approximationLow) = (0, 63, 0, 0);
        // A progressive scan that starts at DC must hold only DC, since DC and AC cannot share a
        // progressive scan.
        if (spectralStart > spectralEnd || spectralEnd > 63 || (spectralStart == 0 && spectralEnd != 0 && _progressive))
            throw new BraretorImageDecodeException("Invalid JPEG spectral selection.");

        // The block decoder is chosen once per scan from the mode, the band start and whether this
        // is a first or a refining pass.
        Action<Component, int> decodeBlock = !_progressive
            ? DecodeBaseline
            : spectralStart == 0
                ? approximationHigh == 0 ? (c, o) => DecodeDcFirst(c, o, approximationLow) : (c, o) => DecodeDcRefine(c, o, approximationLow)
                : approximationHigh == 0 ? (c, o) => DecodeAcFirst(c, o, spectralStart, spectralEnd, approximationLow)
                    : (c, o) => DecodeAcRefine(c, o, spectralStart, spectralEnd, approximationLow);

        foreach (var c in components)
        {
            // The ids are range-checked before indexing. A DC table is needed only for baseline
            // and first DC passes, because DC refinement reads raw bits; an AC table is needed
            // whenever the band goes past 0.
            if (c.DcTable > 3 || c.AcTable > 3
                || spectralStart == 0 && approximationHigh == 0 && _dcTables[c.DcTable] is null
                || spectralEnd > 0 && _acTables[c.AcTable] is null)
                throw new BraretorImageDecodeException("A JPEG scan uses an undefined Huffman table.");
        }

        ResetReader();
        _eobRun = 0;
        // A scan of one component walks its own blocks; an interleaved scan walks MCUs.
        var single = count == 1 ? components[0] : null;
        // A single-component scan covers only data-bearing blocks, while an interleaved scan
        // covers whole MCUs, padding blocks included.
        var units = single is null ? _mcusPerLine * _mcusPerColumn : single.BlocksPerLine * single.BlocksPerColumn;
        var unitsPerLine = single is null ? _mcusPerLine : single.BlocksPerLine;
        for (var unit = 0; unit < units; unit++)
        {
            // A restart comes before every _restartInterval-th unit, never before the first.
            if (_restartInterval > 0 && unit > 0 && unit % _restartInterval == 0)
                Restart(components);
            if (unit % unitsPerLine == 0)
                _ct.ThrowIfCancellationRequested();

            var row = unit / unitsPerLine;
            var column = unit % unitsPerLine;
            if (single is not null)
            {
                // Rows are laid out with the padded line width, so the offset uses
                // BlocksPerLineForMcu and not BlocksPerLine.
                decodeBlock(single, (row * single.BlocksPerLineForMcu + column) * 64);
                continue;
            }

            foreach (var c in components)
            {
                for (var v = 0; v < c.V; v++)
                    for (var h = 0; h < c.H; h++)
                        decodeBlock(c, ((row * c.V + v) * c.BlocksPerLineForMcu + column * c.H + h) * 64);
            }
        }

        // The scan ends at the next marker; the marker loop goes on from there.
        ResetReader();
    }

    private void ResetReader()
    {
        _accumulator = 0;
        _bitCount = 0;
        _markerReached = false;
    }

    /// <summary>At a restart interval: the bits left are dropped, the RSTn marker is passed and the
    /// predictions start again.</summary>
    private void Restart(Component[] components)
    {
        ResetReader();
        var data = _data;
        // Searches forward from the reader's byte position for RSTn, so any unread data left in
        // the interval is dropped.
        while (_position + 1 < data.Length && !(data[_position] == 0xFF && data[_position + 1] is >= 0xD0 and <= 0xD7))
            _position++;
        _position = Math.Min(_position + 2, data.Length);
        foreach (var c in components) c.DcPrediction = 0;
        _eobRun = 0;
    }

    private void Fill()
    {
        var data = _data;
        // Refills while 24 bits or fewer are held, so at least 25 bits are present afterwards.
        while (_bitCount <= 24)
        {
            var b = 0;
            if (!_markerReached && _position < data.Length)
            {
                b = data[_position];
                if (b == 0xFF)
                {
                    // A 0xFF as the last byte is treated as a marker.
                    var next = _position + 1 < data.Length ? data[_position + 1] : 0xD9;
                    if (next == 0x00)
                        _position += 2;
                    else
                    {
                        _markerReached = true;
                        // _position stays on the 0xFF, so NextMarker later finds this marker.
                        b = 0;
                    }
                }
                else
                    _position++;
            }

            // At most 24 valid bits are held before the shift, so no valid bit is pushed out of
            // the 32-bit accumulator.
            _accumulator = _accumulator << 8 | (uint)b;
            _bitCount += 8;
        }
    }

    private int GetBits(int count)
    {
        if (count == 0) return 0;
        if (_bitCount < count) Fill();
        _bitCount -= count;
        return (int)(_accumulator >> _bitCount) & ((1 << count) - 1);
    }

    private bool GetBit() => GetBits(1) != 0;

    /// <summary>A value of <paramref name="size"/> bits, the ones below half the range standing
    /// for negative values (T.81 F.2.2.1 EXTEND).</summary>
    private int Receive(int size)
    {
        if (size > 16) throw new BraretorImageDecodeException("Invalid JPEG coefficient size.");
        var value = GetBits(size);
        // For example, with size 3, value 2 (below 4) becomes 2 - 8 + 1 = -5, while value 6 stays
        // 6.
        return size > 0 && value < 1 << (size - 1) ? value - (1 << size) + 1 : value;
    }

    private int DecodeHuffman(HuffmanTable table)
    {
        // After this, at least 16 bits are held, enough for any code.
        if (_bitCount < 16) Fill();
        // Peeks at the next 8 bits without consuming them.
        var entry = table.Lookup[(int)(_accumulator >> (_bitCount - 8)) & 0xFF];
        if (entry != 0)
        {
            _bitCount -= entry >> 8;
            return entry & 0xFF;
        }

        // Longer codes are tried by length, shortest first; the first prefix that is no greater
        // than MaxCode for its length is the code.
        for (var length = 9; length <= 16; length++)
        {
            var code = (int)(_accumulator >> (_bitCount - length)) & ((1 << length) - 1);
            if (code <= table.MaxCode[length])
            {
                _bitCount -= length;
                return table.Values[table.Offset[length] + code];
            }
        }

        // No code of up to 16 bits matched the bits held.
        throw new BraretorImageDecodeException("Invalid JPEG Huffman code.");
    }

    private void DecodeBaseline(Component c, int offset)
    {
        var coefficients = c.Coefficients;
        // The DC difference comes as a magnitude category, then that many bits, added to the
        // running prediction.
        var size = DecodeHuffman(_dcTables[c.DcTable]!);
        c.DcPrediction += Receive(size);
        coefficients[offset] = (short)c.DcPrediction;
        var ac = _acTables[c.AcTable]!;
        for (var k = 1; k < 64;)
        {
            var rs = DecodeHuffman(ac);
            var run = rs >> 4;
            size = rs & 15;
            // Size 0 with run 15 skips 16 zeros (ZRL); any other run ends the block (EOB).
            if (size == 0)
            {
                if (run != 15) break;
                k += 16;
                continue;
            }

            k += run;
            // Stops a run that would pass the last coefficient instead of writing outside the
            // block.
            if (k > 63) break;
            coefficients[offset + BraretorJpegConstants.ZigZag[k]] = (short)Receive(size);
            k++;
        }
    }

    private void DecodeDcFirst(Component c, int offset, int low)
    {
        c.DcPrediction += Receive(DecodeHuffman(_dcTables[c.DcTable]!));
        // A first DC pass stores the value shifted up by the point transform; later refinement
        // passes fill the lower bits.
        c.Coefficients[offset] = (short)(c.DcPrediction << low);
    }

    private void DecodeDcRefine(Component c, int offset, int low)
    {
        if (GetBit()) c.Coefficients[offset] |= (short)(1 << low);
    }

    private void DecodeAcFirst(Component c, int offset, int start, int end, int low)
    {
        // This block lies inside an end-of-band run and gets no new coefficients.
        if (_eobRun > 0)
        {
            _eobRun--;
            return;
        }

        var ac = _acTables[c.AcTable]!;
        for (var k = start; k <= end;)
        {
            var rs = DecodeHuffman(ac);
            var run = rs >> 4;
            var size = rs & 15;
            if (size == 0)
            {
                if (run < 15)
                {
                    // An end-of-band run: this block and the next ones have nothing more.
                    _eobRun = (1 << run) - 1 + GetBits(run);
                    break;
                }

                k += 16;
                continue;
            }

            k += run;
            if (k > 63) break;
            // Multiplying rather than shifting keeps negative values correct when scaling by the
            // point transform.
            c.Coefficients[offset + BraretorJpegConstants.ZigZag[k]] = (short)(Receive(size) * (1 << low));
            k++;
        }
    }

    /// <summary>Successive approximation of the AC coefficients (T.81 G.1.2.3): one more bit of
    /// the coefficients already nonzero, and new coefficients of magnitude one.</summary>
    private void DecodeAcRefine(Component c, int offset, int start, int end, int low)
    {
        var coefficients = c.Coefficients;
        var plus = 1 << low;
        var minus = -1 << low;
        var k = start;
        if (_eobRun == 0)
        {
            var ac = _acTables[c.AcTable]!;
            for (; k <= end; k++)
            {
                var rs = DecodeHuffman(ac);
                var run = rs >> 4;
                var value = 0;
                if ((rs & 15) != 0)
                    value = GetBit() ? plus : minus;
                else if (run != 15)
                {
                    // This count includes the current block, whose remaining nonzero coefficients
                    // are refined below before the count is decreased.
                    _eobRun = (1 << run) + GetBits(run);
                    break;
                }

                // Passes run zero coefficients (refining the nonzero ones on the way) and stops at
                // the position the new coefficient goes to.
                for (; k <= end; k++)
                {
                    ref var coefficient = ref coefficients[offset + BraretorJpegConstants.ZigZag[k]];
                    if (coefficient != 0)
                        Refine(ref coefficient, plus, minus);
                    else if (--run < 0)
                        break;
                }

                // The new value goes where the zero run ran out; if the band ended first, it is
                // not stored.
                if (value != 0 && k <= end)
                    coefficients[offset + BraretorJpegConstants.ZigZag[k]] = (short)value;
            }
        }

        if (_eobRun > 0)
        {
            for (; k <= end; k++)
            {
                ref var coefficient = ref coefficients[offset + BraretorJpegConstants.ZigZag[k]];
                if (coefficient != 0)
                    Refine(ref coefficient, plus, minus);
            }

            _eobRun--;
        }
    }

    private void Refine(ref short coefficient, int plus, int minus)
    {
        // Every nonzero coefficient takes one correction bit, but it changes the value only if
        // that bit is not yet set, moving the magnitude away from zero.
        if (GetBit() && (coefficient & plus) == 0)
            coefficient = (short)(coefficient + (coefficient >= 0 ? plus : minus));
    }

    /// <summary>Transforms every block, upsamples each component to the image size and converts
    /// the colours.</summary>
    private BraretorImageBuffer Output(IBraretorPixelAllocator allocator)
    {
        var planes = new byte[_components.Length][];
        Span<int> block = stackalloc int[64];
        for (var i = 0; i < _components.Length; i++)
        {
            var c = _components[i];
            var quant = _quant[c.Tq] ?? throw new BraretorImageDecodeException("A JPEG component uses an undefined quantization table.");
            // Sample rows use the padded block width, matching the coefficient layout.
            var stride = c.BlocksPerLineForMcu * 8;
            var samples = new byte[stride * c.BlocksPerColumnForMcu * 8];
            // Only data-bearing blocks are transformed; padding samples stay zero and are never
            // read by Upsample.
            for (var row = 0; row < c.BlocksPerColumn; row++)
            {
                _ct.ThrowIfCancellationRequested();
                for (var column = 0; column < c.BlocksPerLine; column++)
                {
                    var offset = (row * c.BlocksPerLineForMcu + column) * 64;
                    for (var k = 0; k < 64; k++)
                        block[k] = c.Coefficients[offset + k] * quant[k];
                    BraretorIdct.Transform(block, samples, row * 8 * stride + column * 8, stride);
                }
            }

            planes[i] = Upsample(c, samples, stride);
        }

        // clear is false because the loop below writes every pixel.
        var image = BraretorImageBuffer.Create(_width, _height, allocator, clear: false, _options.Limits ?? BraretorImageLimits.Unrestricted);
        var pixels = image.Pixels;
        // Three components are taken as RGB when the Adobe transform is 0 or the component ids are
        // the letters R, G and B.
        var rgb = _components.Length == 3 && (_adobeTransform == 0 || _components[0].Id == 'R' && _components[1].Id == 'G' && _components[2].Id == 'B');
        // Each plane is width by height after upsampling, so one index i addresses all of them.
        for (var i = 0; i < pixels.Length; i++)
        {
            if (_components.Length == 1)
            {
                var y = planes[0][i];
                pixels[i] = new BraretorRgba32(y, y, y);
            }
            else if (rgb)
                pixels[i] = new BraretorRgba32(planes[0][i], planes[1][i], planes[2][i]);
            else if (_components.Length == 3)
                pixels[i] = YCbCrToRgb(planes[0][i], planes[1][i], planes[2][i]);
            else
            {
                // Adobe CMYK is stored inverted (255 = no ink); YCCK is CMY as YCbCr plus K.
                var cmy = _adobeTransform == 2
                    ? YCbCrToRgb(planes[0][i], planes[1][i], planes[2][i])
                    : new BraretorRgba32(planes[0][i], planes[1][i], planes[2][i]);
                int k = planes[3][i];
                // Multiplies each channel by K with rounding: a channel of 200 with K of 128 gives
                // 25727 / 255 = 100.
                pixels[i] = new BraretorRgba32((byte)((cmy.R * k + 127) / 255), (byte)((cmy.G * k + 127) / 255), (byte)((cmy.B * k + 127) / 255));
            }
        }

        return image;
    }

    // JFIF YCbCr to RGB in 16-bit fixed point, rounded as the reference decoder does.
    private const int Fix1_402 = 91881, Fix1_772 = 116130, Fix0_71414 = 46802, Fix0_34414 = 22554, OneHalf = 1 << 15;

    /// <summary>
    /// The constants are the coefficients times 65536. For example, y 100 with Cr 255 gives 100 +
    /// 178 = 278 for red, clamped to 255.
    /// </summary>
    private static BraretorRgba32 YCbCrToRgb(int y, int cb, int cr)
    {
        cb -= 128;
        cr -= 128;
        return new BraretorRgba32(
            BraretorRgba32.ClampToByte(y + ((Fix1_402 * cr + OneHalf) >> 16)),
            BraretorRgba32.ClampToByte(y + ((-Fix0_34414 * cb - Fix0_71414 * cr + OneHalf) >> 16)),
            BraretorRgba32.ClampToByte(y + ((Fix1_772 * cb + OneHalf) >> 16)));
    }

    /// <summary>
    /// The component at image size. Half width, half height or both use the triangle ("fancy")
    /// filter: each output sample weighs its nearest input 3:1 against the next one,
    /// edges repeating; other factors repeat samples.
    /// </summary>
    private byte[] Upsample(Component c, byte[] samples, int stride)
    {
        var width = _width;
        var height = _height;
        var output = new byte[width * height];
        // The component's sampled size, rounded up as in ReadFrame.
        var sampledWidth = (width * c.H + _hMax - 1) / _hMax;
        var sampledHeight = (height * c.V + _vMax - 1) / _vMax;
        var hFactor = _hMax / c.H;
        var vFactor = _vMax / c.V;
        // The triangle filter is used only when each factor divides exactly and the ratio is 2 on
        // one or both axes.
        var fancy = _hMax % c.H == 0 && _vMax % c.V == 0 && (hFactor, vFactor) is (2, 1) or (2, 2) or (1, 2);
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            if (!fancy)
            {
                // Nearest-sample replication, clamped to the last sampled row and column.
                var sy = Math.Min(y * c.V / _vMax, sampledHeight - 1);
                for (var x = 0; x < width; x++)
                    output[row + x] = samples[sy * stride + Math.Min(x * c.H / _hMax, sampledWidth - 1)];
                continue;
            }

            // With vFactor 2, output rows 2n and 2n+1 both centre on input row n.
            var inRow = y / vFactor;
            var near = inRow * stride;
            // The row weighed 1:3 against the nearest: above for even output rows, below for odd.
            var far = vFactor == 1 ? near : Math.Clamp(inRow + ((y & 1) == 0 ? -1 : 1), 0, sampledHeight - 1) * stride;
            int Sum(int column)
            {
                column = Math.Clamp(column, 0, sampledWidth - 1);
                // Returns one sample when only the width is halved, or 3*near + far, four times a
                // sample, when the height is halved.
                return vFactor == 1 ? samples[near + column] : 3 * samples[near + column] + samples[far + column];
            }

            if (hFactor == 1)
            {
                // Vertical only: the row above is rounded down, the row below up.
                for (var x = 0; x < width; x++)
                    output[row + x] = (byte)((Sum(x) + ((y & 1) == 0 ? 1 : 2)) >> 2);
                continue;
            }

            for (var x = 0; x < width; x++)
            {
                // Even output columns pair with the column to the left, odd ones with the column
                // to the right.
                var column = x >> 1;
                var neighbour = (x & 1) == 0 ? column - 1 : column + 1;
                var value = 3 * Sum(column) + Sum(neighbour);
                output[row + x] = vFactor == 1
                    ? (byte)((value + ((x & 1) == 0 ? 1 : 2)) >> 2)
                    : (byte)((value + ((x & 1) == 0 ? 8 : 7)) >> 4);
            }
        }

        return output;
    }
}
