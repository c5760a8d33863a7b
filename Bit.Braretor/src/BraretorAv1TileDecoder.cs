/*
 * Decodes one AV1 tile of a frame into the planes and mode-information grids of a
 * BraretorAv1Frame. DecodeTile resets the CDFs and contexts, then walks superblocks in raster
 * order; for each it reads loop-restoration units and recurses through DecodePartition into
 * DecodeBlock. DecodeBlock reads the block's mode info, palette colour maps and transform sizes,
 * then calls ComputePrediction (intra block copy) and Residual. Residual visits each transform
 * block; there intra or palette prediction runs first, then Coeffs, Reconstruct and
 * InverseTransform2D add the residual into the plane. The per-block fields such as _miRow,
 * _miSize, _txSize and _skip are set by DecodeBlock and read by every later step, so calls must
 * keep this order.
 */
using System;
using Bit.Braretor;
namespace Bit.Braretor;
/// <summary>
/// AV1 entropy parser and intra-block parser/reconstructor (AV1 specification
/// <c>decode_tile</c> through <c>decode_block</c>). This stage consumes tile
/// entropy data, populates mode-information grids, and reconstructs keyframe
/// samples: intra, palette and intra block copy prediction, coefficient
/// decoding, dequantisation and inverse transforms.
/// </summary>
internal sealed partial class BraretorAv1TileDecoder
{
    /// <summary>
    /// Partition symbols, also used as the row index into PartitionSubsize (partition * BlockSizes
    /// + bSize); the vertical four-way split is value 9 and is handled by the switch's default
    /// case.
    /// </summary>
    private const int PartitionNone = 0, PartitionHorz = 1, PartitionVert = 2, PartitionSplit = 3, PartitionHorzA = 4, PartitionHorzB = 5, PartitionVertA = 6, PartitionVertB = 7, PartitionHorz4 = 8;
    private const int Block4x4 = 0, Block8x8 = 3, Block64x64 = 12, Block128x128 = 15, BlockSizes = 22;
    private const int DcPred = 0, SmoothPred = 9, SmoothVPred = 10, SmoothHPred = 11, UvCflPred = 13;
    /// <summary>
    /// Transform sizes index the TxWidth, TxHeight and log2 tables; TxSizes (19) is the sentinel
    /// that FindTxSize returns when no size matches.
    /// </summary>
    private const int Tx4x4 = 0, Tx8x8 = 1, Tx16x16 = 2, Tx32x32 = 3, Tx64x64 = 4, Tx4x8 = 5, Tx8x4 = 6, Tx8x16 = 7, Tx16x8 = 8, Tx16x32 = 9, Tx32x16 = 10, Tx32x64 = 11, Tx64x32 = 12, Tx4x16 = 13, Tx16x4 = 14, Tx8x32 = 15, Tx32x8 = 16, Tx16x64 = 17, Tx64x16 = 18, TxSizes = 19;
    /// <summary>
    /// Transform types: values below Idtx are two-dimensional kernels, and from VDct on one
    /// direction is identity; GetTxClass and the Row/Col kernel tests depend on this grouping.
    /// </summary>
    private const int DctDct = 0, AdstDct = 1, DctAdst = 2, AdstAdst = 3, FlipAdstDct = 4, DctFlipAdst = 5, FlipAdstFlipAdst = 6, AdstFlipAdst = 7, FlipAdstAdst = 8, Idtx = 9, VDct = 10, HDct = 11, VAdst = 12, HAdst = 13, VFlipAdst = 14, HFlipAdst = 15;
    private const int TxModeSelect = 2, SegLvlSkip = 6, RestoreNone = 0, RestoreWiener = 1, RestoreSgrproj = 2;
    private readonly BraretorAv1Frame _f; private readonly BraretorAv1SequenceHeader _seq; private readonly BraretorAv1FrameHeader _hdr;
    /// <summary>
    /// _sbSize4 is the superblock edge in 4x4 units (32 or 16), and _sbMask gives a position inside
    /// the superblock. _readDeltas is set at the start of every superblock and cleared after the
    /// first block reads its delta q and delta lf.
    /// </summary>
    private readonly int _sbSize4, _sbMask; private int _miRowStart, _miRowEnd, _miColStart, _miColEnd, _currentQIndex; private bool _readDeltas;
    /// <summary>
    /// _cdf holds every adaptive CDF for the tile: the non-coefficient defaults start at 0 and one
    /// coefficient set of 3999 entries starts at 2737, so 2737 + 3999 = 6736 entries.
    /// </summary>
    private readonly ushort[] _cdf = new ushort[6736]; private readonly BraretorAv1SymbolReader _sr = new();
    /// <summary>
    /// _deltaLF carries the running loop-filter deltas across blocks; _refSgrXqd and _refLrWiener
    /// hold the last decoded restoration values per plane, and each new unit is coded relative to
    /// them.
    /// </summary>
    private readonly int[] _deltaLF = new int[4]; private readonly int[,] _refSgrXqd = new int[3, 2]; private readonly int[,,] _refLrWiener = new int[3, 2, 3];
    /// <summary>
    /// Per-plane coefficient contexts indexed in that plane's 4x4 units: level holds the capped
    /// coefficient sum and dc the DC sign category of the last transform block that covered each
    /// column or row.
    /// </summary>
    private readonly byte[][] _aboveLevel = new byte[3][], _aboveDc = new byte[3][], _leftLevel = new byte[3][], _leftDc = new byte[3][];
    /// <summary>
    /// _blockDecoded holds one flag grid per plane, covering one superblock plus a one-entry border
    /// on the top and left, and answers above-right and below-left availability. The band palettes
    /// keep 8 colours per mi for the last 32 mi rows, indexed by row &amp; 31.
    /// </summary>
    private readonly int _bdStride; private readonly byte[][] _blockDecoded = new byte[3][]; private readonly ushort[] _bandPaletteY, _bandPaletteU;
    private int _miRow, _miCol, _miSize, _bw4, _bh4; private bool _hasChroma, _availU, _availL, _availUChroma, _availLChroma;
    private bool _skip, _lossless, _useIntrabc, _isInter; private int _segmentId; private int _yMode, _uvMode;
    private int _angleDeltaY, _angleDeltaUV, _cflAlphaU, _cflAlphaV; private bool _useFilterIntra; private int _filterIntraMode;
    private int _paletteSizeY, _paletteSizeUV; private readonly int[] _paletteY = new int[8], _paletteU = new int[8], _paletteV = new int[8];
    /// <summary>
    /// Colour index maps always use a row stride of 64, whatever the block width.
    /// </summary>
    private readonly byte[] _colorMapY = new byte[64 * 64]; private readonly byte[] _colorMapUV = new byte[64 * 64];
    private int _mvRow, _mvCol; private int _txSize; private int _maxLumaW, _maxLumaH;
    /// <summary>
    /// Candidate stack for intra block copy vectors, filled by AddRefMvCandidate up to 8 entries,
    /// with a matching weight for each.
    /// </summary>
    private readonly int[] _stackRow = new int[8], _stackCol = new int[8], _weightStack = new int[8];
    /// <summary>
    /// Edge buffers for intra prediction: index 15 holds the above-left corner, and samples start
    /// at 16; upsampling also writes index 14.
    /// </summary>
    private int _numMvFound; private readonly int[] _aboveRow = new int[416]; private readonly int[] _leftCol = new int[416];
    /// <summary>
    /// _edge is scratch for edge filtering and upsampling; _interIntermediate holds the horizontal
    /// pass of intra block copy, h + 7 rows of w samples.
    /// </summary>
    private readonly int[] _edge = new int[80 + 320]; private readonly int[] _interIntermediate = new int[68 * 256];
    /// <summary>
    /// _quant holds decoded levels at scan positions, _dequant holds dequantised values on a grid
    /// no wider than 32, _residual holds the inverse-transform output (W x H, stride W), and _t is
    /// the one-dimensional transform buffer.
    /// </summary>
    private readonly int[] _quant = new int[1024], _dequant = new int[1024], _residual = new int[64 * 64], _t = new int[64];
    /// <summary>
    /// Set by Coeffs and read by GetScan and Reconstruct for the same transform block; the max row
    /// and column bound the nonzero region so Reconstruct can skip all-zero rows and columns.
    /// </summary>
    private int _planeTxType, _maxQuantRow, _maxQuantCol;
    public BraretorAv1TileDecoder(BraretorAv1Frame frame)
    {
        _f = frame; _seq = frame.Seq; _hdr = frame.Hdr; _sbSize4 = _seq.Use128x128Superblock ? 32 : 16; _sbMask = _sbSize4 - 1;
        // Context arrays get 32 spare entries beyond the luma width and height in 4x4 units, so
        // writes that run past the frame edge by a partial block stay in range.
        int above = frame.Planes[0].Stride / 4 + 32; int left = frame.Planes[0].Height / 4 + 32;
        for (int p = 0; p < frame.NumPlanes; p++) { _aboveLevel[p] = new byte[above]; _aboveDc[p] = new byte[above]; _leftLevel[p] = new byte[left]; _leftDc[p] = new byte[left]; }
        // Flag rows span x from -1 to _sbSize4 inclusive after the +1 offset, so one above-right
        // entry past the superblock fits; the extra entry is slack.
        _bdStride = _sbSize4 + 3;
        for (int p = 0; p < frame.NumPlanes; p++) _blockDecoded[p] = new byte[_bdStride * _bdStride];
        // One band row per mi row modulo 32, times MiCols, times 8 palette entries.
        _bandPaletteY = new ushort[32 * _f.MiCols * 8]; _bandPaletteU = new ushort[32 * _f.MiCols * 8];
    }
    private static int Clip3(int lo, int hi, int x) => x < lo ? lo : (x > hi ? hi : x);
    /// <summary>
    /// Clamps to the sample range of the frame's bit depth, for example 0..1023 at 10 bits.
    /// </summary>
    private int Clip1(int x) { int max = (1 << _f.BitDepth) - 1; return x < 0 ? 0 : (x > max ? max : x); }
    /// <summary>
    /// Rounds half up when shifting right by n; n = 0 returns x unchanged, for example Round2(5,1)
    /// = 3.
    /// </summary>
    private static int Round2(int x, int n) => n == 0 ? x : ((x + (1 << (n - 1))) >> n);
    /// <summary>
    /// Rounds the magnitude and restores the sign, so Round2Signed(-5,1) = -3 rather than -2.
    /// </summary>
    private static int Round2Signed(int x, int n) => x < 0 ? -Round2(-x, n) : Round2(x, n);
    private static int BlockWidth(int bsize) => BraretorAv1Tables.Num4x4BlocksWide[bsize] << 2;
    private static int BlockHeight(int bsize) => BraretorAv1Tables.Num4x4BlocksHigh[bsize] << 2;
    /// <summary>
    /// Tests the current tile's bounds, not the frame's, so neighbours in another tile count as
    /// unavailable.
    /// </summary>
    private bool IsInside(int r, int c) => c >= _miColStart && c < _miColEnd && r >= _miRowStart && r < _miRowEnd;
    /// <summary>
    /// Row-major index into every per-mi frame grid, such as YModes, Skips and MiSizes.
    /// </summary>
    private int Mi(int r, int c) => r * _f.MiCols + c;
    /// <summary>
    /// Must be called once per tile; all context and CDF state restarts here, so tiles don't depend
    /// on each other's adaptation.
    /// </summary>
    public void DecodeTile(byte[] data, int start, int size, int tileRow, int tileCol, System.Threading.CancellationToken cancellationToken)
    {
        _miRowStart = _hdr.MiRowStarts[tileRow]; _miRowEnd = _hdr.MiRowStarts[tileRow + 1]; _miColStart = _hdr.MiColStarts[tileCol]; _miColEnd = _hdr.MiColStarts[tileCol + 1];
        _currentQIndex = _hdr.BaseQIdx;
        // Each tile starts from the default CDFs, so adaptation from an earlier tile never carries
        // over.
        System.ReadOnlySpan<ushort> defaults = BraretorAv1Cdf.DefaultNonCoeff; defaults.CopyTo(_cdf);
        // Chooses one of four coefficient CDF sets by base_q_idx, for example 100 falls in the
        // third band (set 2).
        int coeffCdfSet = _hdr.BaseQIdx <= 20 ? 0 : (_hdr.BaseQIdx <= 60 ? 1 : (_hdr.BaseQIdx <= 120 ? 2 : 3));
        defaults = BraretorAv1Cdf.DefaultCoeff; defaults.Slice(coeffCdfSet * 3999, 3999).CopyTo(_cdf.AsSpan(2737));
        _sr.Init(data, start, size, _hdr.DisableCdfUpdate);
        // Above contexts are cleared once per tile, while left contexts are cleared at the start
        // of each superblock row.
        for (int p = 0; p < _f.NumPlanes; p++) { System.Array.Clear(_aboveLevel[p]); System.Array.Clear(_aboveDc[p]); }
        System.Array.Clear(_deltaLF);
        // Each plane's restoration references restart at the table midpoints, so the first unit in
        // the tile is coded relative to those.
        for (int p = 0; p < _f.NumPlanes; p++)
            for (int j = 0; j < 2; j++)
            {
                _refSgrXqd[p, j] = BraretorAv1Tables.SgrprojXqdMid[j];
                for (int i = 0; i < 3; i++) _refLrWiener[p, j, i] = BraretorAv1Tables.WienerTapsMid[i];
            }
        int bSize = _seq.Use128x128Superblock ? Block128x128 : Block64x64;
        for (int r = _miRowStart; r < _miRowEnd; r += _sbSize4)
        {
            // Cancellation is checked once per superblock row, so a request takes effect only
            // between rows.
            cancellationToken.ThrowIfCancellationRequested();
            for (int p = 0; p < _f.NumPlanes; p++) { System.Array.Clear(_leftLevel[p]); System.Array.Clear(_leftDc[p]); }
            for (int c = _miColStart; c < _miColEnd; c += _sbSize4)
            {
                // The order matters: deltas are armed for the superblock's first block, decoded
                // flags are reset before any prediction, and restoration units are read before the
                // partition tree, following the bitstream order.
                _readDeltas = _hdr.DeltaQPresent; ClearBlockDecodedFlags(r, c); ReadLr(r, c, bSize); DecodePartition(r, c, bSize);
            }
        }
    }
    /// <summary>
    /// Seeds the availability flags for one superblock. Row -1 is marked decoded for columns still
    /// inside the tile, and column -1 for rows still inside it; every interior entry starts at 0
    /// and is set by TransformBlock as transform blocks finish.
    /// </summary>
    private void ClearBlockDecodedFlags(int r, int c)
    {
        for (int plane = 0; plane < _f.NumPlanes; plane++)
        {
            int sx = plane > 0 ? _f.SubX : 0, sy = plane > 0 ? _f.SubY : 0;
            // Counts the 4x4 columns and rows left in the tile from this superblock, in plane
            // units; for example 10 luma columns left with SubX = 1 gives 5.
            int planeMiCols = (_miColEnd - c) >> sx, planeMiRows = (_miRowEnd - r) >> sy;
            byte[] flags = _blockDecoded[plane];
            for (int y = -1; y <= (_sbSize4 >> sy); y++) for (int x = -1; x <= (_sbSize4 >> sx); x++)
            {
                byte value = 0;
                if (y < 0 && x < planeMiCols) value = 1;
                else if (x < 0 && y < planeMiRows) value = 1;
                flags[(y + 1) * _bdStride + x + 1] = value;
            }
            // Clears the entry at column -1 on the row just below the superblock, so the bottom
            // transform row never treats its below-left as available.
            flags[((_sbSize4 >> sy) + 1) * _bdStride] = 0;
        }
    }
    /// <summary>
    /// Converts (y, x), relative to the superblock and starting at -1, into the padded flag index.
    /// </summary>
    private bool BlockDecoded(int plane, int y, int x) => _blockDecoded[plane][(y + 1) * _bdStride + x + 1] != 0;
    /// <summary>
    /// Reads one partition symbol for a square block and recurses or emits blocks. Blocks whose
    /// origin lies outside the frame are dropped, and partial blocks at the frame edge get a
    /// reduced or forced choice.
    /// </summary>
    private void DecodePartition(int r, int c, int bSize)
    {
        if (r >= _f.MiRows || c >= _f.MiCols) return;
        bool availUp = IsInside(r - 1, c), availLeft = IsInside(r, c - 1);
        // Sizes are in 4x4 units: a 64x64 block gives num4x4 16, half 8 and quarter 4.
        int num4x4 = BraretorAv1Tables.Num4x4BlocksWide[bSize], half = num4x4 >> 1, quarter = half >> 1;
        // True when the lower or right half starts inside the frame; when either is false the
        // partition is coded with fewer choices.
        bool hasRows = r + half < _f.MiRows, hasCols = c + half < _f.MiCols;
        int partition;
        // Blocks below Block8x8 are never split, so no symbol is read for them.
        if (bSize < Block8x8) partition = PartitionNone;
        else
        {
            byte log2 = BraretorAv1Tables.MiWidthLog2[bSize];
            // The context bits record whether the above neighbour is narrower, or the left
            // neighbour shorter, than this block; ctx = left * 2 + above ranges 0..3.
            int above = (availUp && BraretorAv1Tables.MiWidthLog2[_f.MiSizes[Mi(r - 1, c)]] < log2) ? 1 : 0;
            int left = (availLeft && BraretorAv1Tables.MiHeightLog2[_f.MiSizes[Mi(r, c - 1)]] < log2) ? 1 : 0;
            int ctx = left * 2 + above; int off, symbols;
            // Each width class has its own CDF slice with symbols + 1 entries per context: log2 1
            // uses 4 symbols, 2 to 4 use 10, and larger blocks use 8.
            if (log2 == 1) { off = 794 + ctx * 5; symbols = 4; }
            else if (log2 == 2) { off = 814 + ctx * 11; symbols = 10; }
            else if (log2 == 3) { off = 858 + ctx * 11; symbols = 10; }
            else if (log2 == 4) { off = 902 + ctx * 11; symbols = 10; }
            else { off = 946 + ctx * 9; symbols = 8; }
            if (hasRows && hasCols) partition = _sr.Read(_cdf, off, symbols);
            else if (hasCols)
            {
                // Only the top half is inside the frame, so the choice narrows to split or
                // horizontal. p adds the probability mass of symbols 2, 3, 4, 6, 7 and, except for
                // 128x128, 9, and that mass sets the single boolean that is read.
                int p = P(off, 2) + P(off, 3) + P(off, 4) + P(off, 6) + P(off, 7) + (bSize != Block128x128 ? P(off, 9) : 0);
                partition = _sr.ReadBoolWithProbability((uint)(32768-p)) == 1 ? PartitionSplit : PartitionHorz;
            }
            else if (hasRows)
            {
                // The mirror case for when only the left half is inside: the boolean picks split
                // or vertical, using the mass of symbols 1, 3, 4, 5, 6 and, except for 128x128, 8.
                int p = P(off, 1) + P(off, 3) + P(off, 4) + P(off, 5) + P(off, 6) + (bSize != Block128x128 ? P(off, 8) : 0);
                partition = _sr.ReadBoolWithProbability((uint)(32768-p)) == 1 ? PartitionSplit : PartitionVert;
            }
            else partition = PartitionSplit;
        }
        byte subSize = BraretorAv1Tables.PartitionSubsize[partition * BlockSizes + bSize], splitSize = BraretorAv1Tables.PartitionSubsize[PartitionSplit * BlockSizes + bSize];
        // The table returns an out-of-range value for a partition that isn't allowed at this size,
        // which is treated as corrupt input.
        if (subSize >= BlockSizes) throw new BraretorImageDecodeException("Invalid AV1 partition.");
        switch (partition)
        {
            case PartitionNone: DecodeBlock(r, c, subSize); break;
            // The second half of a horizontal or vertical split is decoded only when it starts
            // inside the frame.
            case PartitionHorz: DecodeBlock(r, c, subSize); if (hasRows) DecodeBlock(r + half, c, subSize); break;
            case PartitionVert: DecodeBlock(r, c, subSize); if (hasCols) DecodeBlock(r, c + half, subSize); break;
            case PartitionSplit: DecodePartition(r, c, subSize); DecodePartition(r, c + half, subSize); DecodePartition(r + half, c, subSize); DecodePartition(r + half, c + half, subSize); break;
            case PartitionHorzA: DecodeBlock(r, c, splitSize); DecodeBlock(r, c + half, splitSize); DecodeBlock(r + half, c, subSize); break;
            case PartitionHorzB: DecodeBlock(r, c, subSize); DecodeBlock(r + half, c, splitSize); DecodeBlock(r + half, c + half, splitSize); break;
            case PartitionVertA: DecodeBlock(r, c, splitSize); DecodeBlock(r + half, c, splitSize); DecodeBlock(r, c + half, subSize); break;
            case PartitionVertB: DecodeBlock(r, c, subSize); DecodeBlock(r, c + half, splitSize); DecodeBlock(r + half, c + half, splitSize); break;
            // Horizontal four-way split: the fourth strip is skipped when it falls below the
            // frame, and the default case is the vertical four-way split handled the same way.
            case PartitionHorz4: DecodeBlock(r, c, subSize); DecodeBlock(r + quarter, c, subSize); DecodeBlock(r + quarter * 2, c, subSize); if (r + quarter * 3 < _f.MiRows) DecodeBlock(r + quarter * 3, c, subSize); break;
            default: DecodeBlock(r, c, subSize); DecodeBlock(r, c + quarter, subSize); DecodeBlock(r, c + quarter * 2, subSize); if (c + quarter * 3 < _f.MiCols) DecodeBlock(r, c + quarter * 3, subSize); break;
        }
    }
    /// <summary>
    /// Returns a symbol's mass as the difference of neighbouring CDF entries, or the first entry
    /// for symbol 0; entries 100 and 300 give P(off,1) = 200.
    /// </summary>
    private int P(int cdfOffset, int symbol)
    {
        ushort value = _cdf[cdfOffset + symbol]; int previous = symbol > 0 ? _cdf[cdfOffset + symbol - 1] : 0; return value - previous;
    }
    /// <summary>
    /// Decodes one block at mi (r, c) of size subSize. The order of steps is fixed: syntax reads,
    /// mode grids, prediction and residual, then the remaining grids and band palettes.
    /// </summary>
    private void DecodeBlock(int r, int c, int subSize)
    {
        _miRow = r; _miCol = c; _miSize = subSize; _bw4 = BraretorAv1Tables.Num4x4BlocksWide[subSize]; _bh4 = BraretorAv1Tables.Num4x4BlocksHigh[subSize];
        // With subsampling, a 4-wide or 4-high block on an even row or column carries no chroma;
        // the odd partner holds it. A 4x4 at r = 2 with SubY = 1 has none, while one at r = 3, c =
        // 3 does.
        if (_bh4 == 1 && _f.SubY == 1 && (r & 1) == 0) _hasChroma = false;
        else if (_bw4 == 1 && _f.SubX == 1 && (c & 1) == 0) _hasChroma = false;
        else _hasChroma = _f.NumPlanes > 1;
        _availU = IsInside(r - 1, c); _availL = IsInside(r, c - 1); _availUChroma = _availU; _availLChroma = _availL;
        if (_hasChroma)
        {
            // The chroma block of a 4-high odd-row block also covers the row above, so chroma
            // above-availability looks two mi rows up; the same holds for columns.
            if (_f.SubY == 1 && _bh4 == 1) _availUChroma = IsInside(r - 2, c);
            if (_f.SubX == 1 && _bw4 == 1) _availLChroma = IsInside(r, c - 2);
        }
        else { _availUChroma = false; _availLChroma = false; }
        // Mode info, palette colour maps and transform sizes are read in that order; a skipped
        // block zeroes its coefficient contexts because it decodes no coefficients.
        IntraFrameModeInfo(); PaletteTokens(); ReadBlockTxSize(); if (_skip) ResetBlockContext(_bw4, _bh4);
        // Grid writes are clipped to the frame for blocks that stick out past the right or bottom
        // edge.
        int xMis = System.Math.Min(c + _bw4, _f.MiCols), yMis = System.Math.Min(r + _bh4, _f.MiRows);
        for (int yy = r; yy < yMis; yy++)
        {
            int rowBase = yy * _f.MiCols;
            for (int xx = c; xx < xMis; xx++)
            {
                // Modes are stored before prediction and residual, so edge-filter tests and chroma
                // transform-type lookups see this block's modes; vectors are stored only for intra
                // block copy blocks.
                _f.YModes[rowBase + xx] = (byte)_yMode; if (_hasChroma) _f.UVModes[rowBase + xx] = (byte)_uvMode;
                _f.RefFrames0[rowBase + xx] = 0;
                if (_isInter) { _f.MvRows[rowBase + xx] = (short)_mvRow; _f.MvCols[rowBase + xx] = (short)_mvCol; }
            }
        }
        ComputePrediction();
        Residual();
        // IsInters, Skips, MiSizes and the segment and palette data are written only after the
        // residual, so later blocks read them as neighbour context.
        for (int yy = r; yy < yMis; yy++) { int rowBase = yy * _f.MiCols;
            for (int xx = c; xx < xMis; xx++) { _f.IsInters[rowBase + xx] = (byte)(_isInter ? 1 : 0); _f.Skips[rowBase + xx] = (byte)(_skip ? 1 : 0); _f.MiSizes[rowBase + xx] = (byte)_miSize; _f.SegmentIds[rowBase + xx] = (byte)_segmentId; _f.PaletteSizesY[rowBase + xx] = (byte)_paletteSizeY; _f.PaletteSizesUV[rowBase + xx] = (byte)_paletteSizeUV; if (_f.DeltaLFs is { } deltaLFs) for (int i = 0; i < 4; i++) deltaLFs[(rowBase + xx) * 4 + i] = (sbyte)_deltaLF[i]; }
            // Band palettes are kept for the last 32 mi rows only, which is enough for
            // GetPaletteCache to read the row above and the current row.
            int bandBase = (yy & 31) * _f.MiCols;
            for (int xx = c; xx < xMis; xx++)
            {
                for (int idx = 0; idx < _paletteSizeY; idx++) _bandPaletteY[(bandBase + xx) * 8 + idx] = (ushort)_paletteY[idx];
                for (int idx = 0; idx < _paletteSizeUV; idx++) _bandPaletteU[(bandBase + xx) * 8 + idx] = (ushort)_paletteU[idx];
            }
        }
    }
    /// <summary>
    /// Zeroes the above and left coefficient contexts under the block in each plane it carries.
    /// Coordinates shift by subsampling: miCol 6 with bw4 2 and SubX 1 clears chroma column 3 only.
    /// </summary>
    private void ResetBlockContext(int bw4, int bh4)
    {
        for (int plane = 0; plane < 1 + (_hasChroma?2:0); plane++)
        {
            int sx = plane > 0 ? _f.SubX : 0, sy = plane > 0 ? _f.SubY : 0;
            for (int i = _miCol >> sx; i < (_miCol + bw4) >> sx; i++) { _aboveLevel[plane][i] = 0; _aboveDc[plane][i] = 0; }
            for (int i = _miRow >> sy; i < (_miRow + bh4) >> sy; i++) { _leftLevel[plane][i] = 0; _leftDc[plane][i] = 0; }
        }
    }
    /// <summary>
    /// Reads intra-frame mode info in bitstream order. The segment id comes before or after skip
    /// depending on SegIdPreSkip, then CDEF, delta q and delta lf, then either the intra block copy
    /// vector or the luma and chroma modes, palette and filter intra.
    /// </summary>
    private void IntraFrameModeInfo()
    {
        _skip = false; if (_hdr.SegIdPreSkip) IntraSegmentId();
        ReadSkip(); if (!_hdr.SegIdPreSkip) IntraSegmentId();
        // Clearing _readDeltas here means only the first block of each superblock reads delta q
        // and delta lf.
        ReadCdef(); ReadDeltaQIndex(); ReadDeltaLf(); _readDeltas = false;
        _useIntrabc = _hdr.AllowIntrabc && _sr.Read(_cdf, 791, 2) == 1;
        _paletteSizeY = 0; _paletteSizeUV = 0; _useFilterIntra = false; _angleDeltaY = 0; _angleDeltaUV = 0;
        // Intra block copy blocks use DC for both modes, get a vector, and return before palette
        // and filter intra, so those stay off.
        if (_useIntrabc) { _isInter = true; _yMode = DcPred; _uvMode = DcPred; FindMvStackAndAssignMv(); return; }
        _isInter = false;
        // Neighbour luma modes, or DC when a neighbour is unavailable, map to a small context; the
        // CDF for (above, left) starts at (above * 5 + left) * 14 and has 13 symbols.
        byte above = BraretorAv1Tables.IntraModeContext[_availU ? _f.YModes[Mi(_miRow-1,_miCol)] : DcPred];
        byte left = BraretorAv1Tables.IntraModeContext[_availL ? _f.YModes[Mi(_miRow,_miCol-1)] : DcPred];
        _yMode = _sr.Read(_cdf, (above * 5 + left) * 14, 13);
        IntraAngleInfoY();
        if (_hasChroma)
        {
            // Chroma-from-luma is allowed when the block's longer side is at most 32, or for
            // lossless blocks only when the chroma residual is 4x4; the mode is then read from a
            // 14-symbol CDF rather than a 13-symbol one.
            bool cfl = _lossless ? GetPlaneResidualSize(_miSize, 1) == Block4x4 : (System.Math.Max(BlockWidth(_miSize), BlockHeight(_miSize)) <= 32);
            _uvMode = cfl ? _sr.Read(_cdf, 532 + _yMode * 15, 14) : _sr.Read(_cdf, 350 + _yMode * 14, 13);
            if (_uvMode == UvCflPred) ReadCflAlphas();
            IntraAngleInfoUv();
        }
        else _uvMode = DcPred;
        if (_miSize >= Block8x8 && BlockWidth(_miSize) <= 64 && BlockHeight(_miSize) <= 64 && _hdr.AllowScreenContentTools) PaletteModeInfo();
        FilterIntraModeInfo();
    }
    /// <summary>
    /// Sets the segment and the lossless flag that follows from it; with segmentation off the
    /// segment is 0.
    /// </summary>
    private void IntraSegmentId() { if (_hdr.SegmentationEnabled) ReadSegmentId(); else _segmentId = 0; _lossless = _hdr.LosslessArray[_segmentId]; }
    private void ReadSegmentId()
    {
        // Neighbour segment ids, with -1 where unavailable; the above-left one is used only when
        // both above and left exist.
        int prevUL = (_availU && _availL) ? _f.SegmentIds[Mi(_miRow-1,_miCol-1)] : -1, prevU = _availU ? _f.SegmentIds[Mi(_miRow-1,_miCol)] : -1, prevL = _availL ? _f.SegmentIds[Mi(_miRow,_miCol-1)] : -1;
        // The prediction takes whichever of above and left exists; when both exist it takes above
        // if above-left matches above, otherwise left. For example UL = 2, U = 2, L = 5 predicts
        // 2.
        int predicted = prevU == -1 ? (prevL == -1 ? 0 : prevL) : (prevL == -1 ? prevU : (prevUL == prevU ? prevU : prevL));
        // Skipped blocks take the predicted id without reading anything.
        if (_skip) { _segmentId = predicted; return; }
        // Context 2 when all three neighbours agree, 1 when any two agree, and 0 otherwise or when
        // above-left is missing.
        int ctx = prevUL < 0 ? 0 : ((prevUL == prevU && prevUL == prevL) ? 2 : ((prevUL == prevU || prevUL == prevL || prevU == prevL) ? 1 : 0));
        int diff = _sr.Read(_cdf, 982 + ctx * 9, 8);
        _segmentId = System.Math.Clamp(NegDeinterleave(diff, predicted, _hdr.LastActiveSegId + 1), 0, 7);
    }
    /// <summary>
    /// Maps a coded difference to a value near the reference, alternating down and up. With
    /// reference 3 and max 8, diffs 0, 1, 2 give 3, 4, 2, and diff 7, past 2 * 3, passes through as
    /// 7.
    /// </summary>
    private static int NegDeinterleave(int diff, int reference, int max)
    {
        // A reference at either end can only move one way: reference 0 returns diff unchanged, and
        // a reference at max - 1 counts down from the top.
        if (reference == 0) return diff; if (reference >= max - 1) return max - diff - 1;
        return (2 * reference) < max ? (diff <= 2*reference ? ((diff & 1) == 0 ? reference - (diff >> 1) : reference + ((diff + 1) >> 1)) : diff) : (diff <= 2*(max-reference-1) ? ((diff & 1) == 0 ? reference - (diff >> 1) : reference + ((diff + 1) >> 1)) : (max - (diff + 1)));
    }
    private bool SegFeatureActive(int feature) => _hdr.SegmentationEnabled && _hdr.FeatureEnabled[_segmentId, feature];
    /// <summary>
    /// With SegIdPreSkip set, a segment that has the skip feature forces skip without reading;
    /// otherwise the context counts skipped neighbours, 0..2.
    /// </summary>
    private void ReadSkip()
    {
        if (_hdr.SegIdPreSkip && SegFeatureActive(SegLvlSkip)) { _skip = true; return; }
        int ctx = 0; if (_availU) ctx += _f.Skips[Mi(_miRow-1,_miCol)]; if (_availL) ctx += _f.Skips[Mi(_miRow,_miCol-1)];
        _skip = _sr.Read(_cdf, 1189 + ctx * 3, 2) == 1;
    }
    /// <summary>
    /// Reads one CDEF index per 64x64 area (16 mi). It reads only while that area's entry is still
    /// -1 and never for skipped blocks; a block larger than 64x64 copies the value to each area it
    /// covers inside the frame.
    /// </summary>
    private void ReadCdef()
    {
        if (_skip || _hdr.CodedLossless || !_seq.EnableCdef || _hdr.AllowIntrabc) return;
        int r = _miRow & ~15, c = _miCol & ~15;
        int idx = (r >> 4) * _f.CdefStride + (c >> 4);
        if (_f.CdefIdx[idx] != -1) return;
        sbyte v = (sbyte)_sr.ReadLiteral(_hdr.CdefBits);
        for (int rr = r; rr < r + _bh4 && rr < _f.MiRows; rr += 16)
            for (int cc = c; cc < c + _bw4 && cc < _f.MiCols; cc += 16) _f.CdefIdx[(rr >> 4) * _f.CdefStride + (cc >> 4)] = v;
    }
    /// <summary>
    /// Updates the running q index. A 3-symbol value escapes to a literal: rem = 3 bits + 1, then
    /// delta = rem bits + 2^rem + 1. A sign follows, the step is scaled by DeltaQRes, and the
    /// result is clipped to 1..255; for example 100 with delta 2, negative, res 1 gives 96.
    /// </summary>
    private void ReadDeltaQIndex()
    {
        int block128 = _seq.Use128x128Superblock ? Block128x128 : Block64x64;
        // A superblock-sized skipped block reads no delta.
        if (_miSize == block128 && _skip) return;
        if (!_readDeltas) return;
        int delta = _sr.Read(_cdf, 2085, 4);
        if (delta == 3) { int rem = _sr.ReadLiteral(3) + 1; delta = _sr.ReadLiteral(rem) + (1 << rem) + 1; }
        if (delta != 0) { int sign = _sr.ReadBool(); _currentQIndex = Clip3(1, 255, _currentQIndex + ((sign != 0 ? -delta : delta) << _hdr.DeltaQRes)); }
    }
    /// <summary>
    /// Reads one delta, or with DeltaLfMulti four (two for monochrome) each from its own CDF slice.
    /// They use the same escape and sign scheme as delta q, accumulate in _deltaLF and are clipped
    /// to -63..63.
    /// </summary>
    private void ReadDeltaLf()
    {
        int block128 = _seq.Use128x128Superblock ? Block128x128 : Block64x64;
        if (_miSize == block128 && _skip) return;
        if (!_readDeltas || !_hdr.DeltaLfPresent) return;
        int count = 1; if (_hdr.DeltaLfMulti) count = _f.NumPlanes > 1 ? 4 : 2;
        for (int i = 0; i < count; i++) {
            int cdfOffset = _hdr.DeltaLfMulti ? 2095 + i * 5 : 2090;
            int delta = _sr.Read(_cdf, cdfOffset, 4);
    if (delta == 3) { int rem = _sr.ReadLiteral(3) + 1; delta = _sr.ReadLiteral(rem) + (1 << rem) + 1; }
    if (delta != 0) { int sign = _sr.ReadBool(); _deltaLF[i] = Clip3(-63, 63, _deltaLF[i] + ((sign != 0 ? -delta : delta) << _hdr.DeltaLfRes)); } }
    }
    /// <summary>
    /// Modes 1 to 8 are the directional ones that take an angle delta.
    /// </summary>
    private static bool IsDirectionalMode(int mode) => mode >= 1 && mode <= 8;
    private void IntraAngleInfoY()
    {
        // The 7-symbol read, minus 3, gives an angle delta from -3 to 3; blocks below 8x8 keep 0.
        if (_miSize >= Block8x8 && IsDirectionalMode(_yMode)) _angleDeltaY = _sr.Read(_cdf, 727 + (_yMode - 1) * 8, 7) - 3;
    }
    private void IntraAngleInfoUv()
    {
        if (_miSize >= Block8x8 && IsDirectionalMode(_uvMode)) _angleDeltaUV = _sr.Read(_cdf, 727 + (_uvMode - 1) * 8, 7) - 3;
    }
    private void ReadCflAlphas()
    {
        // One joint symbol codes both signs: signU = (joint + 1) / 3 and signV = (joint + 1) % 3,
        // where 0 means zero, 1 negative and 2 positive. Joint 4 gives U negative and V positive.
        int joint = _sr.Read(_cdf, 2616, 8);
        int signU = (joint + 1) / 3, signV = (joint + 1) % 3;
        if (signU != 0)
        {
            // The magnitude context pairs this component's sign with the other's sign, and the
            // decoded magnitude is offset by 1 because zero was coded in the sign.
            int ctx = (signU-1) * 3 + signV;
            _cflAlphaU = 1 + _sr.Read(_cdf, 2625 + ctx * 17, 16);
            if (signU == 1) _cflAlphaU = -_cflAlphaU;
        } else _cflAlphaU = 0;
        if (signV != 0)
        {
            int ctx = (signV-1) * 3 + signU;
            _cflAlphaV = 1 + _sr.Read(_cdf, 2625 + ctx * 17, 16);
            if (signV == 1) _cflAlphaV = -_cflAlphaV;
        } else _cflAlphaV = 0;
    }
    private void FilterIntraModeInfo()
    {
        _useFilterIntra = false;
        // Filter intra is offered only for DC luma blocks without palette and no larger than 32 on
        // either side.
        if (_seq.EnableFilterIntra && _yMode == DcPred && _paletteSizeY == 0 && System.Math.Max(BlockWidth(_miSize), BlockHeight(_miSize)) <= 32)
        {
            _useFilterIntra = _sr.Read(_cdf, 1123 + _miSize * 3, 2) == 1;
            if (_useFilterIntra) _filterIntraMode = _sr.Read(_cdf, 1117, 5);
        }
    }
    /// <summary>
    /// Smallest i with 2^i &gt;= x: 5 gives 3, 4 gives 2, and values below 2 give 0.
    /// </summary>
    private static int CeilLog2(int x) { if (x < 2) return 0; int i = 1; for (int k = 2; k < x; k <<= 1) i++; return i; }
    /// <summary>
    /// Builds the palette cache by merging the above and left neighbours' colours from the band
    /// buffers, taking the smaller head each step and dropping a value equal to the last one added.
    /// Above {10,40} and left {10,20} give {10,20,40}.
    /// </summary>
    private int GetPaletteCache(int plane, System.Span<int> cache)
    {
        var size = plane == 0 ? _f.PaletteSizesY : _f.PaletteSizesUV; var band = plane == 0 ? _bandPaletteY : _bandPaletteU;
        // The above palette isn't used when the block starts on a 64-pixel row boundary, so the
        // cache never reaches across that line.
        int aboveN = _miRow * 4 % 64 == 0 ? 0 : size[Mi(_miRow-1,_miCol)], leftN = _availL ? size[Mi(_miRow,_miCol-1)] : 0;
        int aboveBase = aboveN > 0 ? ((_miRow-1 & 31) * _f.MiCols + _miCol) * 8 : 0, leftBase = leftN > 0 ? ((_miRow & 31) * _f.MiCols + _miCol - 1) * 8 : 0;
        int ai = 0, li = 0, n = 0;
        while (ai < aboveN && li < leftN)
        {
            int aboveColor = band[aboveBase + ai], leftColor = band[leftBase + li];
            if (leftColor < aboveColor) { if (n == 0 || leftColor != cache[n-1]) cache[n++] = leftColor; li++; continue; }
            if (n == 0 || aboveColor != cache[n-1]) cache[n++] = aboveColor; ai++; if (leftColor == aboveColor) li++;
        }
        while (ai < aboveN) { int v = band[aboveBase + ai++]; if (n == 0 || v != cache[n-1]) cache[n++] = v; }
        while (li < leftN) { int v = band[leftBase + li++]; if (n == 0 || v != cache[n-1]) cache[n++] = v; }
        return n;
    }
    /// <summary>
    /// Reads colour index maps for the palettes set up earlier. The on-screen size clips to the
    /// frame, and parts past it are filled by replication instead of being coded.
    /// </summary>
    private void PaletteTokens()
    {
        int blockHeight = BlockHeight(_miSize), blockWidth = BlockWidth(_miSize);
        int onscreenHeight = System.Math.Min(blockHeight, (_f.MiRows - _miRow) * 4), onscreenWidth = System.Math.Min(blockWidth, (_f.MiCols - _miCol) * 4);
        if (_paletteSizeY > 0) ReadColorMap(_colorMapY, _paletteSizeY, blockWidth, blockHeight, onscreenWidth, onscreenHeight, 1665);
        if (_paletteSizeUV > 0)
        {
            blockHeight >>= _f.SubY; blockWidth >>= _f.SubX; onscreenHeight >>= _f.SubY; onscreenWidth >>= _f.SubX;
            // Chroma maps narrower than 4 after subsampling grow by 2: a 4x4 luma block in 4:2:0
            // gives a 2x2 chroma area, which becomes 4x4.
            if (blockWidth < 4) { blockWidth += 2; onscreenWidth += 2; } if (blockHeight < 4) { blockHeight += 2; onscreenHeight += 2; }
            ReadColorMap(_colorMapUV, _paletteSizeUV, blockWidth, blockHeight, onscreenWidth, onscreenHeight, 1875);
        }
    }
    /// <summary>
    /// Palette sizes 2 to n-1 each use 5 contexts of (size + 1) entries, so n = 4 starts 15 + 20 =
    /// 35 entries past the size-2 offset.
    /// </summary>
    private static int ColorCdfOffset(int size2Offset, int n)
    {
        int offset = size2Offset; for (int symbols = 2; symbols < n; symbols++) offset += 5 * (symbols + 1); return offset;
    }
    /// <summary>
    /// The first index is coded uniformly; the rest follow anti-diagonals from top-left, high
    /// column first, so the left, above and above-left indices exist. Each symbol is a rank into
    /// the order from GetPaletteColorContext.
    /// </summary>
    private void ReadColorMap(byte[] map, int n, int blockWidth, int blockHeight, int onscreenWidth, int onscreenHeight, int size2Offset)
    {
        int cdfOffset = ColorCdfOffset(size2Offset, n);
        map[0] = (byte)_sr.ReadNs(n);
        Span<int> order = stackalloc int[8], scores = stackalloc int[8];
        for (int diagonal = 1; diagonal < onscreenHeight + onscreenWidth-1; diagonal++)
            for (int col = System.Math.Min(diagonal, onscreenWidth-1); col >= System.Math.Max(0,diagonal-onscreenHeight+1); col--)
            {
                int row = diagonal-col; int context = GetPaletteColorContext(map, 64, row, col, n, order, scores);
                sbyte paletteContext = BraretorAv1Tables.PaletteColorContext[context];
                // The context table marks impossible score combinations with a negative value,
                // which is treated as corrupt data.
                if (paletteContext < 0) throw new BraretorImageDecodeException("Invalid AV1 palette colour context.");
                int symbol = _sr.Read(_cdf, cdfOffset + paletteContext * (n+1), n); map[row*64+col] = (byte)order[symbol];
            }
        // Fills the off-screen part by copying the last on-screen column to the right, then the
        // last on-screen row downward.
        for (int row=0; row<onscreenHeight; row++) for (int col=onscreenWidth; col<blockWidth; col++) map[row*64+col] = map[row*64+onscreenWidth-1];
        for (int row=onscreenHeight; row<blockHeight; row++) for (int col=0; col<blockWidth; col++) map[row*64+col] = map[(onscreenHeight-1)*64+col];
    }
    /// <summary>
    /// Scores the neighbour indices (left 2, above-left 1, above 2) and moves the top three to the
    /// front, keeping earlier indices first on ties. Left 3, above 3 and above-left 1 give order 3,
    /// 1, 0 with scores 4, 1, 0 and context 4 + 2 + 0 = 6.
    /// </summary>
    private static int GetPaletteColorContext(byte[] map, int stride, int r, int c, int n, Span<int> colorOrder, Span<int> scores)
    {
        for (int i=0;i<8;i++) { scores[i]=0; colorOrder[i]=i; }
        if (c>0) scores[map[r*stride+c-1]] += 2;
        if (r>0 && c>0) scores[map[(r-1)*stride+c-1]] += 1;
        if (r>0) scores[map[(r-1)*stride+c]] += 2;
        for (int i=0;i<3;i++)
        {
            int maxScore=scores[i], maxIndex=i;
            for (int j=i+1;j<n;j++) if (scores[j]>maxScore) { maxScore=scores[j]; maxIndex=j; }
            if (maxIndex!=i) { maxScore=scores[maxIndex]; int colorOrderIndex=colorOrder[maxIndex]; for (int k=maxIndex;k>i;k--) { scores[k]=scores[k-1]; colorOrder[k]=colorOrder[k-1]; } scores[i]=maxScore; colorOrder[i]=colorOrderIndex; }
        }
        int context=scores[0]+scores[1]*2+scores[2]*2;
        return context;
    }
    private void ReadBlockTxSize()
    {
        int bw4 = _bw4, bh4 = _bh4;
        // Non-skipped, non-lossless intra block copy blocks above 4x4 get a transform-size tree:
        // the block is tiled in steps of the largest rectangular size, and each tile is read by
        // ReadVarTxSize.
        if (_hdr.TxMode == TxModeSelect && _miSize > Block4x4 && _isInter && !_skip && !_lossless)
        {
            byte maxRect = BraretorAv1Tables.MaxTxSizeRect[_miSize], stepW = (byte)(BraretorAv1Tables.TxWidth[maxRect] / 4), stepH = (byte)(BraretorAv1Tables.TxHeight[maxRect] / 4);
            for (int row = _miRow; row < _miRow + bh4; row += stepH)
                for (int col = _miCol; col < _miCol + bw4; col += stepW) ReadVarTxSize(row, col, maxRect, 0);
            return;
        }
        // Other blocks read a single depth (only when not a skipped copy block) and store that
        // size in every covered InterTxSizes cell, which neighbours read for their contexts.
        ReadTxSize(!_skip || !_isInter);
        int yMis = System.Math.Min(_f.MiRows, _miRow + bh4), xMis = System.Math.Min(_f.MiCols, _miCol + bw4);
        for (int y=_miRow;y<yMis;y++) _f.InterTxSizes.AsSpan(y*_f.MiCols+_miCol, xMis-_miCol).Fill((byte)_txSize);
    }
    /// <summary>
    /// Starts from the largest rectangular transform and splits it depth times. The context adds 1
    /// when the above width, and 1 when the left height, is at least that transform's size;
    /// copy-block neighbours give their block size instead of a transform size.
    /// </summary>
    private void ReadTxSize(bool allowSelect)
    {
        if (_lossless) { _txSize = Tx4x4; return; }
        byte maxRect = BraretorAv1Tables.MaxTxSizeRect[_miSize], maxDepth = BraretorAv1Tables.MaxTxDepth[_miSize];
        _txSize = maxRect;
        if (_miSize > Block4x4 && allowSelect && _hdr.TxMode == TxModeSelect)
        {
            byte tw = BraretorAv1Tables.TxWidth[maxRect], th = BraretorAv1Tables.TxHeight[maxRect]; int aw,lh;
            if (_availU && _f.IsInters[Mi(_miRow-1,_miCol)] != 0) aw = BlockWidth(_f.MiSizes[Mi(_miRow-1,_miCol)]);
            else if (_availU) aw = GetAboveTxWidth(_miRow,_miCol);
            else aw = 0;
            if (_availL && _f.IsInters[Mi(_miRow,_miCol-1)] != 0) lh = BlockHeight(_f.MiSizes[Mi(_miRow,_miCol-1)]);
            else if (_availL) lh = GetLeftTxHeight(_miRow,_miCol);
            else lh = 0;
            int ctx = (aw >= tw ? 1 : 0) + (lh >= th ? 1 : 0);
            // The CDF depends on MaxTxDepth: depths 2 to 4 each use a 3-symbol CDF with 4 entries
            // per context, and smaller depths use a 2-symbol one.
            int depth = maxDepth == 4 ? _sr.Read(_cdf, 1042 + ctx * 4, 3) : (maxDepth == 3 ? _sr.Read(_cdf, 1030 + ctx * 4, 3) : (maxDepth == 2 ? _sr.Read(_cdf, 1018 + ctx * 4, 3) : _sr.Read(_cdf, 1009 + ctx * 3, 2)));
            for (int level=0; level<depth; level++) _txSize = BraretorAv1Tables.SplitTxSize[_txSize];
        }
    }
    /// <summary>
    /// On the block's top row this reports 64 when nothing is above, and the block width for a
    /// skipped copy-block neighbour. Otherwise, including rows inside the block already filled by
    /// ReadVarTxSize, it reports the stored transform width.
    /// </summary>
    private int GetAboveTxWidth(int row, int col)
    {
        if (row == _miRow)
        {
            if (!_availU) return 64;
            int a = Mi(row-1,col); if (_f.Skips[a] != 0 && _f.IsInters[a] != 0) return BlockWidth(_f.MiSizes[a]);
        }
        return BraretorAv1Tables.TxWidth[_f.InterTxSizes[Mi(row-1,col)]];
    }
    private int GetLeftTxHeight(int row, int col)
    {
        if (col == _miCol)
        {
            if (!_availL) return 64;
            int a = Mi(row,col-1); if (_f.Skips[a] != 0 && _f.IsInters[a] != 0) return BlockHeight(_f.MiSizes[a]);
        }
        return BraretorAv1Tables.TxHeight[_f.InterTxSizes[Mi(row,col-1)]];
    }
    /// <summary>
    /// Linear search over the width and height tables; returns TxSizes when no size matches.
    /// </summary>
    private static int FindTxSize(int w, int h)
    {
        for (int i = 0; i < TxSizes; i++) if (BraretorAv1Tables.TxWidth[i] == w && BraretorAv1Tables.TxHeight[i] == h) return i;
        return TxSizes;
    }
    /// <summary>
    /// Recursively decides whether to split a transform, to at most depth 2 or down to 4x4, and
    /// skips positions outside the frame. Leaves write their size into InterTxSizes, and _txSize
    /// ends as the last leaf visited.
    /// </summary>
    private void ReadVarTxSize(int row, int col, int txSz, int depth)
    {
        if (row >= _f.MiRows || col >= _f.MiCols) return;
        bool split;
        if (txSz == Tx4x4 || depth == 2) split = false;
        else
        {
            int txw = GetAboveTxWidth(row, col), txh = GetLeftTxHeight(row, col), above = txw < BraretorAv1Tables.TxWidth[txSz] ? 1 : 0, left = txh < BraretorAv1Tables.TxHeight[txSz] ? 1 : 0;
            int tallW = System.Math.Min(64,System.Math.Max(BlockWidth(_miSize),BlockHeight(_miSize))), maxTx = FindTxSize(tallW,tallW);
            // For a 32x32 block at Tx32x32, maxTx is Tx32x32, so the first term is 0, plus (4 - 3)
            // * 6 = 6, plus the above and left bits.
            int ctx = BraretorAv1Tables.TxSizeSqrUp[txSz] != maxTx ? 1 : 0; ctx = ctx * 3 + (Tx64x64 - maxTx) * 6 + above + left;
            split = _sr.Read(_cdf, 1054 + ctx * 3, 2) == 1;
        }
        int tw4 = BraretorAv1Tables.TxWidth[txSz] / 4, th4 = BraretorAv1Tables.TxHeight[txSz] / 4;
        if (split)
        {
            byte sub2 = BraretorAv1Tables.SplitTxSize[txSz]; int stepW = BraretorAv1Tables.TxWidth[sub2] / 4, stepH = BraretorAv1Tables.TxHeight[sub2] / 4;
            for (int y=0;y<th4;y+=stepH) for (int x=0;x<tw4;x+=stepW) ReadVarTxSize(row+y,col+x,sub2,depth+1);
        }
        else
        {
            for (int y=0;y<th4 && row+y<_f.MiRows;y++)
                for (int x=0;x<tw4 && col+x<_f.MiCols;x++) _f.InterTxSizes[Mi(row+y,col+x)] = (byte)txSz;
            _txSize = txSz;
        }
    }
    /// <summary>
    /// Looks up the size of a plane's residual area for a block, indexed by block size, then SubX,
    /// then SubY.
    /// </summary>
    private int GetPlaneResidualSize(int subsize, int plane)
    {
        int sx = plane > 0 ? _f.SubX : 0, sy = plane > 0 ? _f.SubY : 0;
        return BraretorAv1Tables.SubsampledSize[(subsize * 2 + sx) * 2 + sy];
    }
    // AV1 find_mv_stack() for intra block copy.
    private void FindMvStackAndAssignMv()
    {
        // The nearest row and column, and the above-right point for blocks up to 64 pixels, go
        // first; those candidates get 640 extra weight so they sort ahead of the farther scans.
        _numMvFound = 0; int w4 = _bw4, h4 = _bh4;
        ScanRow(-1); ScanCol(-1); if (System.Math.Max(w4,h4) <= 16) ScanPoint(-1,w4);
        int nearest = _numMvFound;
        for(int i=0;i<nearest;i++) _weightStack[i]+=640;
        ScanPoint(-1,-1); ScanRow(-3); ScanCol(-3); if (h4>1) ScanRow(-5); if (w4>1) ScanCol(-5);
        // The two groups are sorted separately, so a far candidate never moves ahead of a near
        // one.
        SortStack(0,nearest); SortStack(nearest,_numMvFound);
        for(int i=_numMvFound;i<2;i++) { _stackRow[i]=0; _stackCol[i]=0; }
        // Candidates are clamped to the frame, widened by a border of 128 plus eight times the
        // block dimension, all in 1/8-pixel units.
        int blockWidth=BlockWidth(_miSize),blockHeight=BlockHeight(_miSize); for(int i=0;i<_numMvFound;i++) { _stackRow[i]=ClampMvRow(_stackRow[i],128+blockHeight*8); _stackCol[i]=ClampMvCol(_stackCol[i],128+blockWidth*8); }
        // Takes the first nonzero candidate as the predictor; if both are zero it falls back to
        // one superblock up, or, in the tile's first superblock row, to the left by the superblock
        // width plus 256 pixels. A 64 superblock gives -512 rows or -2560 columns.
        int row=_stackRow[0],col=_stackCol[0]; if(row==0&&col==0) { row=_stackRow[1]; col=_stackCol[1]; }
        if(row==0&&col==0) { int sbSize4=_sbSize4; if(_miRow-sbSize4<_miRowStart) { row=0; col=-(sbSize4*4+256)*8; } else { row=-(sbSize4*4*8); col=0; } }
        ReadMv(row,col);
    }
    /// <summary>
    /// The vector range keeps the block inside the frame, in 1/8 pixels: miRow 2, MiRows 10 and bh4
    /// 2 give -64..192 before the border is added.
    /// </summary>
    private int ClampMvRow(int mvec,int border)
    {
        int minMv=-(_miRow*4*8), maxMv=(_f.MiRows-_bh4-_miRow)*4*8;
        return Clip3(minMv-border,maxMv+border,mvec);
    }
    private int ClampMvCol(int mvec,int border)
    {
        int minMv=-(_miCol*4*8), maxMv=(_f.MiCols-_bw4-_miCol)*4*8;
        return Clip3(minMv-border,maxMv+border,mvec);
    }
    /// <summary>
    /// Walks the neighbour row at deltaRow, up to 16 mi and stopping at the tile edge. Far rows
    /// (|deltaRow| &gt; 1) snap to an odd row and column with steps of at least 2, wide blocks step
    /// by at least 4, and each candidate's weight is twice its step.
    /// </summary>
    private void ScanRow(int deltaRow)
    {
        int w4=_bw4,width=System.Math.Min(System.Math.Min(w4,_f.MiCols-_miCol),16); int deltaCol=0;
        bool useStep16=w4>=16; if(System.Math.Abs(deltaRow)>1) { deltaRow+=_miRow&1; deltaCol=1-(_miCol&1); }
        for(int i=0;i<width;)
        {
            int mvRow=_miRow+deltaRow,mvCol=_miCol+deltaCol+i; if(!IsInside(mvRow,mvCol)) break;
            int len=System.Math.Min(w4,BraretorAv1Tables.Num4x4BlocksWide[_f.MiSizes[Mi(mvRow,mvCol)]]);
            if(System.Math.Abs(deltaRow)>1) len=System.Math.Max(2,len); if(useStep16) len=System.Math.Max(4,len);
            AddRefMvCandidate(mvRow,mvCol,len*2); i+=len;
        }
    }
    /// <summary>
    /// The column mirror of ScanRow, with the same alignment, minimum steps and weights.
    /// </summary>
    private void ScanCol(int deltaCol)
    {
        int h4=_bh4,height=System.Math.Min(System.Math.Min(h4,_f.MiRows-_miRow),16); int deltaRow=0;
        bool useStep16=h4>=16; if(System.Math.Abs(deltaCol)>1) { deltaRow=1-(_miRow&1); deltaCol+=_miCol&1; }
        for(int i=0;i<height;)
        {
            int mvRow=_miRow+deltaRow+i,mvCol=_miCol+deltaCol; if(!IsInside(mvRow,mvCol)) break;
            int len=System.Math.Min(h4,BraretorAv1Tables.Num4x4BlocksHigh[_f.MiSizes[Mi(mvRow,mvCol)]]);
            if(System.Math.Abs(deltaCol)>1) len=System.Math.Max(2,len); if(useStep16) len=System.Math.Max(4,len);
            AddRefMvCandidate(mvRow,mvCol,len*2); i+=len;
        }
    }
    private void ScanPoint(int deltaRow,int deltaCol)
    {
        int mvRow=_miRow+deltaRow,mvCol=_miCol+deltaCol;
        // Single-position scan with weight 4, taken only inside the tile and where RefFrames0
        // isn't -1.
        if(IsInside(mvRow,mvCol)&&_f.RefFrames0[Mi(mvRow,mvCol)]!=-1) AddRefMvCandidate(mvRow,mvCol,4);
    }
    private void AddRefMvCandidate(int mvRow,int mvCol,int weight)
    {
        // Only neighbours flagged in IsInters give candidates; a repeated vector adds its weight
        // to the existing entry, and new vectors past 8 are dropped.
        int idx=Mi(mvRow,mvCol); if(_f.IsInters[idx]==0) return;
        int row=LowerMvPrecision(_f.MvRows[idx]),col=LowerMvPrecision(_f.MvCols[idx]);
        for(int i=0;i<_numMvFound;i++) if(_stackRow[i]==row&&_stackCol[i]==col) { _weightStack[i]+=weight; return; }
        if(_numMvFound<8) { _stackRow[_numMvFound]=row; _stackCol[_numMvFound]=col; _weightStack[_numMvFound]=weight; _numMvFound++; }
    }
    /// <summary>
    /// Rounds to whole pixels in 1/8 units, with halves going toward zero: 13 becomes 16, 4 becomes
    /// 0, and -5 becomes -8.
    /// </summary>
    private static int LowerMvPrecision(int v) { int a=System.Math.Abs(v); a=(a+3)>>3; return v<=0?-(a<<3):(a<<3); }
    /// <summary>
    /// Bubble sort by descending weight over [start, end), moving row, column and weight together;
    /// each pass ends where its last swap happened.
    /// </summary>
    private void SortStack(int start,int end)
    {
        while(end>start)
        {
            int newEnd=start;
            for(int i=start+1;i<end;i++) if(_weightStack[i-1]<_weightStack[i]) { (_weightStack[i-1],_weightStack[i])=(_weightStack[i],_weightStack[i-1]); (_stackRow[i-1],_stackRow[i])=(_stackRow[i],_stackRow[i-1]); (_stackCol[i-1],_stackCol[i])=(_stackCol[i],_stackCol[i-1]); newEnd=i; }
            end=newEnd;
        }
    }
    private void ReadMv(int predRow,int predCol)
    {
        int row=0,col=0;
        // The joint symbol says which components are coded: 1 column only, 2 row only, 3 both, and
        // 0 neither, which keeps the predictor.
        int value=_sr.Read(_cdf,1203,4);
        if(value==2||value==3) row=ReadMvComponent(1,0);
        if(value==1||value==3) col=ReadMvComponent(1,1);
        _mvRow=predRow+row; _mvCol=predCol+col;
        // A decoded vector that fails IsMvValid is rejected as corrupt input rather than clamped.
        if(!IsMvValid()) throw new BraretorImageDecodeException("Invalid AV1 intra block copy vector.");
    }
    private bool IsMvValid()
    {
        // Vectors must be whole pixels and shorter than 2048 pixels; the source rectangle is
        // computed in luma pixels.
        if(System.Math.Abs(_mvRow)>=16384||System.Math.Abs(_mvCol)>=16384) return false;
        if((_mvRow&7)!=0||(_mvCol&7)!=0) return false;
        int srcTop=_miRow*4+(_mvRow>>3),srcLeft=_miCol*4+(_mvCol>>3),srcBottom=srcTop+_bh4*4,srcRight=srcLeft+_bw4*4;
        // Sub-8 blocks with chroma also copy the neighbouring chroma area, so the source grows by
        // 4 pixels up or left.
        if(_hasChroma) { if(_bw4<2&&_f.SubX!=0) srcLeft-=4; if(_bh4<2&&_f.SubY!=0) srcTop-=4; }
        if(srcTop<_miRowStart*4||srcLeft<_miColStart*4||srcBottom>_miRowEnd*4||srcRight>_miColEnd*4) return false;
        // The source must lie in a superblock already decoded well before this one: its 64-pixel
        // unit index must trail the active one by more than 4. The wavefront term lets rows
        // further up reach farther right; for example a tile 40 mi wide gives sb64Cols = 3.
        int sbSize=_sbSize4*4,activeSbRow=(_miRow*4)/sbSize,activeSb64Col=(_miCol*4)>>6,srcSbRow=(srcBottom-1)/sbSize,srcSb64Col=(srcRight-1)>>6;
        int sb64Cols=((_miColEnd-_miColStart-1)>>4)+1,activeSb64=activeSbRow*sb64Cols+activeSb64Col;
        if(srcSbRow*sb64Cols+srcSb64Col>=activeSb64-4) return false;
        int wavefrontOffset=(5+((sbSize==128)?1:0))*(activeSbRow-srcSbRow);
        return srcSbRow<=activeSbRow&&srcSb64Col<activeSb64Col-4+wavefrontOffset;
    }
    private int ReadMvComponent(int ctx,int comp)
    {
        int c=ctx*2+comp;
        bool negative=_sr.Read(_cdf,1340+c*3,2)==1;
        int mvClass=_sr.Read(_cdf,1208+c*12,11),mag;
        // The low three bits are forced to 7 before adding 1, so every magnitude is a multiple of
        // 8: class 0 with bit 1 gives 16, and class 1 with no bits set gives 16 + 8 = 24.
        if(mvClass==0) mag=(_sr.Read(_cdf,1256+c*3,2)<<3|6|1)+1;
        else
        {
            int n=0; for(int i=0;i<mvClass;i++) n|=_sr.Read(_cdf,1352+(c*10+i)*3,2)<<i;
            mag=(2<<(mvClass+2))+((n<<3|6|1)+1);
        }
        return negative?-mag:mag;
    }

    /// <summary>
    /// Reads the restoration units whose top-left corner falls in this superblock, using ceiling
    /// division on unit size. Luma r = 16, h4 = 16, size 64 gives unit rows 1..1; with superres the
    /// column position is scaled by SuperresDenom over 8.
    /// </summary>
    private void ReadLr(int r,int c,int bSize)
    {
        if(_hdr.AllowIntrabc||!_hdr.UsesLr) return;
        int w4=BraretorAv1Tables.Num4x4BlocksWide[bSize],h4=BraretorAv1Tables.Num4x4BlocksHigh[bSize];
        for(int plane=0;plane<_f.NumPlanes;plane++)
        {
            if(_hdr.FrameRestorationType[plane]==RestoreNone) continue;
            int sx=plane==0?0:_f.SubX,sy=plane==0?0:_f.SubY;
            int size=_hdr.LoopRestorationSize[plane]; int unitRows=_f.LrUnitRows[plane],unitCols=_f.LrUnitCols[plane];
            int minRow=(r*(4>>sy)+size-1)/size,maxRow=System.Math.Min(unitRows,((r+h4)*(4>>sy)+size-1)/size);
            int stripeWidth,divisor;
            if(_hdr.UseSuperres) { stripeWidth=(4>>sx)*_hdr.SuperresDenom; divisor=size*8; }
            else { stripeWidth=4>>sx; divisor=size; }
            int minCol=(c*stripeWidth+divisor-1)/divisor,maxCol=System.Math.Min(unitCols,((c+w4)*stripeWidth+divisor-1)/divisor);
            for(int row=minRow;row<maxRow;row++) for(int col=minCol;col<maxCol;col++) ReadLrUnit(plane,row*unitCols+col);
        }
    }
    /// <summary>
    /// Reads one unit's restoration type and parameters. Switchable frames read a 3-symbol type
    /// directly; other frames read an on/off flag for their own type.
    /// </summary>
    private void ReadLrUnit(int plane,int unit)
    {
        int type; int rt=_hdr.FrameRestorationType[plane];
        if(rt==RestoreWiener) type=_sr.Read(_cdf,2727,2)==1?RestoreWiener:RestoreNone;
        else if(rt==RestoreSgrproj) type=_sr.Read(_cdf,2730,2)==1?RestoreSgrproj:RestoreNone;
        else type=_sr.Read(_cdf,2733,3);
        _f.LrType[plane][unit]=(byte)type;
        if(type==RestoreWiener)
        {
            for(int pass=0;pass<2;pass++)
            {
                // Chroma Wiener filters code only two taps per pass, and their first tap is 0;
                // each tap is coded relative to the previous unit's value, which it then replaces.
                int first=plane==0?0:1; if(plane>0) _f.LrWiener[plane][unit*6+pass*3]=0;
                for(int i=first;i<3;i++)
                {
                    int min=BraretorAv1Tables.WienerTapsMin[i],max=BraretorAv1Tables.WienerTapsMax[i],k=BraretorAv1Tables.WienerTapsK[i];
                    int v=DecodeSignedSubexpWithRefBool(min,max+1,k,_refLrWiener[plane,pass,i]);
                    _f.LrWiener[plane][unit*6+pass*3+i]=(sbyte)v; _refLrWiener[plane,pass,i]=v;
                }
            }
        }
        else if(type==RestoreSgrproj)
        {
            // The 4-bit set selects radius pairs. A zero radius codes no weight: the first weight
            // becomes 0 and the second becomes 128 minus the first reference, clamped.
            int set=_sr.ReadLiteral(4); _f.LrSgrSet[plane][unit]=(byte)set;
            for(int i=0;i<2;i++)
            {
                int radius=BraretorAv1Tables.SgrParams[set*4+i*2],min=BraretorAv1Tables.SgrprojXqdMin[i],max=BraretorAv1Tables.SgrprojXqdMax[i],v;
                if(radius!=0) v=DecodeSignedSubexpWithRefBool(min,max+1,4,_refSgrXqd[plane,i]);
                else { v=0; if(i==1) v=Clip3(min,max,128-_refSgrXqd[plane,0]); }
                _f.LrSgrXqd[plane][unit*2+i]=(short)v; _refSgrXqd[plane,i]=v;
            }
        }
    }
    /// <summary>
    /// Shifts the range so it starts at 0, decodes relative to the shifted reference, then shifts
    /// back.
    /// </summary>
    private int DecodeSignedSubexpWithRefBool(int low,int high,int k,int r) => DecodeUnsignedSubexpWithRefBool(high-low,k,r-low)+low;
    private int DecodeUnsignedSubexpWithRefBool(int mx,int k,int r)
    {
        int v=DecodeSubexpBool(mx,k);
        // Recentres around the reference; when the reference is in the upper half it recentres
        // from the top by mirroring, so small codes stay near the reference.
        return (r<<1)<=mx ? InverseRecenter(r,v) : mx-1-InverseRecenter(mx-1-r,v);
    }
    /// <summary>
    /// Variable-length code: buckets grow as 2^k, 2^k, 2^(k+1) and so on, and once three buckets
    /// would cover what's left, the remainder is read uniformly. k = 1 and 10 symbols give 0..1,
    /// then 2..3, then ReadNs(6) + 4.
    /// </summary>
    private int DecodeSubexpBool(int numSyms,int k)
    {
        int i=0,mk=0;
        while(true)
        {
            int b=i!=0?k+i-1:k,a=1<<b;
            if(numSyms<=mk+3*a) return _sr.ReadNs(numSyms-mk)+mk;
            if(_sr.ReadBool()==0) return _sr.ReadLiteral(b)+mk;
            i++; mk+=a;
            // More than 24 escape bits is rejected as corrupt data.
            if(i>24) throw new BraretorImageDecodeException("Invalid AV1 loop restoration coefficient.");
        }
    }
    /// <summary>
    /// Values past twice the reference pass through; below that, odd v steps down and even v steps
    /// up: r = 5 gives 0→5, 1→4, 2→6 and 11→11.
    /// </summary>
    private static int InverseRecenter(int r,int v) { if(v>(r<<1)) return v; return (v&1)!=0?r-((v+1)>>1):r+(v>>1); }

    // AV1 intra prediction.

    private void PredictIntra(int plane,int x,int y,bool haveLeft,bool haveAbove,bool haveAboveRight,
        bool haveBelowLeft,int mode,int log2W,int log2H)
    {
        var pl=_f.Planes[plane]; var data=pl.Data; int stride=pl.Stride;
        int w=1<<log2W,h=1<<log2H;
        int sx=plane>0?_f.SubX:0,sy=plane>0?_f.SubY:0;
        // The plane limits use the mi-aligned frame size, so edge reads may reach into padding
        // past the visible width but never past the last mi column.
        int planeMaxX=(_f.MiCols*4>>sx)-1,planeMaxY=(_f.MiRows*4>>sy)-1;
        int bitDepth=_f.BitDepth; int[] above=_aboveRow,left=_leftCol;
        const int aboveLeftBase=15;
        int span=w+h;
        if(!haveAbove)
        {
            if(haveLeft)
            {
                int v=data[y*stride+x-1];
                // With no row above, the above edge repeats the first left sample, or holds
                // mid-grey minus 1 when the left is missing too (127 at 8 bits); a missing left
                // edge uses mid-grey plus 1.
                above.AsSpan(aboveLeftBase+1,span).Fill(v);
            }
            else above.AsSpan(aboveLeftBase+1,span).Fill((1<<(bitDepth-1))-1);
        }
        else
        {
            // Reads w samples, or 2w when above-right is decoded, and repeats the last readable
            // sample for the rest of the w + h span.
            int limitX=System.Math.Min(planeMaxX,x+(haveAboveRight?2*w:w)-1); int yOff=(y-1)*stride;
            for(int i=0;i<span;i++) above[aboveLeftBase+1+i]=data[yOff+System.Math.Min(limitX,x+i)];
        }
        if(!haveLeft)
        {
            if(haveAbove)
            {
                int v=data[(y-1)*stride+x];
                left.AsSpan(aboveLeftBase+1,span).Fill(v);
            }
            else left.AsSpan(aboveLeftBase+1,span).Fill((1<<(bitDepth-1))+1);
        }
        else
        {
            int limitY=System.Math.Min(planeMaxY,y+(haveBelowLeft?2*h:h)-1);
            for(int i=0;i<span;i++) left[aboveLeftBase+1+i]=data[System.Math.Min(limitY,y+i)*stride+x-1];
        }
        int aboveLeft;
        if(haveAbove&&haveLeft) aboveLeft=data[(y-1)*stride+x-1];
        else if(haveAbove) aboveLeft=data[(y-1)*stride+x];
        else if(haveLeft) aboveLeft=data[y*stride+x-1];
        else aboveLeft=1<<(bitDepth-1);
        // The corner prefers the true above-left sample, then above, then left, and otherwise
        // mid-grey (128 at 8 bits); both edge buffers share it.
        above[aboveLeftBase]=aboveLeft; left[aboveLeftBase]=aboveLeft;
        int p=y*stride+x;
        if(plane==0&&_useFilterIntra) RecursiveIntraPrediction(data,p,stride,w,h);
        else if(IsDirectionalMode(mode)) DirectionalIntraPrediction(plane,x,y,haveLeft,haveAbove,mode,w,h,planeMaxX,planeMaxY,data,p,stride);
        else if(mode==SmoothPred||mode==SmoothVPred||mode==SmoothHPred) SmoothIntraPrediction(mode,log2W,log2H,w,h,data,p,stride);
        else if(mode==DcPred) DcIntraPrediction(haveLeft,haveAbove,log2W,log2H,w,h,data,p,stride);
        else PaethIntraPrediction(w,h,data,p,stride);
    }
    /// <summary>
    /// Picks whichever of left, above and corner is closest to above + left - corner, preferring
    /// left, then above on ties. Above 100, left 90 and corner 95 give a base of 95, so the corner
    /// wins.
    /// </summary>
    private void PaethIntraPrediction(int w,int h,ushort[] data,int dst,int stride)
    {
        int[] above=_aboveRow,left=_leftCol; const int aboveLeftBase=15;
        int aboveLeft=above[aboveLeftBase];
        for(int r=0;r<h;r++)
        {
            int row=dst+r*stride,leftValue=left[aboveLeftBase+1+r];
            for(int c=0;c<w;c++)
            {
                int aboveValue=above[aboveLeftBase+1+c],baseValue=aboveValue+leftValue-aboveLeft;
                int leftDistance=System.Math.Abs(baseValue-leftValue),aboveDistance=System.Math.Abs(baseValue-aboveValue),aboveLeftDistance=System.Math.Abs(baseValue-aboveLeft);
                int v=leftDistance<=aboveDistance&&leftDistance<=aboveLeftDistance?leftValue:(aboveDistance<=aboveLeftDistance?aboveValue:aboveLeft);
                data[row+c]=(ushort)v;
            }
        }
    }
    /// <summary>
    /// Predicts 4x2 cells in raster order from 7 neighbours: the corner, 4 above and 2 left. Later
    /// cells read samples that earlier cells already wrote to the plane, so the order can't change;
    /// each output is a 7-tap sum, rounded by 4 and clipped.
    /// </summary>
    private void RecursiveIntraPrediction(ushort[] data,int dst,int stride,int w,int h)
    {
        int[] above=_aboveRow,left=_leftCol; System.Span<int> p=stackalloc int[7]; System.ReadOnlySpan<sbyte> taps=BraretorAv1Tables.IntraFilterTaps;
        int w4=w>>2,h2=h>>1,mode=_filterIntraMode;
        for(int r=0;r<h2;r++) for(int c=0;c<w4;c++)
        {
            for(int i=0;i<7;i++)
            {
                if(i<5)
                    p[i]=r==0?above[16+(c<<2)+i-1]:(c==0&&i==0?left[16+(r<<1)-1]:data[dst+((r<<1)-1)*stride+(c<<2)+i-1]);
                else
                    p[i]=c==0?left[16+(r<<1)+i-5]:data[dst+((r<<1)+i-5)*stride+(c<<2)-1];
            }
            for(int rr=0;rr<2;rr++) for(int cc=0;cc<4;cc++)
            {
                int pr=0,basePos=(mode*8+(rr<<2)+cc)*7;
                for(int i=0;i<7;i++) pr+=taps[basePos+i]*p[i];
                data[dst+((r<<1)+rr)*stride+(c<<2)+cc]=(ushort)Clip1(Round2Signed(pr,4));
            }
        }
    }
    private void DcIntraPrediction(bool haveLeft,bool haveAbove,int log2W,int log2H,int w,int h,ushort[] data,int dst,int stride)
    {
        int[] above=_aboveRow,left=_leftCol; int off=16,dc;
        if(haveLeft&&haveAbove)
        {
            // With both edges, DC is the rounded mean of all w + h samples; for 4x8 that is (sum +
            // 6) / 12. With one edge, the division is a shift by its log2 size.
            int sum=0; for(int r=0;r<h;r++)sum+=left[off+r]; for(int c=0;c<w;c++)sum+=above[off+c]; sum+=(w+h)>>1; dc=sum/(w+h);
        }
        else if(haveLeft)
        {
            int sum=0; for(int r=0;r<h;r++)sum+=left[off+r]; dc=Clip1((sum+(h>>1))>>log2H);
        }
        else if(haveAbove)
        {
            int sum=0; for(int c=0;c<w;c++)sum+=above[off+c]; dc=Clip1((sum+(w>>1))>>log2W);
        }
        else dc=1<<(_f.BitDepth-1);
        for(int r=0;r<h;r++) data.AsSpan(dst+r*stride,w).Fill((ushort)dc);
    }
    /// <summary>
    /// Weight tables by log2 size; sizes 4 to 32 have their own table, and anything else uses the
    /// 64 table.
    /// </summary>
    private static ReadOnlySpan<byte> SmoothWeights(int log2)=>log2==2?BraretorAv1Tables.SmWeightsTx4x4:log2==3?BraretorAv1Tables.SmWeightsTx8x8:log2==4?BraretorAv1Tables.SmWeightsTx16x16:log2==5?BraretorAv1Tables.SmWeightsTx32x32:BraretorAv1Tables.SmWeightsTx64x64;
    private void SmoothIntraPrediction(int mode,int log2W,int log2H,int w,int h,ushort[] data,int dst,int stride)
    {
        int[] above=_aboveRow,left=_leftCol;
        var sm_weights_w=SmoothWeights(log2W); var sm_weights_h=SmoothWeights(log2H);
        // The bottom-left and top-right samples anchor the blend; SmoothPred mixes vertical and
        // horizontal weights and divides by 512, while the one-direction modes divide by 256.
        int bottom=left[16+h-1],right=above[16+w-1];
        for(int r=0;r<h;r++)
        {
            int row=dst+r*stride;
            for(int c=0;c<w;c++)
            {
                int pred;
                if(mode==SmoothPred) pred=Round2(sm_weights_h[r]*above[16+c]+(256-sm_weights_h[r])*bottom+sm_weights_w[c]*left[16+r]+(256-sm_weights_w[c])*right,9);
                else if(mode==SmoothVPred) pred=Round2(sm_weights_h[r]*above[16+c]+(256-sm_weights_h[r])*bottom,8);
                else pred=Round2(sm_weights_w[c]*left[16+r]+(256-sm_weights_w[c])*right,8);
                data[row+c]=(ushort)pred;
            }
        }
    }
    private void DirectionalIntraPrediction(int plane,int x,int y,bool haveLeft,bool haveAbove,int mode,int w,int h,int maxX,int maxY,ushort[] data,int dst,int stride)
    {
        int[] above=_aboveRow,left=_leftCol; int angleDelta=plane==0?_angleDeltaY:_angleDeltaUV;
        // The angle is the mode's base angle plus three degrees per delta step, so delta -2 on a
        // 45° mode gives 39°.
        int angle=BraretorAv1Tables.ModeToAngle[mode]+angleDelta*3,aboveBase=16;
        int upsampleAbove=0,upsampleLeft=0;
        if(_seq.EnableIntraEdgeFilter)
        {
            int filterType=GetFilterType(plane)?1:0;
            if(angle is not (90 or 180))
            {
                // For angles between 90 and 180 with w + h of at least 24, the corner is smoothed
                // with weights 5, 6, 5 over 16, and both edges share it.
                if(angle>90 && angle<180 && (w+h)>=24)
                {
                    int corner=Round2(left[aboveBase]*5+above[aboveBase-1]*6+above[aboveBase]*5,4);
                    above[aboveBase-1]=corner; left[aboveBase-1]=corner;
                }
                if(haveAbove)
                {
                    int strength=IntraEdgeFilterStrength(w,h,filterType,angle-90);
                    // The filtered length covers the visible width, plus the block height when the
                    // angle leans right, plus the corner.
                    int sz=System.Math.Min(w,maxX-x+1)+(angle<90?h:0)+1;
                    IntraEdgeFilter(above,sz,strength);
                }
                if(haveLeft)
                {
                    int strength=IntraEdgeFilterStrength(w,h,filterType,angle-180);
                    int sz=System.Math.Min(h,maxY-y+1)+(angle>180?w:0)+1;IntraEdgeFilter(left,sz,strength);
                }
            }
            // Upsampling applies for small blocks with an angle offset from the axis between 1 and
            // 39 degrees; it doubles the edge resolution, which later shifts account for.
            upsampleAbove=UseUpsample(w,h,filterType,angle-90)?1:0;
            if(upsampleAbove==1) IntraEdgeUpsample(above,w+(angle<90?h:0));
            upsampleLeft=UseUpsample(w,h,filterType,angle-180)?1:0;
            if(upsampleLeft==1) IntraEdgeUpsample(left,h+(angle>180?w:0));
        }
        int dx=0,dy=0;
        if(angle<90) { System.ReadOnlySpan<short> d=BraretorAv1Tables.DrIntraDerivative; dx=d[angle]; }
        else if(angle>90 && angle<180) { System.ReadOnlySpan<short> d=BraretorAv1Tables.DrIntraDerivative; dx=d[180-angle]; }
        if(angle>90 && angle<180) { System.ReadOnlySpan<short> d=BraretorAv1Tables.DrIntraDerivative; dy=d[angle-90]; }
        else if(angle>180) dy=BraretorAv1Tables.DrIntraDerivative[270-angle];
        if(angle<90)
        {
            // Samples reached past the end of the above edge take its last value.
            int maxBase=w+h-1<<upsampleAbove;
            for(int ri=0;ri<h;ri++)
            {
                // pos steps by dx per row in 1/64 units; base is the whole part and shift the 1/32
                // fraction. pos 100 without upsampling gives base 1 and shift 18.
                int row=dst+ri*stride,pos=(ri+1)*dx,shift=pos<<upsampleAbove>>1&31,basePos=pos>>(6-upsampleAbove);
                for(int ci=0;ci<w;ci++)
                {
                    int index=basePos+(ci<<upsampleAbove);
                    data[row+ci]=(ushort)(index<maxBase?Round2(above[aboveBase+index]*(32-shift)+above[aboveBase+index+1]*shift,5):above[aboveBase+maxBase]);
                }
            }
        }
        else if(angle>90 && angle<180)
        {
            for(int ri=0;ri<h;ri++)
            {
                int row=dst+ri*stride;
                for(int ci=0;ci<w;ci++)
                {
                    int val=(ci<<6)-(ri+1)*dx,baseX=val>>(6-upsampleAbove);
                    // Positions still on the above edge, allowing the corner, interpolate along
                    // it; positions further left switch to the left edge with dy.
                    if(baseX>=-(1<<upsampleAbove))
                    {
                        int shift=(val<<upsampleAbove)>>1&31;
                        data[row+ci]=(ushort)Round2(above[aboveBase+baseX]*(32-shift)+above[aboveBase+baseX+1]*shift,5);
                    }
                    else
                    {
                        val=(ri<<6)-(ci+1)*dy;baseX=val>>(6-upsampleLeft);
                        int shift=(val<<upsampleLeft)>>1&31;
                        data[row+ci]=(ushort)Round2(left[aboveBase+baseX]*(32-shift)+left[aboveBase+baseX+1]*shift,5);
                    }
                }
            }
        }
        else if(angle>180)
        {
            // Angles over 180 use only the left edge, stepping by dy per column.
            for(int ci=0;ci<w;ci++)
            {
                int pos=(ci+1)*dy,shift=pos<<upsampleLeft>>1&31,basePos=pos>>(6-upsampleLeft);
                for(int ri=0;ri<h;ri++)
                {
                    int index=basePos+(ri<<upsampleLeft);
                    data[dst+ri*stride+ci]=(ushort)Round2(left[aboveBase+index]*(32-shift)+left[aboveBase+index+1]*shift,5);
                }
            }
        }
        else if(angle==90)
        {
            for(int ri=0;ri<h;ri++) for(int ci=0;ci<w;ci++) data[dst+ri*stride+ci]=(ushort)above[aboveBase+ci];
        }
        else
        {
            // The remaining angle, 180, copies each left sample across its row.
            for(int ri=0;ri<h;ri++) data.AsSpan(dst+ri*stride,w).Fill((ushort)left[aboveBase+ri]);
        }
    }
    /// <summary>
    /// True when either the above or the left neighbour uses a smooth mode; this selects the
    /// edge-filter strength table and upsampling limit.
    /// </summary>
    private bool GetFilterType(int plane)
    {
        bool above=false,left=false;
        if(plane==0?_availU:_availUChroma)
        {
            // For chroma, the neighbour position moves to the mi that holds the chroma mode: an
            // even column with SubX = 1 looks one column right, and an odd row with SubY = 1 looks
            // one more row up.
            int r=_miRow-1,col=_miCol; if(plane>0) { if(_f.SubX==1 && (_miCol&1)==0) col++; if(_f.SubY==1 && (_miRow&1)==1) r--; }
            above=IsSmooth(r,col,plane);
        }
        if(plane==0?_availL:_availLChroma)
        {
            int r=_miRow,col=_miCol-1; if(plane>0) { if(_f.SubX==1 && (_miCol&1)==1) col--; if(_f.SubY==1 && (_miRow&1)==0) r++; }
            left=IsSmooth(r,col,plane);
        }
        return above || left;
    }
    private bool IsSmooth(int row,int col,int plane)
    {
        int idx=Mi(row,col),mode=plane==0?_f.YModes[idx]:_f.UVModes[idx];
        return mode==SmoothPred||mode==SmoothVPred||mode==SmoothHPred;
    }
    /// <summary>
    /// Strength 0 to 3 from the block perimeter w + h and the angle offset; for example filterType
    /// 0 with an 8x8 block (16) and an offset of 45 gives 1.
    /// </summary>
    private static int IntraEdgeFilterStrength(int w,int h,int filterType,int delta)
    {
        int abs=System.Math.Abs(delta),size=w+h; int strength=0;
        if(filterType==0)
        {
            if(size<=8) { if(abs>=56) strength=1; }
            else if(size<=12) { if(abs>=40) strength=1; }
            else if(size<=16) { if(abs>=40) strength=1; }
            else if(size<=24) { if(abs>=8) strength=1; if(abs>=16) strength=2; if(abs>=32) strength=3; }
            else if(size<=32) { strength=1; if(abs>=4) strength=2; if(abs>=32) strength=3; }
            else strength=3;
        }
        else
        {
            if(size<=8) { if(abs>=40) strength=1; if(abs>=64) strength=2; }
            else if(size<=16) { if(abs>=20) strength=1; if(abs>=48) strength=2; }
            else if(size<=24) { if(abs>=4) strength=3; }
            else strength=3;
        }
        return strength;
    }
    private static bool UseUpsample(int w,int h,int filterType,int delta)
    {
        int abs=System.Math.Abs(delta),size=w+h; if(abs<=0||abs>=40) return false; return filterType!=0 ? size<=8 : size<=16;
    }
    /// <summary>
    /// Filters entries 1..sz-1 after the corner with a 5-tap kernel, clamping taps to the edge
    /// ends; it reads a saved copy, so outputs don't feed later taps. Strength 0 leaves the edge
    /// untouched.
    /// </summary>
    private void IntraEdgeFilter(int[] buf,int sz,int strength)
    {
        if(strength==0)return; var edge=_edge;
        for(int i=0;i<sz;i++)edge[i]=buf[15+i];
        System.ReadOnlySpan<byte> kernel=BraretorAv1Tables.IntraEdgeKernel; int kbase=(strength-1)*5;
        for(int i=1;i<sz;i++)
        {
            int s=0;
            for(int j=0;j<5;j++)
            {
                int k=Clip3(0,sz-1,i-2+j);
                s+=kernel[kbase+j]*edge[k];
            }
            buf[15+i]=(s+8)>>4;
        }
    }
    /// <summary>
    /// Doubles the edge resolution in place: originals move to the even slots and the odd slots get
    /// (-1, 9, 9, -1) / 16 interpolation, clipped. The ends are duplicated first so the taps stay
    /// in range, and index 14 gets the original corner.
    /// </summary>
    private void IntraEdgeUpsample(int[] buf,int numPx)
    {
        var dup=_edge;
        dup[0]=buf[15];
        for(int i=-1;i<numPx;i++) dup[i+2]=buf[16+i];
        dup[numPx+2]=buf[16+numPx-1];
        buf[14]=dup[0];
        for(int i=0;i<numPx;i++)
        {
            int pixel=-dup[i]+9*dup[i+1]+9*dup[i+2]-dup[i+3];
            pixel=Clip1(Round2(pixel,4));
            buf[16+2*i-1]=pixel; buf[16+2*i]=dup[i+2];
        }
    }
    /// <summary>
    /// Writes palette colours for one transform block; x and y are in 4-sample units within the
    /// block, and they locate the area in the stride-64 map.
    /// </summary>
    private void PredictPalette(int plane,int startX,int startY,int x,int y,int txSz)
    {
        byte blockWidth=BraretorAv1Tables.TxWidth[txSz],blockHeight=BraretorAv1Tables.TxHeight[txSz]; int[] palette=plane switch{0=>_paletteY,1=>_paletteU,_=>_paletteV};
        var map=plane==0?_colorMapY:_colorMapUV;
        var pl=_f.Planes[plane];
        for(int r=0;r<blockHeight;r++)
        {
            int dst=(startY+r)*pl.Stride+startX,src=(y*4+r)*64+x*4;
            for(int c=0;c<blockWidth;c++) pl.Data[dst+c]=(ushort)palette[map[src+c]];
        }
    }

    private void ComputePrediction()
    {
        // Only intra block copy sets _isInter here, so regular intra blocks skip this step.
        if(!_isInter) return;
        for(int plane=0;plane<1+(_hasChroma?2:0);plane++)
        {
            int planeSize=GetPlaneResidualSize(_miSize,plane);
            int sx=plane>0?_f.SubX:0,sy=plane>0?_f.SubY:0;
            int x=(_miCol>>sx)*4,y=(_miRow>>sy)*4;
            PredictIntrabc(plane,x,y,BraretorAv1Tables.Num4x4BlocksWide[planeSize]*4,BraretorAv1Tables.Num4x4BlocksHigh[planeSize]*4);
        }
    }
    /// <summary>
    /// Copies from the current frame's already decoded area. It runs an 8-tap horizontal pass over
    /// h + 7 rows starting 3 rows above, then an 8-tap vertical pass, clamping reads to the plane.
    /// Positions are in 1/1024 units, and the luma vector in 1/8 units is halved for subsampled
    /// planes.
    /// </summary>
    private void PredictIntrabc(int plane,int x,int y,int w,int h)
    {
        int sx=plane > 0 ? _f.SubX : 0, sy=plane > 0 ? _f.SubY : 0; long x0=(((long)x<<4)+((2*_mvCol)>>sx))*64L+32L,y0=(((long)y<<4)+((2*_mvRow)>>sy))*64L+32L;
        int maxX=(_f.MiCols*4+sx>>sx)-1,maxY=(_f.MiRows*4+sy>>sy)-1; int round0=_f.BitDepth==12?5:3;
        int round1=_f.BitDepth==12?9:11; BraretorAv1Plane cur=_f.Planes[plane]; var refData=cur.Data; int stride=cur.Stride;
        System.ReadOnlySpan<short> filter=BraretorAv1Tables.SubpelFilters;
        int rows=h+7;
        var intermediateImage=_interIntermediate;
        int start=(int)(y0>>10);
        for(int iy=0;iy<rows;iy++)
        {
            int srcRow=Clip3(0,maxY,start+iy-3)*stride;
            for(int ix=0;ix<w;ix++)
            {
                long px=x0+1024L*ix;
                // The filter row comes from the 1/16 fraction plus a fixed offset into
                // SubpelFilters; for whole-pixel luma positions the fraction is 0.
                int filterIndex=(48+(int)((px>>6)&15L))*8;
                int srcX=(int)(px>>10),sum=0;
                for(int k=0;k<8;k++) sum+=filter[filterIndex+k]*refData[srcRow+Clip3(0,maxX,srcX+k-3)];
                // Intermediate rounding is 5 at 12-bit depth and 3 otherwise, and the second pass
                // uses 9 or 11, so both sum to 14.
                intermediateImage[iy*w+ix]=Round2(sum,round0);
            }
        }
        for(int iy=0;iy<h;iy++)
        {
            long py=(y0&1023L)+1024L*iy;
            int filterIndex=(48+(int)((py>>6)&15L))*8;
            int srcY=(int)(py>>10);
            int dst=(y+iy)*stride+x;
            for(int ix=0;ix<w;ix++)
            {
                int sum=0;
                for(int k=0;k<8;k++) sum+=filter[filterIndex+k]*intermediateImage[(srcY+k)*w+ix];
                refData[dst+ix]=(ushort)Clip1(Round2(sum,round1));
            }
        }
    }
    /// <summary>
    /// Blocks larger than 64 in a dimension are processed in 64x64 chunks, each covering every
    /// plane, so coefficient order interleaves planes per chunk.
    /// </summary>
    private void Residual()
    {
        int blockW=System.Math.Max(1,BlockWidth(_miSize)>>6),blockH=System.Math.Max(1,BlockHeight(_miSize)>>6); int twoPass=blockW>1||blockH>1?Block64x64:_miSize;
        for(int blockY=0;blockY<blockH;blockY++) for(int blockX=0;blockX<blockW;blockX++)
        {
            int baseY=_miRow+(blockY<<4),baseX=_miCol+(blockX<<4);
            for(int plane=0;plane<1+(_hasChroma?2:0);plane++)
            {
                int txSz=_lossless?Tx4x4:GetTxSize(plane,_txSize);
                int tw=BraretorAv1Tables.TxWidth[txSz]>>2,th=BraretorAv1Tables.TxHeight[txSz]>>2;
                int planeSize=GetPlaneResidualSize(twoPass,plane),wx=BraretorAv1Tables.Num4x4BlocksWide[planeSize],hy=BraretorAv1Tables.Num4x4BlocksHigh[planeSize];
                int sx=plane>0?_f.SubX:0,sy=plane>0?_f.SubY:0;
                // Non-lossless copy-block luma follows the transform-size tree stored in
                // InterTxSizes; every other plane and block is tiled with one uniform size.
                if(_isInter&&!_lossless&&plane==0)
                {
                    int baseX4=(baseX>>sx)*4,baseY4=(baseY>>sy)*4;
                    TransformTree(baseX4,baseY4,wx*4,hy*4);
                    continue;
                }
                int startX=(_miCol>>sx)*4,startY=(_miRow>>sy)*4;
                // x and y are in 4-sample plane units relative to the block origin, with the chunk
                // offset already converted for subsampling.
                for(int y=0;y<hy;y+=th) for(int x=0;x<wx;x+=tw) TransformBlock(plane,startX,startY,txSz,x+(blockX<<4>>sx),y+(blockY<<4>>sy));
            }
        }
    }
    /// <summary>
    /// Halves the region along its longer side (or into quadrants when square) until it fits the
    /// stored size at its top-left, then transforms it. A 64x64 region storing 32x32 becomes four
    /// 32x32 blocks.
    /// </summary>
    private void TransformTree(int startX,int startY,int w,int h)
    {
        int maxX=_f.MiCols*4,maxY=_f.MiRows*4;
        if(startX>=maxX||startY>=maxY) return;
        int row=startY>>2,col=startX>>2; byte txSz=_f.InterTxSizes[Mi(row,col)]; byte txw=BraretorAv1Tables.TxWidth[txSz],txh=BraretorAv1Tables.TxHeight[txSz];
        if(w<=txw&&h<=txh)
        {
            int subTx=FindTxSize(w,h); TransformBlock(0,startX,startY,subTx,0,0); return;
        }
        if(w>h) { TransformTree(startX,startY,w/2,h); TransformTree(startX+w/2,startY,w/2,h); }
        else if(w<h) { TransformTree(startX,startY,w,h/2); TransformTree(startX,startY+h/2,w,h/2); }
        else { TransformTree(startX,startY,w/2,h/2); TransformTree(startX+w/2,startY,w/2,h/2); TransformTree(startX,startY+h/2,w/2,h/2); TransformTree(startX+w/2,startY+h/2,w/2,h/2); }
    }
    /// <summary>
    /// Chroma uses the largest rectangle for its residual size, with 64 sides reduced to 32: 16x64
    /// becomes Tx16x32, and 64x64 becomes Tx32x32.
    /// </summary>
    private int GetTxSize(int plane,int txSz)
    {
        if(plane==0) return txSz;
        byte txSzPlane=BraretorAv1Tables.MaxTxSizeRect[GetPlaneResidualSize(_miSize,plane)];
        if(BraretorAv1Tables.TxWidth[txSzPlane]==64||BraretorAv1Tables.TxHeight[txSzPlane]==64)
        {
            if(BraretorAv1Tables.TxWidth[txSzPlane]==16) return Tx16x32;
            if(BraretorAv1Tables.TxHeight[txSzPlane]==16) return Tx32x16;
            return Tx32x32;
        }
        return txSzPlane;
    }
    /// <summary>
    /// Handles one transform block: predict (intra or palette), decode coefficients, reconstruct,
    /// then record the loop-filter size and mark the area decoded. Each transform block is
    /// predicted only after its earlier neighbours are reconstructed.
    /// </summary>
    private void TransformBlock(int plane,int baseX,int baseY,int txSz,int x,int y)
    {
        int startX=baseX+4*x,startY=baseY+4*y,sx=plane>0?_f.SubX:0,sy=plane>0?_f.SubY:0;
        int row=(startY<<sy)>>2,col=(startX<<sx)>>2;
        int txw=BraretorAv1Tables.TxWidth[txSz]>>2,txh=BraretorAv1Tables.TxHeight[txSz]>>2;
        int rowInSuperBlock=row&_sbMask,colInSuperBlock=col&_sbMask;
        int maxX=_f.MiCols*4>>sx,maxY=_f.MiRows*4>>sy;
        if(startX>=maxX||startY>=maxY) return;
        if(!_isInter)
        {
            if(plane==0&&_paletteSizeY>0 || plane!=0&&_paletteSizeUV>0) PredictPalette(plane,startX,startY,x,y,txSz);
            else
            {
                bool isCflIntra=plane>0&&_uvMode==UvCflPred;
                int mode=plane==0?_yMode:(isCflIntra?DcPred:_uvMode);
                // Left and above count as present inside the block even at a tile edge.
                // Above-right and below-left come from the decoded flags just past the transform's
                // corner.
                PredictIntra(plane,startX,startY,(plane==0?_availL:_availLChroma)||x>0,(plane==0?_availU:_availUChroma)||y>0,BlockDecoded(plane,(rowInSuperBlock>>sy)-1,(colInSuperBlock>>sx)+txw),
                    BlockDecoded(plane,(rowInSuperBlock>>sy)+txh,(colInSuperBlock>>sx)-1),mode,BraretorAv1Tables.TxWidthLog2[txSz],BraretorAv1Tables.TxHeightLog2[txSz]);
                if(isCflIntra) PredictChromaFromLuma(plane,startX,startY,txSz);
            }
            // Records how far luma prediction reached in this block.
            if(plane==0) { _maxLumaW=startX+txw*4; _maxLumaH=startY+txh*4; }
        }
        if(!_skip)
        {
            // Skipped blocks keep the prediction; a zero end of block means no nonzero
            // coefficients, so reconstruction is skipped.
            int eob=Coeffs(plane,startX,startY,txSz);
            if(eob>0) Reconstruct(plane,startX,startY,txSz);
        }
        var tf=_f.LoopfilterTxSizes[plane]; int stride=_f.LfStride[plane],rows=tf.Length/stride;var flags=_blockDecoded[plane];
        // Loop-filter sizes are written per 4x4 in plane units and dropped beyond the grid, while
        // the decoded flags cover the full transform.
        for(int yy=0;yy<txh;yy++) { int rr=(row>>sy)+yy; for(int xx=0;xx<txw;xx++) { int cc=(col>>sx)+xx; if(rr<rows&&cc<stride) tf[rr*stride+cc]=(byte)txSz; flags[((rowInSuperBlock>>sy)+yy+1)*_bdStride+(colInSuperBlock>>sx)+xx+1]=1; } }
    }
    /// <summary>
    /// Picks the set of allowed transform types: sizes whose square-up is over 32 get set 0, and
    /// intra 32-sized transforms get 0 as well. The reduced-set flag and 16x16 sizes choose the
    /// smaller sets.
    /// </summary>
    private int GetTxSet(int txSz)
    {
        byte sqr=BraretorAv1Tables.TxSizeSqr[txSz],sqrUp=BraretorAv1Tables.TxSizeSqrUp[txSz]; if(sqrUp>Tx32x32) return 0;
        if(_isInter) return _hdr.ReducedTxSet||sqrUp==Tx32x32?3:(sqr==Tx16x16?2:1);
        return sqrUp==Tx32x32?0:(_hdr.ReducedTxSet?2:(sqr==Tx16x16?2:1));
    }
    private bool IsTxTypeInSet(int txSet,int txType) => _isInter ? BraretorAv1Tables.TxTypeInSetInter[txSet*16+txType]!=0 : BraretorAv1Tables.TxTypeInSetIntra[txSet*16+txType]!=0;
    /// <summary>
    /// Luma takes the type decoded by TransformType. Intra chroma maps the chroma mode, copy-block
    /// chroma uses the luma type at the matching position, and either falls back to DctDct (0) if
    /// the type isn't in the set.
    /// </summary>
    private int ComputeTxType(int plane,int txSz,int blockX,int blockY)
    {
        byte sqrUp=BraretorAv1Tables.TxSizeSqrUp[txSz];
        if(_lossless||sqrUp>Tx32x32) return 0;
        int txSet=GetTxSet(txSz);
        if(plane==0) return _f.TxTypes[Mi(blockY,blockX)];
        int txType;
        if(_isInter)
        {
            int x=System.Math.Max(_miCol,blockX<<_f.SubX),y=System.Math.Max(_miRow,blockY<<_f.SubY);
            txType=_f.TxTypes[Mi(y,x)];
        }
        else txType=BraretorAv1Tables.ModeToTxfm[_uvMode];
        return IsTxTypeInSet(txSet,txType)?txType:0;
    }
    private void SetTxTypes(int x4,int y4,int txSz,int txType)
    {
        // Stores the type in every covered mi, clipped to the frame.
        int h=System.Math.Min(BraretorAv1Tables.TxHeight[txSz]>>2,_f.MiRows-y4),w=System.Math.Min(BraretorAv1Tables.TxWidth[txSz]>>2,_f.MiCols-x4);
        for(int r=0;r<h;r++) _f.TxTypes.AsSpan(Mi(y4+r,x4),w).Fill((byte)txType);
    }
    private void TransformType(int x4,int y4,int txSz)
    {
        // The q index that decides whether a type is coded comes from the segment when
        // segmentation is on; a zero q index, or set 0, leaves DctDct.
        int txSet=GetTxSet(txSz),txType=0,qindex=_hdr.SegmentationEnabled?_hdr.GetQIndex(true,_segmentId,_currentQIndex):_hdr.BaseQIdx;
        if(txSet>0&&qindex>0)
        {
            byte txSzCtx=BraretorAv1Tables.TxSizeSqr[txSz];
            if(_isInter)
            {
                if(txSet==1)
                {
                    int idx=_sr.Read(_cdf,2557+txSzCtx*17,16);
                    txType=BraretorAv1Tables.TxTypeInterInvSet1[idx];
                }
                else if(txSet==2) txType=BraretorAv1Tables.TxTypeInterInvSet2[_sr.Read(_cdf,2591,12)];
                else txType=BraretorAv1Tables.TxTypeInterInvSet3[_sr.Read(_cdf,2604+txSzCtx*3,2)];

            }
            else
            {
                // Intra CDFs are chosen by square size and intra direction; filter-intra blocks
                // use their mapped direction.
                int mode=_useFilterIntra?BraretorAv1Tables.FilterIntraModeToIntraDir[_filterIntraMode]:_yMode;
                if(txSet==1)
                {
                    int idx=_sr.Read(_cdf,2115+(txSzCtx*13+mode)*8,7);
                    txType=BraretorAv1Tables.TxTypeIntraInvSet1[idx];
                }
                else txType=BraretorAv1Tables.TxTypeIntraInvSet2[_sr.Read(_cdf,2323+(txSzCtx*13+mode)*6,5)];
            }
        }
        SetTxTypes(x4,y4,txSz,txType);
    }
    /// <summary>
    /// Class 2 for vertical one-dimensional types, 1 for horizontal ones, and 0 for two-dimensional
    /// types.
    /// </summary>
    private static int GetTxClass(int txType)=>txType switch{VDct or VAdst or VFlipAdst=>2,HDct or HAdst or HFlipAdst=>1,_=>0};
    private System.ReadOnlySpan<short> GetScan(int txSz)
    {
        // Transforms with a 64 side use the scan of their 32-clamped size, since only that region
        // carries coefficients.
        if(txSz==Tx16x64) return BraretorAv1Tables.DefaultScan16x32;
        if(txSz==Tx64x16) return BraretorAv1Tables.DefaultScan32x16;
        if(BraretorAv1Tables.TxSizeSqrUp[txSz]==Tx64x64) return BraretorAv1Tables.DefaultScan32x32;
        if(_planeTxType==Idtx) return DefaultScan(txSz);
        bool mrow = _planeTxType==VDct||_planeTxType==VAdst||_planeTxType==VFlipAdst;
        bool mcol = _planeTxType==HDct||_planeTxType==HAdst||_planeTxType==HFlipAdst;
        return mrow? MrowScan(txSz) : (mcol? McolScan(txSz) : DefaultScan(txSz));
    }
    /// <summary>
    /// Byte scan tables are widened to short once, at type load. Entries 0–10 are default scans,
    /// 11–19 row scans and 20–28 column scans.
    /// </summary>
    private static readonly short[][] ScanCache = BuildScanCache();
    internal static short[] Widen(System.ReadOnlySpan<byte> s){ var a = new short[s.Length]; for(int i=0;i<s.Length;i++) a[i]=s[i]; return a; }
    private static short[][] BuildScanCache()
    {
        return new[]{
            Widen(BraretorAv1Tables.DefaultScan4x4), Widen(BraretorAv1Tables.DefaultScan8x8), Widen(BraretorAv1Tables.DefaultScan16x16), Widen(BraretorAv1Tables.DefaultScan4x8), Widen(BraretorAv1Tables.DefaultScan8x4), Widen(BraretorAv1Tables.DefaultScan8x16), Widen(BraretorAv1Tables.DefaultScan16x8), Widen(BraretorAv1Tables.DefaultScan4x16), Widen(BraretorAv1Tables.DefaultScan16x4), Widen(BraretorAv1Tables.DefaultScan8x32), Widen(BraretorAv1Tables.DefaultScan32x8),
            Widen(BraretorAv1Tables.MrowScan4x4), Widen(BraretorAv1Tables.MrowScan4x8), Widen(BraretorAv1Tables.MrowScan8x4), Widen(BraretorAv1Tables.MrowScan8x8), Widen(BraretorAv1Tables.MrowScan8x16), Widen(BraretorAv1Tables.MrowScan16x8), Widen(BraretorAv1Tables.MrowScan16x16), Widen(BraretorAv1Tables.MrowScan4x16), Widen(BraretorAv1Tables.MrowScan16x4),
            Widen(BraretorAv1Tables.McolScan4x4), Widen(BraretorAv1Tables.McolScan4x8), Widen(BraretorAv1Tables.McolScan8x4), Widen(BraretorAv1Tables.McolScan8x8), Widen(BraretorAv1Tables.McolScan8x16), Widen(BraretorAv1Tables.McolScan16x8), Widen(BraretorAv1Tables.McolScan16x16), Widen(BraretorAv1Tables.McolScan4x16), Widen(BraretorAv1Tables.McolScan16x4)};
    }
    /// <summary>
    /// Sizes without their own entry fall back to the 32x32 default scan.
    /// </summary>
    private static System.ReadOnlySpan<short> DefaultScan(int txSz)=>txSz switch{
        Tx4x4=>ScanCache[0],Tx4x8=>ScanCache[3],Tx8x4=>ScanCache[4],
        Tx8x8=>ScanCache[1],Tx8x16=>ScanCache[5],Tx16x8=>ScanCache[6],
        Tx16x16=>ScanCache[2],Tx16x32=>BraretorAv1Tables.DefaultScan16x32,Tx32x16=>BraretorAv1Tables.DefaultScan32x16,Tx4x16=>ScanCache[7],Tx16x4=>ScanCache[8],
        Tx8x32=>ScanCache[9],Tx32x8=>ScanCache[10],
        _=>BraretorAv1Tables.DefaultScan32x32};
    /// <summary>
    /// The row and column scans cover only sizes up to 16; any other size maps to the 16x4 entry.
    /// </summary>
    private static System.ReadOnlySpan<short> MrowScan(int txSz)=>txSz switch{
        Tx4x4=>ScanCache[11],Tx4x8=>ScanCache[12],
        Tx8x4=>ScanCache[13],
        Tx8x8=>ScanCache[14],Tx8x16=>ScanCache[15],Tx16x8=>ScanCache[16],
        Tx16x16=>ScanCache[17],Tx4x16=>ScanCache[18],
        _=>ScanCache[19]};
    private static System.ReadOnlySpan<short> McolScan(int txSz)=>txSz switch{
        Tx4x4=>ScanCache[20],Tx4x8=>ScanCache[21],
        Tx8x4=>ScanCache[22],
        Tx8x8=>ScanCache[23],Tx8x16=>ScanCache[24],Tx16x8=>ScanCache[25],
        Tx16x16=>ScanCache[26],Tx4x16=>ScanCache[27],
        _=>ScanCache[28]};
    // Decodes the residual coefficients of one transform block, updates the
    // above/left coefficient contexts and returns the end of block.
    private int Coeffs(int plane,int startX,int startY,int txSz)
    {
        int x4=startX>>2,y4=startY>>2,w4=BraretorAv1Tables.TxWidth[txSz]>>2,h4=BraretorAv1Tables.TxHeight[txSz]>>2;
        // The context size is the rounded-up mean of the square and square-up sizes: Tx8x16 gives
        // (1 + 2 + 1) >> 1 = 2.
        int txSzCtx=(BraretorAv1Tables.TxSizeSqr[txSz]+BraretorAv1Tables.TxSizeSqrUp[txSz]+1)>>1,chromaFlag=plane>0?1:0;
        // At most 1024 coefficients are coded, and 512 for 16x64 and 64x16, because 64 sides are
        // clamped to 32.
        int scanSize=(txSz==Tx16x64||txSz==Tx64x16)?512:System.Math.Min(1024,BraretorAv1Tables.TxWidth[txSz]*BraretorAv1Tables.TxHeight[txSz]);
        int[] quant=_quant; System.Array.Clear(quant,0,scanSize);
        int eob=0,cul=0,dcCat=0; int allZeroCtx=AllZeroContext(plane,txSz,x4,y4,w4,h4);
        _maxQuantRow=0; _maxQuantCol=0;
        // An all-zero block leaves eob, cul and dcCat at 0, which still updates the contexts
        // below; luma records DctDct so chroma lookups find a type.
        if(_sr.Read(_cdf,2737+(txSzCtx*13+allZeroCtx)*3,2)==1)
        {
            if(plane==0) SetTxTypes(x4,y4,txSz,DctDct);
        }
        else
        {
            if(plane==0) TransformType(x4,y4,txSz);
            _planeTxType=ComputeTxType(plane,txSz,x4,y4);
            var scan=GetScan(txSz); int txClass=GetTxClass(_planeTxType);
            // The size class is the clamped log2 width plus log2 height minus 4: 4x4 gives 0, 16x8
            // gives 3, and 64x64 gives 6.
            int eobMultisize=System.Math.Min((int)BraretorAv1Tables.TxWidthLog2[txSz],5)+System.Math.Min((int)BraretorAv1Tables.TxHeightLog2[txSz],5)-4;
            int eobCtx=txClass==0?0:1,eobPt;
            switch(eobMultisize){case 0: eobPt=_sr.Read(_cdf,2932+(chromaFlag*2+eobCtx)*6,5)+1;break;case 1: eobPt=_sr.Read(_cdf,2956+(chromaFlag*2+eobCtx)*7,6)+1;break;case 2: eobPt=_sr.Read(_cdf,2984+(chromaFlag*2+eobCtx)*8,7)+1;break;case 3: eobPt=_sr.Read(_cdf,3016+(chromaFlag*2+eobCtx)*9,8)+1;break;case 4: eobPt=_sr.Read(_cdf,3052+(chromaFlag*2+eobCtx)*10,9)+1;break;case 5: eobPt=_sr.Read(_cdf,3092+chromaFlag*11,10)+1;break;default: eobPt=_sr.Read(_cdf,3114+chromaFlag*12,11)+1;break;}
            // eobPt 1 and 2 mean eob 1 and 2, and larger values start at 2^(eobPt-2) + 1 plus
            // extra bits: eobPt 5 gives 9, then a context-coded bit worth 4 and raw bits worth 2
            // and 1, for a range of 9..16.
            eob=eobPt<2?eobPt:(1<<(eobPt-2))+1;int eobShift=System.Math.Max(-1,eobPt-3);
            if(eobShift>=0)
            {
                if(_sr.Read(_cdf,3138+((txSzCtx*2+chromaFlag)*9+(eobPt-3))*3,2)==1) eob+=1<<eobShift;
                for(int i=1;i<System.Math.Max(0,eobPt-2);i++)
                {
                    eobShift=System.Math.Max(0,eobPt-2)-1-i;
                    if(_sr.ReadBool()==1) eob+=1<<eobShift;
                }
            }
            // An eob past the coded area is rejected as corrupt data.
            if(eob>scanSize) throw new BraretorImageDecodeException("Invalid AV1 end of block.");
            byte adjustedTxSz=BraretorAv1Tables.AdjustedTxSize[txSz];int bwl=BraretorAv1Tables.TxWidthLog2[adjustedTxSz],width=1<<bwl;
            int txh=BraretorAv1Tables.TxHeight[adjustedTxSz];
            int eobMultiBase=3426+(txSzCtx*2+chromaFlag)*4*4;
            int coeffBaseBase=3586+(txSzCtx*2+chromaFlag)*42*5;
            int coeffBrBase=5686+(System.Math.Min(txSzCtx,3)*2+chromaFlag)*21*5;
            // Levels are read in reverse scan order. The last coefficient is nonzero by
            // definition, so it reads level - 1 with a context from how far into the block it is:
            // 0, up to 1/8, up to 1/4, or beyond.
            for(int c=eob-1;c>=0;c--)
            {
                int pos=scan[c],level;
                if(c==eob-1)
                {
                    int ctx=c==0?0:(c<=(txh<<bwl)/8?1:(c<=(txh<<bwl)/4?2:3));
                    level=_sr.Read(_cdf,eobMultiBase+ctx*4,3)+1;
                }
                else level=_sr.Read(_cdf,coeffBaseBase+CoeffBaseContext(txSz,txClass,bwl,width,txh,pos)*5,4);
                // Levels above 2 add up to four range reads of 0..3, stopping at the first below
                // 3, so the level reaches at most 15.
                if(level>2)
                {
                    int brCtx=CoeffBrContext(txClass,bwl,width,txh,pos);
                    for(int idx=0;idx<4;idx++) {int brDelta=_sr.Read(_cdf,coeffBrBase+brCtx*5,4);level+=brDelta;if(brDelta<3) break;}
                }
                quant[pos]=level;
            }
            // The second pass, in forward order, reads the signs: DC's sign is context coded and
            // the others are raw bits. Levels at 15 then take a prefix code plus 14, so a prefix
            // of 1 gives 15 and 0,1,x gives 16 or 17.
            for(int c=0;c<eob;c++)
            {
                int pos=scan[c]; int sign=0;
                if(quant[pos]!=0)
                {
                    if(c==0) sign=_sr.Read(_cdf,3408+(chromaFlag*3+DcSignContext(plane,x4,y4,w4,h4))*3,2);
                    else sign=_sr.ReadBool();
                }
                if(quant[pos]>14)
                {
                    int extra=0,bit;
                    // More than 20 prefix zeros is rejected as corrupt data.
                    do { extra++; bit=_sr.ReadBool(); if(extra>20) throw new BraretorImageDecodeException("Invalid AV1 coefficient.");} while(bit==0);
                    int value=1;
                    for(int i=extra-2;i>=0;i--) value=(value<<1)|_sr.ReadBool();
                    quant[pos]=value + 14;
                }
                // The DC category is 1 for a negative DC and 2 for a positive one; the
                // neighbouring blocks' DC sign contexts read it.
                if(pos==0&&quant[pos]>0) dcCat=sign!=0?1:2;
                quant[pos]&=0xFFFFF;
                cul+=quant[pos];
                if(quant[pos]!=0)
                {
                    // Tracks the furthest nonzero row and column on the clamped grid, which bounds
                    // dequantisation and the row pass.
                    int row=pos>>bwl,col=pos&(width-1);
                    if(row>_maxQuantRow) _maxQuantRow=row;
                    if(col>_maxQuantCol) _maxQuantCol=col;
                }
                if(sign!=0) quant[pos]=-quant[pos];
            }
            // The coefficient sum is capped at 63 so it fits the byte contexts.
            cul=System.Math.Min(63,cul);
        }
        var above=_aboveLevel[plane]; var aboveDc=_aboveDc[plane];
        for(int i=0;i<w4;i++) { above[x4+i]=(byte)cul; aboveDc[x4+i]=(byte)dcCat; }
        var left=_leftLevel[plane]; var leftDc=_leftDc[plane];
        for(int i=0;i<h4;i++) { left[y4+i]=(byte)cul; leftDc[y4+i]=(byte)dcCat; }
        return eob;
    }
    /// <summary>
    /// Luma returns 0 when the transform fills the whole residual block, and otherwise grades by
    /// the largest neighbour levels: above 2 and left 0 give 2; above 5 and left 2 give 5. Chroma
    /// returns 7 plus one for each side with any level or DC, plus 3 when the block is larger than
    /// the transform.
    /// </summary>
    private int AllZeroContext(int plane,int txSz,int x4,int y4,int w4,int h4)
    {
        int miCols=_f.MiCols,miRows=_f.MiRows; if(plane>0) { miCols>>=_f.SubX; miRows>>=_f.SubY; }
        byte bw=BraretorAv1Tables.TxWidth[txSz],bh=BraretorAv1Tables.TxHeight[txSz];
        var residualSize=GetPlaneResidualSize(_miSize,plane);
        int blockWidth=BlockWidth(residualSize),blockHeight=BlockHeight(residualSize);
        var above=_aboveLevel[plane];var left=_leftLevel[plane];
        if(plane==0)
        {
            int aboveMax=0,leftMax=0;
            for(int i=0;i<w4;i++) if(x4+i<miCols) aboveMax=System.Math.Max(aboveMax,above[x4+i]);
            for(int i=0;i<h4;i++) if(y4+i<miRows) leftMax=System.Math.Max(leftMax,left[y4+i]);
            aboveMax=System.Math.Min(aboveMax,255); leftMax=System.Math.Min(leftMax,255);
            if(blockWidth==bw && blockHeight==bh) return 0;
            if(aboveMax==0 && leftMax==0) return 1;
            if(aboveMax==0 || leftMax==0) return 2+(System.Math.Max(aboveMax,leftMax)>3?1:0);
            return System.Math.Max(aboveMax,leftMax)<=3?4:(System.Math.Min(aboveMax,leftMax)<=3?5:6);
        }
        var aboveDc=_aboveDc[plane];var leftDc=_leftDc[plane];
        int above2=0,left2=0;
        for(int i=0;i<w4;i++) if(x4+i<miCols) above2|=above[x4+i]|aboveDc[x4+i];
        for(int i=0;i<h4;i++) if(y4+i<miRows) left2|=left[y4+i]|leftDc[y4+i];
        int ctx=(above2!=0?1:0)+(left2!=0?1:0)+7;
        if(blockWidth*blockHeight>bw*bh) ctx+=3;
        return ctx;
    }
    /// <summary>
    /// Counts negative (1) and positive (2) DC categories along both edges: 0 when they balance, 1
    /// when more are negative, 2 when more are positive.
    /// </summary>
    private int DcSignContext(int plane,int x4,int y4,int w4,int h4)
    {
        int miCols=_f.MiCols,miRows=_f.MiRows; if(plane>0) { miCols>>=_f.SubX; miRows>>=_f.SubY; }
        var aboveDc=_aboveDc[plane];var leftDc=_leftDc[plane];
        int dc=0;
        for(int i=0;i<w4;i++) if(x4+i<miCols) { byte v=aboveDc[x4+i]; if(v==1) dc--; else if(v==2) dc++; }
        for(int i=0;i<h4;i++) if(y4+i<miRows) { byte v=leftDc[y4+i]; if(v==1) dc--; else if(v==2) dc++; }
        return dc>0?2:(dc<0?1:0);
    }
    /// <summary>
    /// Adds min(|level|, 3) over five neighbours chosen by class, then halves the sum with
    /// rounding, capped at 4. Two-dimensional classes add a position offset (DC is always 0);
    /// one-dimensional classes add an offset from the row or column, capped at 2.
    /// </summary>
    private int CoeffBaseContext(int txSz,int txClass,int bwl,int width,int height,int pos)
    {
        var q=_quant; int row=pos>>bwl,col=pos-(row<<bwl);
        int mag=0; System.ReadOnlySpan<byte> off=BraretorAv1Tables.SigRefDiffOffset; int tc=txClass*10;
        for(int i=0;i<5;i++)
        {
            int nr=row+off[tc+i*2],nc=col+off[tc+i*2+1];
            if(nr<height&&nc<width) mag+=System.Math.Min(System.Math.Abs(q[(nr<<bwl)+nc]),3);
        }
        int ctx=System.Math.Min((mag+1)>>1,4);
        return txClass==0 ? (row==0&&col==0?0:ctx+BraretorAv1Tables.CoeffBaseCtxOffset[(txSz*5+System.Math.Min(row,4))*5+System.Math.Min(col,4)]) : ctx+BraretorAv1Tables.CoeffBasePosCtxOffset[System.Math.Min(txClass==2?row:col,2)];
    }
    /// <summary>
    /// Adds up to 15 from each of three neighbours, halves with rounding and caps at 6; DC uses it
    /// directly. Otherwise 7 or 14 is added by position, so a sum of 9 at row 1, col 0 in class 0
    /// gives 5 + 7 = 12.
    /// </summary>
    private int CoeffBrContext(int txClass,int bwl,int txw,int txh,int pos)
    {
        var q=_quant; int row=pos>>bwl,col=pos-(row<<bwl);
        int mag=0; System.ReadOnlySpan<byte> off=BraretorAv1Tables.MagRefOffsetWithTxClass; int tc=txClass*6;
        for(int i=0;i<3;i++)
        {
            int nr=row+off[tc+i*2],nc=col+off[tc+i*2+1];
            if(nr<txh&&nc<(1<<bwl)) mag+=System.Math.Min(q[nr*txw+nc],15);
        }
        mag=System.Math.Min((mag+1)>>1,6);
        if(pos==0) return mag;
        return txClass==0?(row>=2||col>=2?mag+14:mag+7):(txClass==1?(col==0?mag+7:mag+14):(row==0?mag+7:mag+14));
    }
    /// <summary>
    /// The lookups hold 256 entries per bit depth: (BitDepth - 8) &gt;&gt; 1 selects 8, 10 or 12
    /// bits, and the index is clipped to 0..255.
    /// </summary>
    private int DcQ(int b)=>BraretorAv1Tables.DcQlookup[(_f.BitDepth-8>>1)*256+Clip3(0,255,b)];
    private int AcQ(int b)=>BraretorAv1Tables.AcQlookup[(_f.BitDepth-8>>1)*256+Clip3(0,255,b)];

    private void Reconstruct(int plane,int x,int y,int txSz)
    {
        // Larger transforms divide dequantised values by 2 (32-sized) or 4 (64-sized).
        int dqDenom=txSz==Tx32x32||txSz==Tx16x32||txSz==Tx32x16||txSz==Tx16x64||txSz==Tx64x16?2:(txSz==Tx64x64||txSz==Tx32x64||txSz==Tx64x32?4:1);
        byte width=BraretorAv1Tables.TxWidthLog2[txSz],height=BraretorAv1Tables.TxHeightLog2[txSz]; int w=1<<width,h=1<<height,wMin=System.Math.Min(32,w),hMin=System.Math.Min(32,h);
        int txType=_planeTxType;
        bool flipUD=txType is FlipAdstDct or FlipAdstFlipAdst or FlipAdstAdst or VFlipAdst,flipLR=txType is DctFlipAdst or FlipAdstFlipAdst or AdstFlipAdst or HFlipAdst;
        int qi=_hdr.GetQIndex(false,_segmentId,_currentQIndex);
        int dq=plane==0?DcQ(qi+_hdr.DeltaQYDc):(plane==1?DcQ(qi+_hdr.DeltaQUDc):DcQ(qi+_hdr.DeltaQVDc));
        int ac=plane==0?AcQ(qi):(plane==1?AcQ(qi+_hdr.DeltaQUAc):AcQ(qi+_hdr.DeltaQVAc));
        // The quantiser matrix applies only to two-dimensional types when matrices are on; level
        // 15 means none.
        int qmLevel=_hdr.UsingQmatrix&&txType<Idtx?_hdr.SegQMLevel[plane,_segmentId]:15;
        System.ReadOnlySpan<byte> iqm=qmLevel>=15?default:BraretorAv1Tables.QuantizerMatrix.Slice((qmLevel*2+(plane>0?1:0))*3344+BraretorAv1Tables.QmOffset[txSz]);
        // Dequantised values are clamped to BitDepth + 8 signed bits, -32768..32767 at 8 bits.
        int bdMax=(1<<(7+_f.BitDepth))-1,bdMin=-(1<<(7+_f.BitDepth));
        int[] dequant=_dequant; int maxRows=System.Math.Min(hMin,_maxQuantRow+1),maxCols=System.Math.Min(wMin,_maxQuantCol+1);
        var quant=_quant;
        for(int row=0;row<maxRows;row++) for(int col=0;col<maxCols;col++)
        {
            int q=quant[row*wMin+col];
            if(q==0){dequant[row*wMin+col]=0;continue;}
            long qAc=row==0&&col==0?dq:ac;
            // The matrix weight scales the step with rounding by 32 before multiplying, and the
            // product's magnitude is kept to 24 bits before the size divide: q 3, step 40 and
            // denom 2 give 60.
            if(qmLevel<15) qAc=qAc*iqm[row*wMin+col]+16>>5;
            long levelBase=q*qAc;
            long level=(System.Math.Abs(levelBase)&0xFFFFFF)/dqDenom;
            long signedLevel=levelBase<0?-level:level;
            dequant[row*wMin+col]=(int)System.Math.Clamp(signedLevel,bdMin,bdMax);
        }
        // Only the nonzero corner is passed on, so the row pass can skip empty rows.
        InverseTransform2D(txSz,txType,maxRows,maxCols,wMin);
        var pl=_f.Planes[plane]; var data=pl.Data; int stride=pl.Stride,resMax=(1<<_f.BitDepth)-1;
        var residual=_residual;
        for(int yy=0,i=0;yy<h;yy++)
        {
            // Flipped types are applied when writing: rows and columns are mirrored as the
            // residual is added, and the sum is clipped to the sample range.
            int outY=(flipUD?h-yy-1:yy),outRow=(y+outY)*stride+x;
            if(flipLR)
                for(int xx=0;xx<w;xx++,i++) { int v=data[outRow+w-xx-1]+residual[i]; data[outRow+w-xx-1]=(ushort)(v<0?0:v>resMax?resMax:v); }
            else
                for(int xx=0;xx<w;xx++,i++) { int v=data[outRow+xx]+residual[i]; data[outRow+xx]=(ushort)(v<0?0:v>resMax?resMax:v); }
        }
    }

    /// <summary>
    /// n is log2 length (2 gives 4-point, and anything above 5 gives 64), and r sets the clamp
    /// range passed to the kernels.
    /// </summary>
    private void InverseDct(int n,int r)
    {
        int min=-(1<<(r-1)),max=(1<<(r-1))-1;
        var t = System.MemoryExtensions.AsSpan(_t);
        switch(n){case 2:BraretorAv1InverseTransforms.Dct4(t, min, max);break;case 3:BraretorAv1InverseTransforms.Dct8(t, min, max);break;case 4:BraretorAv1InverseTransforms.Dct16(t, min, max);break;case 5:BraretorAv1InverseTransforms.Dct32(t, min, max);break;default:BraretorAv1InverseTransforms.Dct64(t, min, max);break;}
    }
    private void InverseAdst(int n,int r)
    {
        int min=-(1<<(r-1)),max=(1<<(r-1))-1;
        if(n==2){InverseAdst4();return;}
        // Eight-point uses Adst8, and every longer length uses Adst16.
        if(n == 3)BraretorAv1InverseTransforms.Adst8(System.MemoryExtensions.AsSpan(_t), min, max);else BraretorAv1InverseTransforms.Adst16(System.MemoryExtensions.AsSpan(_t), min, max);
    }
    /// <summary>
    /// Four-point ADST in 12-bit fixed point: products are formed in long, then each output is
    /// rounded by 2048 &gt;&gt; 12.
    /// </summary>
    private void InverseAdst4()
    {
        var t = _t;
        long s0 = 1321L * t[0],s1 = 2482L * t[0],s2 = 3344L * t[1],s3 = 3803L * t[2],s4 = 1321L * t[2],s5 = 2482L * t[3],s6 = 3803L * t[3]; long s7 = (long)(t[0] - t[2]) + t[3];
        s0 += s3; s1 -= s4;
        s3 = s2; s2 = 3344L * s7;
        s0 += s5; s1 -= s6;
        long x0 = s0 + s3,x1 = s1 + s3,x2 = s2,x3 = s0 + s1 - s3;
        t[0] = (int)(x0 + 2048L >> 12); t[1] = (int)(x1 + 2048L >> 12); t[2] = (int)(x2 + 2048L >> 12); t[3] = (int)(x3 + 2048L >> 12);
    }
    /// <summary>
    /// Scales by 5793/4096 for 4-point, 2 for 8, 11586/4096 for 16, and 4 for longer lengths, with
    /// rounding where not exact.
    /// </summary>
    private void InverseIdentity(int n)
    {
        var t = _t; int k=1<<n;
        switch(n){case 2:for(int i=0;i<k;i++) t[i]=(int)(t[i] * 5793L + 2048L >> 12);break;case 3:for(int i=0;i<k;i++) t[i]*=2;break;case 4:for(int i=0;i<k;i++) t[i]=(int)(t[i] * 11586L + 2048L >> 12);break;default:for(int i=0;i<k;i++) t[i]*=4;break;}
    }
    /// <summary>
    /// Lossless four-point Walsh-Hadamard with integer lifting steps; rows pre-shift inputs by 2
    /// and columns by 0, and the outputs come out in the order a, d, b, c.
    /// </summary>
    private void InverseWht(int shift)
    {
        var t = _t;
        int a=t[0]>>shift,b=t[1]>>shift,c=t[2]>>shift,d=t[3]>>shift;
        a+=b;c-=d;int e=(a-c)>>1;d=e-d;b=e-b;a-=d;c+=b;
        t[0]=a;t[1]=d;t[2]=b;t[3]=c;
    }
    /// <summary>
    /// Row kernels by transform type; any type in neither list uses identity.
    /// </summary>
    private static bool RowIsDct(int txType)=>txType is DctDct or AdstDct or FlipAdstDct or HDct;
    private static bool RowIsAdst(int txType)=>txType is DctAdst or AdstAdst or DctFlipAdst or FlipAdstFlipAdst or AdstFlipAdst or FlipAdstAdst or HAdst or HFlipAdst;
    private static bool ColIsDct(int txType)=>txType is DctDct or DctAdst or DctFlipAdst or VDct;
    private static bool ColIsAdst(int txType)=>txType is AdstDct or AdstAdst or FlipAdstDct or FlipAdstFlipAdst or AdstFlipAdst or FlipAdstAdst or VAdst or VFlipAdst;
    /// <summary>
    /// Row pass, then column pass, into _residual. Rows beyond the nonzero region are zeroed, and
    /// 2:1 rectangles pre-scale by 2896/4096. Row outputs are rounded by the size's shift and
    /// clamped to max(BitDepth + 6, 16) bits; columns are rounded by 4, and lossless uses no
    /// shifts.
    /// </summary>
    private void InverseTransform2D(int txSz,int txType,int rows,int cols,int tw)
    {
        byte w=BraretorAv1Tables.TxWidthLog2[txSz],h=BraretorAv1Tables.TxHeightLog2[txSz];int W=1<<w,H=1<<h;
        int rowShift=_lossless?0:BraretorAv1Tables.TransformRowShift[txSz],colShift=_lossless?0:4;
        int bd1=_f.BitDepth+8;
        int clampBits=System.Math.Max(_f.BitDepth+6,16);
        int min=-(1<<(clampBits-1)),max=(1<<(clampBits-1))-1;
        bool rectColOne=System.Math.Abs(w-h)==1;
        var t=_t;
        var residual=_residual;var dequant=_dequant;
        // When only the first column is nonzero and the row kernel is DCT, each row becomes one
        // constant derived from its first coefficient, without running the full kernel.
        bool rectRowDc=!_lossless&&cols==1&&RowIsDct(txType);
        for(int r=0;r<H;r++)
        {
            int rowOff=r*W;
            if(r>=rows){System.Array.Clear(residual,rowOff,W);continue;}
            if(rectRowDc)
            {
                int a=dequant[r*tw];
                if(rectColOne)a=(int)(a * 2896L + 2048L >> 12);
                int v=Round2((int)(a * 2896L + 2048L >> 12),rowShift);
                System.MemoryExtensions.AsSpan(residual,rowOff,W).Fill(v<min?min:v>max?max:v);
            }
            else
            {
                System.Array.Clear(t,0,W);
                for(int i=0;i<cols;i++)t[i]=dequant[r*tw+i];
                if(rectColOne) for(int i=0;i<cols;i++)t[i]=(int)(t[i] * 2896L + 2048L >> 12);
                if(_lossless) InverseWht(2);
                else if(RowIsDct(txType)) InverseDct(w,bd1);
                else if(RowIsAdst(txType)) InverseAdst(w,bd1);
                else InverseIdentity(w);
                for(int i=0;i<W;i++){int v=Round2(t[i],rowShift);residual[rowOff+i]=v<min?min:v>max?max:v;}
            }
        }
        // Likewise, when only the first row is nonzero and the column kernel is DCT, each column
        // is filled with one rounded value and the column pass returns early.
        bool colOne=!_lossless&&rows==1&&ColIsDct(txType);
        if(colOne)
        {
            for(int c=0;c<W;c++)
            {
                int v=Round2((int)(residual[c] * 2896L + 2048L >> 12),colShift);
                for(int r=0;r<H;r++)residual[r*W+c]=v;
            }
            return;
        }
        for(int c=0;c<W;c++)
        {
            for(int r=0;r<H;r++)t[r]=residual[r*W+c];
            if(_lossless) InverseWht(0);
            else if(ColIsDct(txType)) InverseDct(h,clampBits);
            else if(ColIsAdst(txType)) InverseAdst(h,clampBits);
            else InverseIdentity(h);
            for(int r=0;r<H;r++)residual[r*W+c]=Round2(t[r],colShift);
        }
    }
}
