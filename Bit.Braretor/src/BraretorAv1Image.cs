using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

/// <summary>
/// One AV1 frame's decoded state: pixel planes plus per-block side information used by
/// later stages (CDEF, loop filter, loop restoration). Per-block arrays are
/// indexed <c>row * miCols + col</c> in MI units (4x4 luma blocks), matching the spec's
/// MiSizes / YModes / SkipFlags / SegmentIds tables.
/// </summary>
internal sealed class BraretorAv1Frame : IDisposable
{
    public readonly BraretorAv1SequenceHeader Seq;
    public readonly BraretorAv1FrameHeader Hdr;
    public readonly int MiRows, MiCols;
    public readonly int SubX, SubY, BitDepth, NumPlanes;
    public readonly BraretorAv1Plane[] Planes;

    public readonly byte[] MiSizes, YModes, UVModes;
    // -1 = unset.
    public readonly sbyte[] RefFrames0;
    public readonly byte[] IsInters, Skips, InterTxSizes;
    // Segment map, starting at all zeros.
    public readonly byte[] SegmentIds;

    // Palette sizes per block (0 = not a palette block).
    public readonly byte[] PaletteSizesY, PaletteSizesUV;

    // Per-mi-position transform type, so the coefficient pass can look it up by (mi_row, mi_col).
    public readonly byte[] TxTypes;

    // Per-block motion vectors for intra block copy. Only allocated when the frame
    // header allows intrabc.
    public readonly short[] MvRows, MvCols;

    // delta-lf per-block state - 4 slots per mi block, indexed row*MiCols+col. Only allocated
    // when delta_lf is present on this frame.
    public readonly sbyte[] DeltaLFs;

    // Per plane: the transform size each mi cell was parsed to (loop-filter edge length),
    // stored at subsampled positions for chroma.
    public readonly byte[][] LoopfilterTxSizes;
    public readonly int[] LfStride;

    // cdef_idx per 64x64 cdef cell, -1 until set. Indexed by
    // (mi_row>>4)*CdefStride + (mi_col>>4).
    public readonly sbyte[] CdefIdx;
    public readonly int CdefStride;

    public readonly int[] LrUnitRows = new int[3], LrUnitCols = new int[3];
    public readonly byte[][] LrType = new byte[3][];
    public readonly sbyte[][] LrWiener = new sbyte[3][];
    /// <summary>
    /// LrSgrSet[plane][unit] — per-unit loop-restoration SGR parameter-set index.
    /// </summary>
    public readonly byte[][] LrSgrSet = new byte[3][];
    /// <summary>
    /// LrSgrXqd[plane][2*unit+{0,1}] — per-unit loop-restoration SGR projection
    /// values. Flattened 2-wide per unit.
    /// </summary>
    public readonly short[][] LrSgrXqd = new short[3][];

    public BraretorAv1Frame(BraretorAv1SequenceHeader seq, BraretorAv1FrameHeader hdr)
    {
        Seq = seq;
        Hdr = hdr;
        MiRows = hdr.MiRows;
        MiCols = hdr.MiCols;
        SubX = seq.SubsamplingX;
        SubY = seq.SubsamplingY;
        BitDepth = seq.BitDepth;
        NumPlanes = seq.NumPlanes;

        int sbSize = seq.Use128x128Superblock ? 128 : 64;
        // Plane width is MiCols*4 rounded up to a whole superblock, so blocks along the right edge
        // can be written without bounds checks. For example, MiCols = 30 with 64-pixel superblocks
        // gives 120, rounded up to 128.
        int yW = (((MiCols * 4) + sbSize - 1) / sbSize) * sbSize;
        int yH = (((MiRows * 4) + sbSize - 1) / sbSize) * sbSize;

        Planes = new BraretorAv1Plane[NumPlanes];
        try
        {
            Planes[0] = new BraretorAv1Plane(yW, yH);
            for(int pl = 1; pl < NumPlanes; ++pl)
            {
                // Chroma planes are the padded luma size shifted by the subsampling. For example,
                // a 128x128 luma plane with 4:2:0 gives 64x64.
                Planes[pl] = new BraretorAv1Plane(yW >> SubX, yH >> SubY);
            }

            // Intra block copy reads from pixels already reconstructed in this frame, so the
            // planes are zeroed first. Without intrabc, every pixel is written before it is read.
            if(hdr.AllowIntrabc)
            {
                foreach(BraretorAv1Plane pl in Planes)
                {
                    System.Array.Clear(pl.Data, 0, pl.Stride * pl.Height);
                }
            }

            int area = MiRows * MiCols;
            MiSizes = new byte[area];
            YModes = new byte[area];
            UVModes = new byte[area];
            RefFrames0 = new sbyte[area];
            // RefFrames0 starts at -1 in every cell, so a neighbour that has not been decoded yet
            // reads as unset rather than as reference 0.
            RefFrames0.AsSpan().Fill(-1); // -1 = unset for the inter-context-ref-frame collection hook
            IsInters = new byte[area];
            Skips = new byte[area];
            InterTxSizes = new byte[area];
            SegmentIds = new byte[area];
            PaletteSizesY = new byte[area];
            PaletteSizesUV = new byte[area];
            TxTypes = new byte[area];
            // Only allocated when the frame has intrabc available.
            if(hdr.AllowIntrabc)
            {
                MvRows = new short[area];
                MvCols = new short[area];
            }
            if(hdr.DeltaLfPresent)
            {
                // Each mi cell holds FrameLfCount signed delta slots, one per loop-filter level.
                DeltaLFs = new sbyte[area * BraretorAv1Tables.FrameLfCount];
            }

            // LoopfilterTxSizes per plane at its own (subsampled) MI stride, matching the spec's
            // LoopfilterTxSizes[ plane ] dimensioning (chroma is stored at (row>>subY, col>>subX)).
            LoopfilterTxSizes = new byte[NumPlanes][];
            LfStride = new int[NumPlanes];
            for(int pl = 0; pl < NumPlanes; ++pl)
            {
                int subx = pl == 0 ? 0 : SubX;
                int suby = pl == 0 ? 0 : SubY;
                // Chroma stride rounds up, so an odd MiCols still keeps its last column. For
                // example, MiCols = 31 with SubX = 1 gives (31+1)>>1 = 16.
                LfStride[pl] = (MiCols + subx) >> subx;
                LoopfilterTxSizes[pl] = new byte[LfStride[pl] * ((MiRows + suby) >> suby)];
            }

            // One CDEF cell covers 16 MI units (64 luma pixels). For example, MiCols = 33 gives a
            // stride of (33+15)>>4 = 3.
            CdefStride = (MiCols + 15) >> 4;
            int cdefCells = CdefStride * ((MiRows + 15) >> 4);
            CdefIdx = new sbyte[cdefCells];
            // A value of -1 marks a cell whose cdef_idx has not been read yet.
            CdefIdx.AsSpan().Fill(-1);

            // Loop restoration unit counts and per-unit arrays, for each plane whose restoration
            // type is not RESTORE_NONE.
            if(hdr.UsesLr)
            {
                for(int pl = 0; pl < NumPlanes; ++pl)
                {
                    if(hdr.FrameRestorationType[pl] != BraretorAv1Tables.RestoreNone)
                    {
                        int planeX = pl == 0 ? 0 : SubX, planeY = pl == 0 ? 0 : SubY;
                        int ucSize = hdr.LoopRestorationSize[pl];
                        // Chroma frame sizes use Round2 to match the subsampled dimension. For
                        // example, a height of 101 with SubY = 1 gives 51.
                        LrUnitRows[pl] = CountUnits(ucSize, Round2(hdr.FrameHeight, planeY));
                        LrUnitCols[pl] = CountUnits(ucSize, Round2(hdr.UpscaledWidth, planeX));
                        int n = LrUnitRows[pl] * LrUnitCols[pl];
                        LrType[pl] = new byte[n];
                        // Each restoration unit stores its Wiener taps as 6 signed values.
                        LrWiener[pl] = new sbyte[n * 6];
                        LrSgrSet[pl] = new byte[n];
                        LrSgrXqd[pl] = new short[n * 2];
                    }
                }
            }
        }
        catch // swallow-ok (dispose-cleanup-then-rethrow)
        {
            foreach(BraretorAv1Plane? pl in Planes)
            {
                pl?.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Units are counted with rounding to the nearest whole unit, with a minimum of 1. For example,
    /// unitSize 64 and frameSize 100 give (100+32)/64 = 2, and frameSize 20 still gives 1.
    /// </summary>
    public static int CountUnits(int unitSize, int frameSize)
    {
        return Math.Max((frameSize + (unitSize >> 1)) / unitSize, 1);
    }

    /// <summary>
    /// This divides by 2^n with rounding to nearest, and n = 0 returns x unchanged. For example,
    /// Round2(5, 1) = 3.
    /// </summary>
    public static int Round2(int x, int n)
    {
        return n == 0 ? x : (x + (1 << (n - 1))) >> n;
    }

    public void Dispose()
    {
        foreach(BraretorAv1Plane? pl in Planes)
        {
            pl?.Dispose();
        }
    }
}

/// <summary>
/// Decoded AV1 image: its planes plus the format information needed to interpret them.
/// </summary>
internal sealed class BraretorAv1Image : IDisposable
{
    /// <summary>frame width in pixels</summary>
    public required int Width { get; init; }

    /// <summary>frame height in pixels</summary>
    public required int Height { get; init; }

    public required int BitDepth { get; init; }

    public required int SubX { get; init; }

    public required int SubY { get; init; }

    public required bool MonoChrome { get; init; }

    public required BraretorAv1SequenceHeader Seq { get; init; }

    public required BraretorAv1Plane[] Planes { get; init; }

    /// <summary>Frame identifier of this image.</summary>
    public int FrameId { get; init; }

    /// <summary>True if frames were skipped for this image.</summary>
    public bool SkippedFrames { get; set; }

    /// <summary>Disposes the plane buffers.</summary>
    public void Dispose()
    {
        foreach(BraretorAv1Plane pl in Planes)
        {
            pl.Dispose();
        }
    }
}
