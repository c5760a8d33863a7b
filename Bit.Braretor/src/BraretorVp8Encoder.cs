/*
 * Encodes an RGBA image buffer as a single VP8 key frame. Pixels are converted to 4:2:0 YUV, and
 * partly transparent macroblocks are flattened. Each macroblock then chooses between four
 * whole-block luma predictions and sixteen per-4x4 predictions, and among four chroma predictions,
 * by comparing distortion plus lambda-weighted bit cost. The chosen quantised levels are packed
 * into _store, which later passes replay to revise coefficient probabilities and write the frame.
 * One PutCoeffs walk serves three token sinks: it sums bit costs during decisions, counts branch
 * outcomes for probability updates, and emits real bits. Scratch arrays and _levels are shared
 * between trial and commit steps, so the order of copies in EncodeMacroblock matters.
 */
namespace Bit.Braretor;

internal sealed partial class BraretorVp8Encoder
{
    /// <summary>
    /// Cost of coding a zero (Cost0) or a one (Cost1) at 8-bit probability p, where p/256 is the
    /// chance of a zero, in 1/256 bit units; at p = 128 both are 256, one full bit.
    /// </summary>
    internal static readonly int[] Cost0 = BuildCosts(true);
    internal static readonly int[] Cost1 = BuildCosts(false);
    /// <summary>
    /// Five entries: the four 16x16 luma modes in order, then the cost of signalling per-4x4 modes.
    /// </summary>
    private static readonly int[] YModeCost = BuildYModeCosts();
    private static readonly int[] UVModeCost = BuildUVModeCosts();
    /// <summary>
    /// Flat table of 1000 costs indexed by (aboveMode * 10 + leftMode) * 10 + mode, as read in
    /// TryI4.
    /// </summary>
    private static readonly int[] BModeCost = BuildBModeCosts();
    /// <summary>
    /// For each of the 10 per-4x4 modes, the (tree position, bit) pairs taken from the root of the
    /// mode tree to that mode's leaf.
    /// </summary>
    private static readonly (int Position, bool Bit)[][] BModePaths = BuildBModePaths();
    /// <summary>
    /// Scaled butterfly constants for the float forward DCT, about 0.6533 for CosA and 0.2706 for
    /// CosB.
    /// </summary>
    private static readonly float CosA = (float)(Math.Sqrt(0.5) * Math.Cos(22.5 * Math.PI / 180));
    private static readonly float CosB = (float)(Math.Sqrt(0.5) * Math.Cos(67.5 * Math.PI / 180));

    private readonly BraretorImageBuffer _image;
    private readonly CancellationToken _ct;
    private readonly int _width;
    private readonly int _height;
    private readonly int _mbWidth;
    private readonly int _mbHeight;
    private readonly BraretorVp8Frame _source;
    private readonly BraretorVp8Frame _recon;
    /// <summary>
    /// Set only by FlattenTransparentAreas, for macroblocks in which no in-image pixel has nonzero
    /// alpha.
    /// </summary>
    private readonly bool[] _transparentMb;

    private readonly int _qIndex;
    private readonly BraretorVp8Decoder.Quant _q;
    private readonly QuantStep _y1;
    private readonly QuantStep _y2;
    private readonly QuantStep _uv;
    /// <summary>
    /// Rate-distortion weights: scores are distortion * 256 + lambda * cost, with cost in 1/256
    /// bits. For example, Y1Ac = 20 gives 0.14 * 400 = 56, and _lambdaSad = sqrt(56) ≈ 7.48 for the
    /// cheaper SATD pre-selection.
    /// </summary>
    private readonly long _lambda;
    private readonly long _lambdaUV;
    private readonly float _lambdaSad;

    /// <summary>
    /// Per-macroblock decisions, indexed by macroblock number; _bModes holds 16 entries per
    /// macroblock.
    /// </summary>
    private readonly bool[] _is4x4;
    private readonly byte[] _yMode, _uvMode, _bModes;
    private readonly bool[] _skip, _inner;
    /// <summary>
    /// Start of each macroblock's entries in _store; a macroblock with no nonzero levels records
    /// the same offset as the next one that stores data.
    /// </summary>
    private readonly int[] _storeOffset;
    /// <summary>
    /// Packed levels for all macroblocks, doubled in Store whenever the next macroblock might not
    /// fit.
    /// </summary>
    private short[] _store = new short[1 << 16];
    private int _storeLength;

    /// <summary>
    /// A working copy of the default coefficient probabilities, which UpdateProbabilities may
    /// revise; _probaUpdated marks each revised entry.
    /// </summary>
    private readonly byte[] _probas = BraretorVp8Tables.DefaultCoeffProbas.ToArray();
    private readonly bool[] _probaUpdated = new bool[BraretorVp8Tables.DefaultCoeffProbas.Length];

    private readonly byte[] _srcY = new byte[16 * 16];
    private readonly byte[] _srcU = new byte[8 * 8];
    private readonly byte[] _srcV = new byte[8 * 8];
    private readonly float[] _coeffs = new float[16 * 16];
    /// <summary>
    /// Scratch of 25 blocks of 16 levels in zigzag order: blocks 0-15 are luma, block 16 is the
    /// luma DC block, 17-20 are U and 21-24 are V.
    /// </summary>
    private readonly short[] _levels = new short[(16 + 1 + 8) * 16];
    /// <summary>
    /// Luma and DC levels (17 blocks) of the best 16x16 mode so far, kept because each TryI16 call
    /// overwrites _levels.
    /// </summary>
    private readonly short[] _bestLevels16 = new short[17 * 16];
    private readonly short[] _levels4 = new short[16 * 16];
    private readonly short[] _uvLevels = new short[8 * 16];
    private readonly short[] _bestUVLevels = new short[8 * 16];
    private readonly short[] _raster = new short[16 * 16];
    private readonly byte[] _bestRecon16 = new byte[16 * 16];
    private readonly byte[] _bestReconUV = new byte[8 * 8 * 2];
    private readonly byte[] _bestRecon4 = new byte[4 * 4];
    private readonly byte[] _modes4 = new byte[16];

    private int _mbx, _mby;

    private BraretorVp8Encoder(BraretorImageBuffer image, double quality, CancellationToken ct)
    {
        _image = image;
        _ct = ct;
        _width = image.Width;
        _height = image.Height;
        _source = new BraretorVp8Frame(_width, _height);
        _recon = new BraretorVp8Frame(_width, _height);
        _mbWidth = _source.MbWidth;
        _mbHeight = _source.MbHeight;
        var numMb = _mbWidth * _mbHeight;
        _transparentMb = new bool[numMb];
        _is4x4 = new bool[numMb];
        _yMode = new byte[numMb];
        _uvMode = new byte[numMb];
        _bModes = new byte[numMb * 16];
        _skip = new bool[numMb];
        _inner = new bool[numMb];
        _storeOffset = new int[numMb];

        // Each QuantStep keeps the reciprocal step plus a rounding bias. With step 10, a
        // coefficient of 26 becomes 2.6 + 0.4 = 3.0, so 3, while 25 becomes 2.9, so 2; the AC bias
        // of 0.34 rounds up only from a fraction of 0.66.
        _qIndex = QualityToIndex(quality);
        _q = BraretorVp8Decoder.Quant.Create(_qIndex, 0, 0, 0, 0, 0);
        _y1 = new QuantStep(_q.Y1Dc, _q.Y1Ac, 0.4f, 0.34f);
        _y2 = new QuantStep(_q.Y2Dc, _q.Y2Ac, 0.4f, 0.34f);
        _uv = new QuantStep(_q.UvDc, _q.UvAc, 0.4f, 0.34f);
        _lambda = Math.Max(1L, (long)(0.14 * _q.Y1Ac * _q.Y1Ac));
        _lambdaUV = Math.Max(1L, (long)(0.14 * _q.UvAc * _q.UvAc));
        _lambdaSad = MathF.Sqrt(_lambda);
    }

    // Map the 0..1 quality setting onto a quantiser index using a cube root
    // that keeps the middle of the range useful.
    internal static int QualityToIndex(double quality)
    {
        // The two branches meet at 0.75, where both give 0.5; cbrt(0.5) ≈ 0.794 gives index 26,
        // quality 0.5 gives 39, quality 1 gives 0 and quality 0 gives 127.
        var c = Math.Clamp(quality, 0, 1);
        var inner = c < 0.75 ? c * (2.0 / 3.0) : 2 * c - 1;
        var index = (int)Math.Round(127 * (1 - Math.Cbrt(inner)));
        return Math.Clamp(index, 0, 127);
    }

    public static byte[] Encode(BraretorImageBuffer image, double quality, CancellationToken ct)
    {
        // The order matters: ConvertToYuv fills _source before macroblock decisions read it, and
        // the decisions fill _store, which UpdateProbabilities and WriteFrame replay.
        var encoder = new BraretorVp8Encoder(image, quality, ct);
        encoder.ConvertToYuv();
        encoder.DecideMacroblocks();

        var filterLevel = encoder.ChooseFilterLevel();

        // quantising ignores update status, so probabilities can still be revised
        // after decisions have been made without shifting any costs
        encoder.UpdateProbabilities();

        return encoder.WriteFrame(filterLevel);
    }

    private void ConvertToYuv()
    {
        // Alpha checks run only when some pixel is transparent; otherwise chroma is a plain
        // average and no flattening happens.
        var hasAlpha = _image.HasTransparency();

        var yStride = _source.YStride;
        // Rows are padded to whole macroblocks by repeating the last image row, and columns by
        // repeating the last pixel of each row.
        for (var y = 0; y < _source.MbHeight * 16; y++)
        {
            var row = _image.GetRow(Math.Min(y, _height - 1));
            var dst = _source.Y.AsSpan(y * yStride, yStride);
            for (var x = 0; x < yStride; x++)
            {
                var pixel = row[Math.Min(x, _width - 1)];
                // BT.601 limited-range luma in 16-bit fixed point with rounding: white
                // (255,255,255) gives 235 and black gives 16.
                dst[x] = (byte)(((16829 * pixel.R) + (33039 * pixel.G) + (6416 * pixel.B) + (16 << 16) + (1 << 15)) >> 16);
            }
        }

        var uvStride = _source.UVStride;
        var chromaWidth = (_width + 1) >> 1;
        var chromaHeight = (_height + 1) >> 1;
        for (var y = 0; y < _source.MbHeight * 8; y++)
        {
            // Each chroma sample covers image rows 2y and 2y+1 and columns 2x and 2x+1, clamped to
            // the last row and column so padding repeats the edge.
            var y0 = Math.Min(2 * Math.Min(y, chromaHeight - 1), _height - 1);
            var y1 = Math.Min(y0 + 1, _height - 1);
            var row0 = _image.GetRow(y0);
            var row1 = _image.GetRow(y1);
            for (var x = 0; x < uvStride; x++)
            {
                var x0 = Math.Min(2 * Math.Min(x, chromaWidth - 1), _width - 1);
                var x1 = Math.Min(x0 + 1, _width - 1);
                var p00 = row0[x0];
                var p01 = row0[x1];
                var p10 = row1[x0];
                var p11 = row1[x1];

                int r, g, b;
                var alpha = p00.A + p01.A + p10.A + p11.A;
                // When alpha is uniform (none, all opaque or all clear) the four colours are
                // simply summed; r, g and b are 4x an average, so 0..1020.
                if (!hasAlpha || alpha == 4 * 255 || alpha == 0)
                {
                    r = p00.R + p01.R + p10.R + p11.R;
                    g = p00.G + p01.G + p10.G + p11.G;
                    b = p00.B + p01.B + p10.B + p11.B;
                }
                else
                {
                    // Partly transparent 2x2 groups weight each colour by its alpha, and * 4 /
                    // alpha rescales to the same 4x range as the plain sum.
                    r = ((p00.R * p00.A) + (p01.R * p01.A) + (p10.R * p10.A) + (p11.R * p11.A)) * 4 / alpha;
                    g = ((p00.G * p00.A) + (p01.G * p01.A) + (p10.G * p10.A) + (p11.G * p11.A)) * 4 / alpha;
                    b = ((p00.B * p00.A) + (p01.B * p01.A) + (p10.B * p10.A) + (p11.B * p11.A)) * 4 / alpha;
                }

                // Shifting by 18 rather than 16 divides out the 4x sum. The coefficients of each
                // row sum to zero, so a gray such as r = g = b = 400 gives exactly 128 for U and
                // V.
                _source.U[(y * uvStride) + x] = BraretorVp8Decoder.Clip8(((-9714 * r) - (19070 * g) + (28784 * b) + (128 << 18) + (1 << 17)) >> 18);
                _source.V[(y * uvStride) + x] = BraretorVp8Decoder.Clip8(((28784 * r) - (24103 * g) - (4681 * b) + (128 << 18) + (1 << 17)) >> 18);
            }
        }

        if (hasAlpha)
        {
            FlattenTransparentAreas();
        }
    }

    // make transparent regions (and fully transparent 2x2 chroma blocks) cheap
    // to predict and quantise by filling them with the average of the opaque
    // pixels in the macroblock
    private void FlattenTransparentAreas()
    {
        // Edge macroblocks that extend past the image can never count 256 visible pixels, so their
        // padding is always refilled, even when every in-image pixel is opaque.
        for (var mbY = 0; mbY < _mbHeight; mbY++)
        {
            for (var mbX = 0; mbX < _mbWidth; mbX++)
            {
                long srcY = 0, sumU = 0, sumV = 0;
                int nonTransparentY = 0, nonTransparentUv = 0;

                for (var y = mbY * 16; y < Math.Min(_height, mbY * 16 + 16); y++)
                {
                    var row = _image.GetRow(y);
                    for (var x = mbX * 16; x < Math.Min(_width, mbX * 16 + 16); x++)
                    {
                        if (row[x].A == 0)
                        {
                            continue;
                        }

                        // Each visible luma pixel adds the chroma sample covering it, so chroma
                        // averages are weighted by how many visible pixels share each sample.
                        srcY += _source.Y[y * _source.YStride + x];
                        nonTransparentY++;

                        var uvIndex = (y >> 1) * _source.UVStride + (x >> 1);
                        sumU += _source.U[uvIndex];
                        sumV += _source.V[uvIndex];
                        nonTransparentUv++;
                    }
                }

                // A macroblock with no visible pixel keeps its values and is marked;
                // EncodeMacroblock then replaces its source with its own DC prediction.
                if (nonTransparentY == 0)
                {
                    _transparentMb[mbY * _mbWidth + mbX] = true;
                    continue;
                }

                if (nonTransparentY == 256)
                {
                    continue;
                }

                // Integer averages truncate; nonTransparentUv equals nonTransparentY here, so
                // neither divisor is zero.
                var dcY = (byte)(srcY / nonTransparentY);
                var dcU = (byte)(sumU / nonTransparentUv);
                var dcV = (byte)(sumV / nonTransparentUv);

                for (var y = mbY * 16; y < mbY * 16 + 16; y++)
                {
                    // The row index is clamped so GetRow stays in range, and the y and x bounds
                    // checks come before row[x] so padding positions never index the row.
                    var row = _image.GetRow(Math.Min(y, _height - 1));
                    for (var x = mbX * 16; x < mbX * 16 + 16; x++)
                    {
                        if (y >= _height || x >= _width || row[x].A == 0)
                        {
                            _source.Y[y * _source.YStride + x] = dcY;
                        }
                    }
                }

                for (var y = mbY * 8; y < mbY * 8 + 8; y++)
                {
                    for (var x = mbX * 8; x < mbX * 8 + 8; x++)
                    {
                        // A chroma sample is kept when any of its four luma positions is inside
                        // the image and not fully transparent; otherwise it takes the macroblock
                        // average.
                        var isOpaque = false;
                        for (var i = 0; i < 4 && !isOpaque; i++)
                        {
                            var yy = 2 * y + (i >> 1);
                            var xx = 2 * x + (i & 1);
                            isOpaque = yy < _height && xx < _width && _image.GetRow(yy)[xx].A != 0;
                        }

                        if (!isOpaque)
                        {
                            _source.U[y * _source.UVStride + x] = dcU;
                            _source.V[y * _source.UVStride + x] = dcV;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Expects _mbx and _mby to name the macroblock that mb indexes. work has a 32-byte stride,
    /// with luma at offset 40 (row 1, column 8), U at 584 and V at 600. nzTop/nzLeft hold nonzero
    /// flags: 0-3 luma, 4-5 U, 6-7 V, 8 DC. modesTop/modesLeft hold the neighbouring 4x4 modes.
    /// </summary>
    private void EncodeMacroblock(int mb, Span<byte> work, Span<byte> nzTop, Span<byte> nzLeft, Span<byte> modesTop, Span<byte> modesLeft)
    {
        // build edges into the working buffer and extend them with the top-right
        // of the macroblock above for the per-4x4 modes
        BraretorVp8Decoder.LoadEdges(_recon, _mbx, _mby, work);
        // Offset 24 is row 0, column 24: the four pixels above and to the right of the luma block.
        var topRightOffset = 24;
        // For i = 3, 7 and 11, those pixels are copied just right of luma rows 3, 7 and 11. The
        // rightmost 4x4 blocks in block rows 1-3 then predict from the macroblock's top-right
        // pixels.
        for (var i = 3; i < 12; i += 4)
        {
            var src = work.Slice(topRightOffset, 4);
            src.CopyTo(work.Slice(40 + i * 32 + 16));
        }

        LoadSource(work, _transparentMb[mb]);

        // 16x16 candidates

        var bestI16Score = long.MaxValue;
        var bestI16Mode = 0;
        // Ties keep the earlier mode. The winner's reconstruction and 17 level blocks are saved
        // because the next trial overwrites both.
        for (var mode = 0; mode < 4; mode++)
        {
            var score = TryI16(mode, work, nzTop, nzLeft);
            if (score < bestI16Score)
            {
                bestI16Score = score;
                bestI16Mode = mode;
                CopyBlock(work, 40, 32, _bestRecon16, 0, 16, 16);
                var source = _levels.AsSpan(0, 17 * 16);
                source.CopyTo(_bestLevels16);
            }
        }

        // 4x4 candidates

        var is4x4 = !_transparentMb[mb]
            && TryI4(work, nzTop, nzLeft, modesTop, modesLeft, budget: bestI16Score);

        if (!is4x4)
        {
            // The 16x16 reconstruction is restored because a failed TryI4 leaves its own pixels in
            // the luma area, and later steps read work.
            CopyBlock(_bestRecon16, 0, 16, work, 40, 32, 16);
            _bestLevels16.CopyTo(_levels, 0);
        }
        else
        {
            _levels4.CopyTo(_levels, 0);
            // 4x4 luma has no separate DC block, so block 16 is cleared before nonzero flags and
            // Store read it.
            var dcLevels = _levels.AsSpan(16 * 16, 16);
            dcLevels.Clear();
        }

        // chroma

        var bestUVScore = long.MaxValue;
        var bestUVMode = 0;
        for (var mode = 0; mode < 4; mode++)
        {
            var score = TryUV(mode, work, nzTop, nzLeft);
            if (score < bestUVScore)
            {
                bestUVScore = score;
                bestUVMode = mode;
                CopyBlock(work, 584, 32, _bestReconUV, 0, 8, 8);
                CopyBlock(work, 600, 32, _bestReconUV, 64, 8, 8);
                _uvLevels.CopyTo(_bestUVLevels, 0);
            }
        }

        // After the loop, work holds the last tried chroma mode, so the best chroma reconstruction
        // and levels are put back.
        CopyBlock(_bestReconUV, 0, 8, work, 584, 32, 8);
        CopyBlock(_bestReconUV, 64, 8, work, 600, 32, 8);
        _bestUVLevels.CopyTo(_levels, (16 + 1) * 16);

        // commit the chosen modes and nonzero state

        _is4x4[mb] = is4x4;
        _yMode[mb] = (byte)bestI16Mode;
        _uvMode[mb] = (byte)bestUVMode;
        // Neighbour contexts take the bottom row (modes 12-15) for the block below and the right
        // column (modes 3, 7, 11, 15) for the block to the right.
        if (is4x4)
        {
            _modes4.CopyTo(_bModes, mb * 16);
            for (var i = 0; i < 4; i++)
            {
                modesTop[i] = _modes4[12 + i];
            }

            for (var i = 0; i < 4; i++)
            {
                modesLeft[i] = _modes4[(i * 4) + 3];
            }
        }
        else
        {
            // For 16x16 macroblocks every 4x4 slot and every neighbour context is filled with the
            // 16x16 mode number.
            var collapsed = _bModes.AsSpan(mb * 16, 16);
            collapsed.Fill((byte)bestI16Mode);
            modesTop.Fill((byte)bestI16Mode);
            modesLeft.Fill((byte)bestI16Mode);
        }

        // In 16x16 mode the first coefficient of each luma block is carried by the DC block, so
        // luma scanning starts at position 1.
        int first = is4x4 ? 0 : 1;
        var hasNonZero = false;
        if (!is4x4)
        {
            var dcLevels = _levels.AsSpan(16 * 16, 16);
            var dcNonZero = (byte)(LastNonZero(dcLevels, 0) >= 0 ? 1 : 0);
            nzTop[8] = nzLeft[8] = dcNonZero;
            hasNonZero |= dcNonZero != 0;
        }

        for (var i = 0; i < 16; i++)
        {
            var y = _levels.AsSpan(i * 16, 16);
            var n = (byte)(LastNonZero(y, first) >= first ? 1 : 0);
            nzTop[i & 3] = nzLeft[i >> 2] = n;
            hasNonZero |= n != 0;
        }

        for (var i = 0; i < 8; i++)
        {
            var y = _levels.AsSpan((17 + i) * 16, 16);
            var n = (byte)(LastNonZero(y, 0) >= 0 ? 1 : 0);
            var ch = i >> 2;
            // Chroma block i is plane i >> 2, column i & 1 and row (i >> 1) & 1; U uses flags 4-5
            // and V uses 6-7.
            nzTop[4 + (ch * 2) + (i & 1)] = nzLeft[4 + (ch * 2) + ((i >> 1) & 1)] = n;
            hasNonZero |= n != 0;
        }

        _skip[mb] = !hasNonZero;
        _inner[mb] = is4x4 || HasDecodedCoefficients(is4x4);
        // The offset is recorded before Store advances _storeLength, and a macroblock whose levels
        // are all zero writes nothing.
        _storeOffset[mb] = _storeLength;
        if (hasNonZero)
        {
            Store(is4x4);
        }
    }

    private void LoadSource(Span<byte> work, bool transparent)
    {
        if (transparent)
        {
            // a fully transparent macroblock uses DC prediction from its
            // (synthetic) edges so no real pixels are needed
            BraretorVp8Predict.Luma16(0, work, 40, _mbx > 0, _mby > 0);
            BraretorVp8Predict.Chroma8(0, work, 584, _mbx > 0, _mby > 0);
            BraretorVp8Predict.Chroma8(0, work, 600, _mbx > 0, _mby > 0);
            CopyBlock(work, 40, 32, _srcY, 0, 16, 16);
            CopyBlock(work, 584, 32, _srcU, 0, 8, 8);
            CopyBlock(work, 600, 32, _srcV, 0, 8, 8);
            return;
        }

        // Padding added in ConvertToYuv guarantees full 16x16 and 8x8 blocks at every macroblock
        // position.
        CopyBlock(_source.Y, (_mby * 16 * _source.YStride) + (_mbx * 16), _source.YStride, _srcY, 0, 16, 16);
        CopyBlock(_source.U, (_mby * 8 * _source.UVStride) + (_mbx * 8), _source.UVStride, _srcU, 0, 8, 8);
        CopyBlock(_source.V, (_mby * 8 * _source.UVStride) + (_mbx * 8), _source.UVStride, _srcV, 0, 8, 8);
    }

    private bool TryI4(Span<byte> work, ReadOnlySpan<byte> nzTop, ReadOnlySpan<byte> nzLeft, ReadOnlySpan<byte> modesTop, ReadOnlySpan<byte> modesLeft, long budget)
    {
        // Local copies of the nonzero flags let trial blocks update context without touching the
        // caller's state when 4x4 is rejected.
        Span<byte> top = stackalloc byte[4];
        Span<byte> left = stackalloc byte[4];
        nzTop[..4].CopyTo(top);
        nzLeft[..4].CopyTo(left);

        Span<int> candidates = stackalloc int[10];
        Span<float> candidateScores = stackalloc float[10];
        Span<float> rawCoefficients = stackalloc float[16];
        Span<short> levels = stackalloc short[16];
        Span<short> raster = stackalloc short[16];

        // start from the cost of signalling the 4x4 mode so the running total
        // can be compared against the best 16x16 score as blocks are decided
        var total = _lambda * YModeCost[4];

        for (var n = 0; n < 16; n++)
        {
            // _srcY has a stride of 16, so block n starts at row 4 * (n >> 2) * 16 plus column 4 *
            // (n & 3).
            var offset = BlockOffset(n);
            var (gx, gy) = (n & 3, n >> 2);
            var sourceOffset = gy * 64 + gx * 4;
            // Blocks on the top row or left column take their neighbour mode from the adjacent
            // macroblock; the others use modes already chosen in this one.
            var aboveMode = n < 4 ? (int)modesTop[n] : _modes4[n - 4];
            var leftMode = (n & 3) == 0 ? (int)modesLeft[n >> 2] : _modes4[n - 1];
            var costs = BModeCost.AsSpan((aboveMode * 10 + leftMode) * 10, 10);

            for (var mode = 0; mode < 10; mode++)
            {
                BraretorVp8Predict.Luma4(mode, work, offset);
                // A cheap pre-score for each of the 10 modes: SATD plus sqrt(lambda) times the
                // mode cost converted from 1/256 bits.
                candidateScores[mode] = Satd(_srcY, sourceOffset, work, offset) + (_lambdaSad * costs[mode] / 256);
                candidates[mode] = mode;
            }

            // Insertion sort of the mode indices by ascending pre-score; only the first four go
            // through the full transform, quantise and reconstruct below.
            for (var i = 1; i < 10; i++)
            {
                for (var j = i; j > 0 && candidateScores[candidates[j]] < candidateScores[candidates[j - 1]]; j--)
                {
                    (candidates[j], candidates[j - 1]) = (candidates[j - 1], candidates[j]);
                }
            }

            var bestScore = long.MaxValue;
            var bestMode = 0;
            var bestTnz = 0;
            // Coefficient context is the sum of the above and left nonzero flags, 0 to 2.
            var context = top[n & 3] + left[n >> 2];
            for (var i = 0; i < 4; i++)
            {
                var mode = candidates[i];
                BraretorVp8Predict.Luma4(mode, work, offset);
                ForwardDct(_srcY, sourceOffset, 16, work, offset, rawCoefficients);
                var nonZero = Quantize(rawCoefficients, levels, 0, _y1);

                var tokenCost = new CostSink();
                PutCoeffs(ref tokenCost, _probas, 3, context, 0, levels);

                // reconstruct the block so distortion is measured on decoded pixels
                raster.Clear();
                Dequantize(levels, raster, _q.Y1Dc, _q.Y1Ac, 0);
                BraretorVp8Decoder.AddResidual(raster, work, offset);

                // Distortion is taken from the reconstructed pixels in work and scaled by 256 to
                // match lambda times costs measured in 1/256 bits.
                var distortion = Sse(work, offset, _srcY, sourceOffset, 4, 16) * 256;
                var score = distortion + (_lambda * (tokenCost.Total + costs[mode]));

                if (score < bestScore)
                {
                    bestScore = score;
                    bestMode = mode;
                    // Quantize returns the last nonzero position or -1, so the flag for
                    // neighbouring blocks is 1 only when a level survives.
                    bestTnz = nonZero >= 0 ? 1 : 0;
                    CopyBlock(work, offset, 32, _bestRecon4, 0, 4, 4);
                    levels.CopyTo(_levels4.AsSpan(n * 16, 16));
                }
            }

            // The best reconstruction must be back in work before the next block, because later
            // 4x4 blocks predict from these pixels.
            CopyBlock(_bestRecon4, 0, 4, work, offset, 32, 4);
            _modes4[n] = (byte)bestMode;
            top[n & 3] = left[n >> 2] = (byte)bestTnz;

            total += bestScore;
            // An early false leaves work, _modes4 and _levels4 partly filled; the caller restores
            // the 16x16 result. A tie with the budget also rejects 4x4.
            if (total >= budget)
            {
                return false;
            }
        }

        return true;
    }

    private long TryUV(int mode, Span<byte> work, ReadOnlySpan<byte> nzTop, ReadOnlySpan<byte> nzLeft)
    {
        // Both chroma planes are predicted whole before any residual is added, so the block order
        // below only affects the nonzero contexts.
        BraretorVp8Predict.Chroma8(mode, work, 584, _mbx > 0, _mby > 0);
        BraretorVp8Predict.Chroma8(mode, work, 600, _mbx > 0, _mby > 0);

        Span<byte> top = stackalloc byte[4];
        Span<byte> left = stackalloc byte[4];
        nzTop.Slice(4, 4).CopyTo(top);
        nzLeft.Slice(4, 4).CopyTo(left);

        Span<float> raw = stackalloc float[16];
        Span<short> raster = stackalloc short[16];
        var tokenCost = new CostSink();

        for (var n = 0; n < 8; n++)
        {
            var ch = n >> 2;
            var x = n & 1;
            var y = (n >> 1) & 1;
            var source = ch == 0 ? _srcU : _srcV;
            // _srcU and _srcV have a stride of 8, so a 4-row step is 32 bytes in the source and 4
            // * 32 in work.
            var offset = (ch == 0 ? 584 : 600) + (y * 4 * 32) + (x * 4);

            ForwardDct(source, y * 32 + x * 4, 8, work, offset, raw);
            var levelsSpan = _uvLevels.AsSpan(n * 16, 16);
            var nz = Quantize(raw, levelsSpan, 0, _uv);

            PutCoeffs(ref tokenCost, _probas, 2, top[ch * 2 + x] + left[ch * 2 + y], 0, levelsSpan);
            top[ch * 2 + x] = left[ch * 2 + y] = (byte)(nz >= 0 ? 1 : 0);

            raster.Clear();
            Dequantize(levelsSpan, raster, _q.UvDc, _q.UvAc, 0);
            BraretorVp8Decoder.AddResidual(raster, work, offset);
        }

        var distortion = Sse(work, 584, _srcU, 0, 8, 8) + Sse(work, 600, _srcV, 0, 8, 8);

        // Combines both planes' distortion with the token cost and the chroma mode cost in the
        // same units as the luma scores.
        return (distortion * 256) + (_lambdaUV * (tokenCost.Total + UVModeCost[mode]));
    }

    /// <summary>
    /// Block 5, for example, lies at 40 + 1 * 128 + 4 = 172: row 5, column 12 of work.
    /// </summary>
    private static int BlockOffset(int n) =>
        40 + ((n >> 2) * 4 * 32) + ((n & 3) * 4);

    private void Store(bool is4x4)
    {
        // Worst case per macroblock: 25 blocks, each with one count plus 16 levels, so 425 shorts;
        // one doubling always makes room.
        const int MaxCoefficient = (16 + 1 + 8) * (16 + 1);

        if (_storeLength + MaxCoefficient > _store.Length)
        {
            Array.Resize(ref _store, _store.Length * 2);
        }

        // Storage order is the DC block (16), then luma 0-15, then chroma 17-24; 4x4 macroblocks
        // skip the DC block.
        var first = is4x4 ? 1 : 0;
        for (var block = first; block < 17 + 8; block++)
        {
            var i = block == 0 ? 16 : (block <= 16 ? block - 1 : block);
            var levels = _levels.AsSpan(i * 16, 16);
            // Each entry is a count followed by that many levels; levels 3, 0, -1 with the rest
            // zero are stored as 3, 3, 0, -1.
            var n = LastNonZero(levels, 0) + 1;
            _store[_storeLength++] = (short)n;
            levels[..n].CopyTo(_store.AsSpan(_storeLength));
            _storeLength += n;
        }
    }

    /// <summary>
    /// Residual (source minus prediction, prediction stride 32) is transformed in two float passes.
    /// The DC output is half the residual sum, so a flat residual of 2 over 16 pixels gives 16.
    /// </summary>
    private static void ForwardDct(ReadOnlySpan<byte> src, int srcOffset, int srcStride, ReadOnlySpan<byte> pred, int predOffset, Span<float> output)
    {
        Span<float> tmp = stackalloc float[16];

        for (var i = 0; i < 4; i++)
        {
            var s = srcOffset + (i * srcStride);
            var r = predOffset + (i * 32);
            var d0 = src[s] - pred[r];
            var d1 = src[s + 1] - pred[r + 1];
            var d2 = src[s + 2] - pred[r + 2];
            var d3 = src[s + 3] - pred[r + 3];
            var a0 = d0 + d3;
            var a1 = d1 + d2;
            var a2 = d1 - d2;
            var a3 = d0 - d3;
            tmp[i * 4] = 0.5f * (a0 + a1);
            tmp[i * 4 + 1] = (CosA * a3) + (CosB * a2);
            tmp[i * 4 + 2] = 0.5f * (a0 - a1);
            tmp[i * 4 + 3] = (CosB * a3) - (CosA * a2);
        }

        for (var i = 0; i < 4; i++)
        {
            var c0 = tmp[i];
            var c1 = tmp[i + 4];
            var c2 = tmp[i + 8];
            var c3 = tmp[i + 12];
            var a0 = c0 + c3;
            var a1 = c1 + c2;
            var a2 = c1 - c2;
            var a3 = c0 - c3;
            output[i] = a0 + a1;
            output[4 + i] = 2 * ((CosA * a3) + (CosB * a2));
            output[8 + i] = a0 - a1;
            output[12 + i] = 2 * ((CosB * a3) - (CosA * a2));
        }
    }

    /// <summary>
    /// Float Walsh-Hadamard transform of a 4x4 raster; output[0] is half the sum of all 16 inputs.
    /// </summary>
    private static void ForwardWalsh(ReadOnlySpan<float> input, Span<float> output)
    {
        Span<float> tmp = stackalloc float[16];

        for (var i = 0; i < 4; i++)
        {
            var v0 = input[i * 4];
            var v1 = input[(i * 4) + 1];
            var v2 = input[(i * 4) + 2];
            var v3 = input[(i * 4) + 3];
            tmp[i * 4] = v0 + v1 + v2 + v3;
            tmp[i * 4 + 1] = v0 + v1 - v2 - v3;
            tmp[i * 4 + 2] = v0 - v1 - v2 + v3;
            tmp[i * 4 + 3] = v0 - v1 + v2 - v3;
        }

        for (var i = 0; i < 4; i++)
        {
            var a0 = tmp[i];
            var a1 = tmp[i + 4];
            var a2 = tmp[i + 8];
            var a3 = tmp[i + 12];
            output[i] = 0.5f * (a0 + a1 + a2 + a3);
            output[4 + i] = 0.5f * (a0 + a1 - a2 - a3);
            output[8 + i] = 0.5f * (a0 - a1 - a2 + a3);
            output[12 + i] = 0.5f * (a0 - a1 + a2 - a3);
        }
    }

    /// <summary>
    /// Levels are written in zigzag order, with positions before first set to zero. Magnitudes are
    /// capped at 2047, and the return value is the last nonzero position, or -1.
    /// </summary>
    private static int Quantize(ReadOnlySpan<float> raster, Span<short> levels, int first, QuantStep q)
    {
        var zig = BraretorVp8Tables.Zigzag;
        var lastZero = -1;

        for (var i = 0; i < 16; i++)
        {
            if (i < first)
            {
                levels[i] = 0;
                continue;
            }

            var value = raster[zig[i]];
            var sign = value < 0;
            var magnitude = MathF.Abs(value);
            var quantized = i == 0
                ? (magnitude * q.DcInverse) + q.DcBias
                : (magnitude * q.AcInverse) + q.AcBias;
            var level = quantized >= 2047 ? 2047 : (int)quantized;
            levels[i] = (short)(sign ? -level : level);
            if (level != 0)
            {
                lastZero = i;
            }
        }

        return lastZero;
    }

    /// <summary>
    /// Positions before first are left as they are in raster, so callers clear it first.
    /// </summary>
    private static void Dequantize(ReadOnlySpan<short> levels, Span<short> raster, int dc, int ac, int first)
    {
        var zig = BraretorVp8Tables.Zigzag;
        for (var i = first; i < 16; i++)
        {
            raster[zig[i]] = (short)(levels[i] * (i > 0 ? ac : dc));
        }
    }

    private static int LastNonZero(ReadOnlySpan<short> levels, int first)
    {
        for (var i = 15; i >= first; i--)
        {
            if (levels[i] != 0)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// a is read with the work stride of 32 and b with bStride.
    /// </summary>
    private static long Sse(ReadOnlySpan<byte> a, int aOffset, ReadOnlySpan<byte> b, int bOffset, int size, int bStride)
    {
        long sum = 0;

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var diff = a[aOffset + (y * 32) + x] - b[bOffset + (y * bStride) + x];
                sum += diff * diff;
            }
        }

        return sum;
    }

    // sum of absolute transformed differences
    private static float Satd(ReadOnlySpan<byte> src, int srcOffset, ReadOnlySpan<byte> pred, int predOffset)
    {
        Span<int> tmp = stackalloc int[16];

        for (var i = 0; i < 4; i++)
        {
            var s = srcOffset + (i * 16);
            var r = predOffset + (i * 32);
            var d0 = src[s] - pred[r];
            var d1 = src[s + 1] - pred[r + 1];
            var d2 = src[s + 2] - pred[r + 2];
            var d3 = src[s + 3] - pred[r + 3];
            var a0 = d0 + d3;
            var a1 = d1 + d2;
            var a2 = d1 - d2;
            var a3 = d0 - d3;
            tmp[i * 4] = a0 + a1;
            tmp[i * 4 + 1] = a3 + a2;
            tmp[i * 4 + 2] = a0 - a1;
            tmp[i * 4 + 3] = a3 - a2;
        }

        var sum = 0;
        for (var i = 0; i < 4; i++)
        {
            var a0 = tmp[i] + tmp[i + 12];
            var a1 = tmp[i + 4] + tmp[i + 8];
            var a2 = tmp[i + 4] - tmp[i + 8];
            var a3 = tmp[i] - tmp[i + 12];
            sum += Math.Abs(a0 + a1) + Math.Abs(a2 + a3) + Math.Abs(a0 - a1) + Math.Abs(a3 - a2);
        }

        return sum / 2f;
    }

    private static void CopyBlock(ReadOnlySpan<byte> src, int srcOffset, int srcStride, Span<byte> dst, int dstOffset, int dstStride, int size)
    {
        for (var y = 0; y < size; y++)
        {
            src.Slice(srcOffset + (y * srcStride), size).CopyTo(dst.Slice(dstOffset + (y * dstStride)));
        }
    }

    /// <summary>
    /// Squared error over the visible image only, luma then chroma, against the converted source.
    /// </summary>
    private long FrameError(BraretorVp8Frame f)
    {
        long error = 0;

        for (var y = 0; y < _height; y++)
        {
            var a = f.Y.AsSpan(y * f.YStride, _width);
            var b = _source.Y.AsSpan(y * f.YStride, _width);
            for (var x = 0; x < a.Length; x++)
            {
                var diff = a[x] - b[x];
                error += diff * diff;
            }
        }

        var chromaWidth = (_width + 1) >> 1;
        for (var y = 0; y < (_height + 1) >> 1; y++)
        {
            for (var x = 0; x < chromaWidth; x++)
            {
                var index = (y * f.UVStride) + x;
                var du = f.U[index] - _source.U[index];
                var dv = f.V[index] - _source.V[index];
                error += (du * du) + (dv * dv);
            }
        }

        return error;
    }

    // tally branch outcomes, then keep the updated probabilities whose saving
    // outweighs the cost of signalling the update
    private void UpdateProbabilities()
    {
        var stats = new StatsSink(new int[_probas.Length * 2]);
        WalkTokens(ref stats);

        var updateProbas = BraretorVp8Tables.CoeffUpdateProbas;

        for (var i = 0; i < _probas.Length; i++)
        {
            // Counts are stored in pairs per probability: even entries for zero outcomes, odd
            // entries for one outcomes.
            var n0 = stats.Counts[2 * i];
            var n1 = stats.Counts[(2 * i) + 1];
            if (n0 + n1 == 0)
            {
                continue;
            }

            var current = _probas[i];
            // The new probability is the rounded share of zeros: n0 = 30 and n1 = 10 give (7650 +
            // 20) / 40 = 191. It is clamped so neither branch costs infinity.
            var updated = Math.Clamp((int)(((255L * n0) + ((n0 + n1) / 2)) / (n0 + n1)), 1, 255);
            // Keeping the old value costs a zero on the update flag; changing it costs a one on
            // that flag plus 2048, the eight bits of the new value.
            var oldCost = ((long)n0 * Cost0[current]) + ((long)n1 * Cost1[current]) + Cost0[updateProbas[i]];
            var newCost = ((long)n0 * Cost0[updated]) + ((long)n1 * Cost1[updated]) + Cost1[updateProbas[i]] + 2048;
            if (newCost < oldCost)
            {
                _probas[i] = (byte)updated;
                _probaUpdated[i] = true;
            }
        }
    }

    // token emission replays the decisions that were stored during analysis
    // rather than rebinarising anything, so both passes cost out identical
    // callback sequences

    private int Load(int pos, Span<short> levels)
    {
        // Reverses Store: reads the count, copies that many levels, zeroes the rest and returns
        // the position of the next block.
        var n = _store[pos++];
        levels.Clear();
        _store.AsSpan(pos, n).CopyTo(levels);
        return pos + n;
    }

    // a coefficient list is scanned from `first`; after a zero the end-of-block
    // flag is not coded for the next coefficient, and an end-of-block is only
    // written when the block stops before its last position
    private static void PutCoeffs<TSink>(ref TSink sink, byte[] probas, int type, int ctx, int first, ReadOnlySpan<short> levels) where TSink : struct, ITokenSink
    {
        // p indexes a run of probabilities for one band and context in the flat table; after a
        // zero the next context is 0, after a one it is 1, otherwise 2.
        var bands = BraretorVp8Tables.Bands;
        var last = LastNonZero(levels, first);
        var n = first;
        var p = BraretorVp8Tables.ProbaIndex(type, bands[n], ctx);
        var skipEob = false;

        while (n <= last)
        {
            if (!skipEob)
            {
                sink.Put(probas[p], bit: true, p);
            }

            // For levels 2, 0, 1 the walk emits: more, nonzero, large, value 2, sign; more, zero;
            // (no end flag) nonzero, one, sign; then end-of-block at position 3.
            var v = levels[n];
            var a = v < 0 ? -v : v;
            if (a == 0)
            {
                sink.Put(probas[p + 1], bit: false, p + 1);
                skipEob = true;
                n++;
                p = BraretorVp8Tables.ProbaIndex(type, bands[n], 0);
                continue;
            }

            sink.Put(probas[p + 1], bit: true, p + 1);

            int nextContext;
            if (a == 1)
            {
                sink.Put(probas[p + 2], bit: false, p + 2);
                nextContext = 1;
            }
            else
            {
                sink.Put(probas[p + 2], bit: true, p + 2);
                PutLargeValue(ref sink, probas, p, a);
                nextContext = 2;
            }

            // The sign uses a fixed probability and no table index, so StatsSink does not count
            // it.
            sink.Put(128, bit: v < 0);
            skipEob = false;
            n++;
            p = BraretorVp8Tables.ProbaIndex(type, bands[n], nextContext);
        }

        if (n < 16)
        {
            sink.Put(probas[p], bit: false, p);
        }
    }

    private static void PutLargeValue<TSink>(ref TSink sink, byte[] probas, int p, int v) where TSink : struct, ITokenSink
    {
        // Values 2 to 4 use at most three tree bits: 2 is 0,0; 3 is 0,1,0; 4 is 0,1,1.
        if (v <= 4)
        {
            sink.Put(probas[p + 3], bit: false, p + 3);
            if (v == 2)
            {
                sink.Put(probas[p + 4], bit: false, p + 4);
            }
            else
            {
                sink.Put(probas[p + 4], bit: true, p + 4);
                sink.Put(probas[p + 5], bit: v == 4, p + 5);
            }
        }
        else
        {
            sink.Put(probas[p + 3], bit: true, p + 3);

            ReadOnlySpan<byte> extra;
            int first;
            int low;
            int start;
            int extraIndex;
            if (v <= 10)
            {
                sink.Put(probas[p + 6], bit: false, p + 6);
                if (v <= 6)
                {
                    sink.Put(probas[p + 7], bit: false, p + 7);
                    // 5 and 6 share one fixed-probability bit; 7 to 10 code v - 7 as two fixed
                    // bits, so 9 sends 1 then 0.
                    sink.Put(159, bit: v == 6);
                }
                else
                {
                    sink.Put(probas[p + 7], bit: true, p + 7);
                    sink.Put(165, bit: v - 7 >= 2);
                    sink.Put(145, bit: ((v - 7) & 1) != 0);
                }
            }
            else
            {
                sink.Put(probas[p + 6], bit: true, p + 6);
                // The ranges are 11-18, 19-34, 35-66 and 67 and up, each with its own extra-bit
                // table. Two table bits pick the range from first; extra bits carry v - start,
                // most significant first.
                if (v <= 18)
                {
                    first = 0;
                    low = 3;
                    start = 11;
                    extra = BraretorVp8Tables.Cat3;
                }
                else if (v <= 18 + 16)
                {
                    first = 1;
                    low = 4;
                    start = 19;
                    extra = BraretorVp8Tables.Cat4;
                }
                else if (v <= 18 + 16 + 32)
                {
                    first = 2;
                    low = 5;
                    start = 35;
                    extra = BraretorVp8Tables.Cat5;
                }
                else
                {
                    first = 3;
                    low = 11;
                    start = 67;
                    extra = BraretorVp8Tables.Cat6;
                }

                extraIndex = first >> 1;
                sink.Put(probas[p + 8], bit: extraIndex != 0, p + 8);
                sink.Put(probas[p + 9 + extraIndex], (first & 1) != 0, p + 9 + extraIndex);

                var rest = v - start;
                // With 20, rest is 1 over four bits: 0, 0, 0, 1. The 2047 cap keeps rest at or
                // below 1980, inside 11 bits.
                for (var n = 0; n < low; n++)
                {
                    sink.Put(extra[n], bit: ((rest >> (low - 1 - n)) & 1) != 0);
                }
            }
        }
    }

    /// <summary>
    /// Holds reciprocal step sizes, so the steps passed in must be nonzero.
    /// </summary>
    private readonly record struct QuantStep(float DcInverse, float AcInverse, float DcBias, float AcBias)
    {
        public QuantStep(int dc, int ac, float dcBias, float acBias)
            : this(1f / dc, 1f / ac, dcBias, acBias)
        {
        }
    }

    internal interface ITokenSink
    {
        /// <summary>
        /// index is the position in the coefficient probability table, or -1 for fixed-probability
        /// bits such as signs and extra bits.
        /// </summary>
        void Put(int probability, bool bit, int index = -1);
    }

    /// <summary>
    /// A struct passed by ref, so Total accumulates across PutCoeffs calls, in 1/256 bits.
    /// </summary>
    private struct CostSink : ITokenSink
    {
        public int Total;

        public void Put(int probability, bool bit, int index = -1)
        {
            Total += bit ? Cost1[probability] : Cost0[probability];
        }
    }

    /// <summary>
    /// Copies of this struct share the same counts array, so counts still add up when it is passed
    /// by value.
    /// </summary>
    private readonly struct StatsSink(int[] counts) : ITokenSink
    {
        public int[] Counts { get; } = counts;

        public void Put(int probability, bool bit, int index = -1)
        {
            if (index >= 0)
            {
                Counts[(2 * index) + (bit ? 1 : 0)]++;
            }
        }
    }

    private readonly struct TokenWriter(BraretorVp8BoolEncoder encoder) : ITokenSink
    {
        public BraretorVp8BoolEncoder Encoder { get; } = encoder;

        public void Put(int probability, bool bit, int index = -1)
        {
            Encoder.PutBit(probability, bit);
        }
    }

    private static int[] BuildCosts(bool zero)
    {
        var costs = new int[256];
        for (var p = 0; p < 256; p++)
        {
            // p = 0 is raised to 1 for zeros, so Cost0[0] is 2048 (8 bits), while Cost1[0] is 0.
            var probability = zero ? Math.Max(p, 1) / 256.0 : (256 - p) / 256.0;
            costs[p] = (int)Math.Round(-Math.Log2(probability) * 256);
        }

        return costs;
    }

    // luma mode costs along the key frame mode tree; the last entry is the
    // cost of choosing per-4x4 modes
    private static int[] BuildYModeCosts()
    {
        const int Mode16 = 145;
        // The first tree bit picks between the 16x16 modes (1) and per-4x4 modes (0). The four
        // 16x16 modes then take bits (0,0), (1,1), (0,1) and (1,0) on the next two nodes.
        var prefixY = Cost1[Mode16];

        return
        [
            prefixY + Cost0[156] + Cost0[163],
            prefixY + Cost1[156] + Cost1[128],
            prefixY + Cost0[156] + Cost1[163],
            prefixY + Cost1[156] + Cost0[128],
            Cost0[Mode16],
        ];
    }

    private static int[] BuildUVModeCosts()
    {
        const int FirstBranch = 142;

        // Mode 0 needs one bit, mode 2 two bits, and modes 1 and 3 three bits each.
        return
        [
            Cost0[FirstBranch],
            Cost1[FirstBranch] + Cost1[114] + Cost1[183],
            Cost1[FirstBranch] + Cost0[114],
            Cost1[FirstBranch] + Cost1[114] + Cost0[183],
        ];
    }

    // each 4x4 intra mode follows its own bit path through the 4x4 mode tree
    private static (int Position, bool Bit)[][] BuildBModePaths()
    {
        // Pairs of entries at even positions are tree nodes; a value of 0 or below is the leaf for
        // mode -value, and a positive value is the next node's position.
        sbyte[] tree =
        [
            0, 2, -1, 4, -2, 6, 8, 12, -3, 10,
            -5, -6, -4, 14, -7, 16, -8, -9
        ];

        var paths = new (int Position, bool Bit)[10][];

        // Depth-first walk on one shared list: mode 0 gives [(0,0)], mode 1 gives [(0,1),(2,0)]
        // and mode 2 gives [(0,1),(2,1),(4,0)].
        void Walk(int node, List<(int Position, bool Bit)> path)
        {
            for (var b = 0; b < 2; b++)
            {
                var next = tree[node + b];
                path.Add((node, b == 1));
                if (next <= 0)
                {
                    paths[-next] = path.ToArray();
                }
                else
                {
                    Walk(next, path);
                }

                path.RemoveAt(path.Count - 1);
            }
        }

        Walk(0, []);
        return paths;
    }

    // cost of each 4x4 mode for every combination of the modes above and to
    // the left, looked up through the key frame 4x4 mode probabilities
    private static int[] BuildBModeCosts()
    {
        var paths = BuildBModePaths();
        var probas = BraretorVp8Tables.KeyFrameBModeProbas;
        var costs = new int[100 * 10];

        // The outer index is the combined neighbour context (above mode * 10 + left mode) and the
        // inner index is the mode being costed, matching the lookup in TryI4.
        for (var above = 0; above < 100; above++)
        {
            for (var left = 0; left < 10; left++)
            {
                var cost = 0;
                foreach (var (position, bit) in paths[left])
                {
                    // Node positions are even, so position >> 1 selects one of the 9 probabilities
                    // for that context.
                    var p = probas[(above * 9) + (position >> 1)];
                    cost += bit ? Cost1[p] : Cost0[p];
                }

                costs[(above * 10) + left] = cost;
            }
        }

        return costs;
    }
}
