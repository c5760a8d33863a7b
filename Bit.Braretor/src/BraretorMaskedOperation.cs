/*
 * Runs an image operation only where a mask covers the image and blends its result with the
 * untouched original by the mask's coverage. Apply checks that the size is kept, asks the mask for
 * the rectangle it can affect, and simplifies the operation; if nothing would change it returns a
 * copy of the source. Otherwise the mask is rendered for that rectangle only. A point operation is
 * processed row by row through ApplyPerPixel, and any other operation runs over the whole image
 * before BlendBack mixes the original back in. Both paths end in Mix, which weights each pixel by
 * coverage.
 */
using System;
using System.Buffers;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

/// <summary>
/// Runs an operation on the area a mask lets through, and keeps the result of the other areas.
/// </summary>
public sealed class BraretorMaskedOperation : BraretorImageOperation
{
    public BraretorMaskedOperation(IBraretorImageOperation operation, BraretorMask mask)
    {
        Operation = operation ?? throw new ArgumentNullException(nameof(operation));
        Mask = mask ?? throw new ArgumentNullException(nameof(mask));
    }

    public IBraretorImageOperation Operation { get; }
    public BraretorMask Mask { get; }

    public override string Name => Operation.Name + " (masked)";

    /// <summary>
    /// Either condition alone makes the result equal to the source, so Apply can skip rendering the
    /// mask.
    /// </summary>
    public override bool IsIdentity => Operation.IsIdentity || Mask.IsEmpty;

    public override Size GetOutputSize(Size inputSize)
    {
        var output = Operation.GetOutputSize(inputSize);

        // Mix pairs source and edited pixels by position, so an operation that resizes the image
        // has nothing to line up with.
        if (output != inputSize)
        {
            throw new ArgumentException(
                $"'{Operation.Name}' turns a {inputSize.Width}x{inputSize.Height} image into {output.Width}x{output.Height}, " +
                "and only operations that keep the size can be applied through a mask.");
        }

        return inputSize;
    }

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Called only for its size check, so a resizing operation throws before any mask is
        // rendered.
        GetOutputSize(source.Size);
        var affected = Mask.GetAffectedBounds(source.Size);

        // Simplify can also return null, for a pipeline that optimizes down to nothing.
        var innerOperation = IsIdentity || affected.IsEmptyArea()
            ? null
            : Simplify(Operation, source.Size);

        if (innerOperation is null)
        {
            //the operation changes nothing, or the mask lets nothing through: the source is the result
            return GetMutableCopy(source, context);
        }

        // The selection covers only the affected rectangle, so its rows are read at y -
        // affected.Top and its columns line up with affected.Left.
        using var selection = Mask.RenderWindow(source.Size, affected, source, context.WithProgress(null));

        if (innerOperation is BraretorPointOperation point)
        {
            return ApplyPerPixel(source, selection, point, affected, context);
        }

        // WithMutation(false) is passed because the source must stay intact: BlendBack reads it
        // afterwards as the original.
        var edited = innerOperation.Apply(source, context.WithMutation(false));

        try
        {
            if (edited.Size != source.Size)
            {
                throw new InvalidOperationException(
                    $"'{innerOperation.Name}' reported keeping the size but produced a {edited.Width}x{edited.Height} image.");
            }

            // The edited buffer is overwritten in place and becomes the result.
            BlendBack(source, edited, selection, affected, context.WithProgress(null));

            return edited;
        }
        catch
        {
            // The edited buffer is disposed only on failure, because on success ownership passes
            // to the caller.
            edited.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A pipeline that optimizes to one step is unwrapped, so a single point operation can still
    /// take the per-pixel path in Apply.
    /// </summary>
    private static IBraretorImageOperation? Simplify(IBraretorImageOperation operation, Size size)
    {
        if (operation is not BraretorPipelineOperation pipeline)
        {
            return operation.IsIdentity ? null : operation;
        }

        var optimized = pipeline.Pipeline.Optimize(size);

        return optimized.Count switch
        {
            0 => null,
            1 => optimized[0],
            _ => new BraretorPipelineOperation(optimized, pipeline.Name)
        };
    }

    //Runs the operation once over the mask's bounds, then mixes the original back over the others.
    private static BraretorImageBuffer ApplyPerPixel(
        BraretorImageBuffer source,
        BraretorMaskBuffer mask,
        BraretorPointOperation operation,
        Rectangle affected,
        BraretorOperationContext context)
    {
        // The output may be the source buffer itself; inPlace below tells the two cases apart.
        var output = GetOutputBuffer(source, context, source.Width, source.Height, false);

        try
        {
            using var processor = new BraretorPointOperationExecutor.RowProcessor(operation);

            // When writing in place, the pixels outside the affected rectangle already hold the
            // original and need no copying.
            var inPlace = ReferenceEquals(output, source);

            if (!inPlace)
            {
                CopyRowsOutside(source, output, affected);
            }

            // Only the rows of the affected rectangle are processed in parallel bands, with its
            // width passed as the per-row amount of work.
            BraretorParallelRows.For(processor.Context(context), affected.Top, affected.Bottom, affected.Width,
                (start, end, band) =>
                {
                    // The Vector4 buffer is rented only when the processor needs more than lookup
                    // tables; otherwise an empty span is passed to Process.
                    var buffer = processor.UsesTablesOnly ? null : ArrayPool<System.Numerics.Vector4>.Shared.Rent(affected.Width);
                    var sourcePixelsBuffer = ArrayPool<BraretorRgba32>.Shared.Rent(affected.Width);

                    try
                    {
                        for (var y = start; y < end; y++)
                        {
                            // Every 16th row of a band checks for cancellation and reports
                            // progress across the whole rectangle: with affected.Top 100 and
                            // Height 200, row 150 reports 0.25.
                            if (((y - start) & 15) == 0)
                            {
                                band.ThrowIfCancellationRequested();
                                band.ReportProgress((double)(y - affected.Top) / affected.Height);
                            }

                            var sourceRow = source.GetRow(y);
                            var outputRow = output.GetRow(y);

                            if (!inPlace)
                            {
                                sourceRow[..affected.Left].CopyTo(outputRow);
                                sourceRow[affected.Right..].CopyTo(outputRow[affected.Right..]);
                            }

                            var coverage = mask.GetRow(y - affected.Top);
                            var sourcePixels = sourceRow.Slice(affected.Left, affected.Width);
                            var targetPixels = outputRow.Slice(affected.Left, affected.Width);

                            //a row the mask leaves untouched has nothing to blend
                            if (coverage.IndexOfAnyExcept((byte)0) < 0)
                            {
                                if (!inPlace)
                                {
                                    sourcePixels.CopyTo(targetPixels);
                                }

                                continue;
                            }

                            // The edited pixels go to a rented buffer rather than straight to the
                            // target, because in place the target aliases the source, and Mix
                            // still needs the original.
                            var edited = sourcePixelsBuffer.AsSpan(0, affected.Width);

                            processor.Process(sourcePixels, edited, buffer.AsSpan(0, buffer is null ? 0 : affected.Width));

                            Mix(sourcePixels, edited, coverage, targetPixels);
                        }
                    }
                    finally
                    {
                        if (buffer is not null)
                        {
                            ArrayPool<System.Numerics.Vector4>.Shared.Return(buffer);
                        }

                        ArrayPool<BraretorRgba32>.Shared.Return(sourcePixelsBuffer);
                    }
                });

            context.ReportProgress(1);

            return output;
        }
        catch
        {
            // The source is never disposed here, since it belongs to the caller.
            if (!ReferenceEquals(output, source))
            {
                output.Dispose();
            }

            throw;
        }
    }

    //Blends the processed area back over the original, weighted by the mask, and copies the rest untouched.
    private static void BlendBack(
        BraretorImageBuffer source,
        BraretorImageBuffer processed,
        BraretorMaskBuffer mask,
        Rectangle affected,
        BraretorOperationContext context)
    {
        // The processed buffer holds the operation's result everywhere, so every row outside the
        // mask's bounds must be restored from the source.
        CopyRowsOutside(source, processed, affected);

        BraretorParallelRows.For(context, affected.Top, affected.Bottom, affected.Width,
            (start, end, band) =>
            {
                for (var y = start; y < end; y++)
                {
                    if (((y - start) & 31) == 0)
                    {
                        band.ThrowIfCancellationRequested();
                    }

                    var sourceRow = source.GetRow(y);
                    var processedRow = processed.GetRow(y);

                    //the pixels outside the mask's bounds keep the original
                    sourceRow[..affected.Left].CopyTo(processedRow);
                    sourceRow[affected.Right..].CopyTo(processedRow[affected.Right..]);

                    var original = sourceRow.Slice(affected.Left, affected.Width);
                    var edited = processedRow.Slice(affected.Left, affected.Width);

                    // Mix writes into the same span it reads edited from, which works because each
                    // index is read before it is written.
                    Mix(original, edited, mask.GetRow(y - affected.Top), edited);
                }
            });
    }

    private static void CopyRowsOutside(BraretorImageBuffer source, BraretorImageBuffer destination, Rectangle affected)
    {
        for (var y = 0; y < affected.Top; y++)
        {
            source.GetRow(y).CopyTo(destination.GetRow(y));
        }

        for (var y = affected.Bottom; y < source.Height; y++)
        {
            source.GetRow(y).CopyTo(destination.GetRow(y));
        }
    }

    /// <summary>
    /// Takes <paramref name="edited"/> wherever the coverage is, <paramref name="original"/> everywhere else.
    /// </summary>
    internal static void Mix(
        ReadOnlySpan<BraretorRgba32> original,
        ReadOnlySpan<BraretorRgba32> edited,
        ReadOnlySpan<byte> coverage,
        Span<BraretorRgba32> target)
    {
        for (var i = 0; i < coverage.Length; i++)
        {
            target[i] = Mix(original[i], edited[i], coverage[i]);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static BraretorRgba32 Mix(BraretorRgba32 original, BraretorRgba32 edited, int coverage)
    {
        // Zero and full coverage return one of the inputs unchanged, which saves the arithmetic
        // for most pixels.
        if (coverage == 0)
        {
            return original;
        }

        if (coverage == 255)
        {
            return edited;
        }

        var inverse = 255 - coverage;

        if (original.A == edited.A)
        {
            // Equal alpha allows a straight weighted average rounded to nearest: R 100 to 200 at
            // coverage 128 gives (100*127 + 200*128 + 127) / 255 = 150.
            return new BraretorRgba32(
                (byte)((original.R * inverse + edited.R * coverage + 127) / 255),
                (byte)((original.G * inverse + edited.G * coverage + 127) / 255),
                (byte)((original.B * inverse + edited.B * coverage + 127) / 255),
                original.A);
        }

        //premultiplied blending, so colours do not pick up fringes where the two are transparent
        var originalWeight = original.A * inverse;
        // Each side's weight is its alpha times its share of coverage. Original A 255 against a
        // transparent edit at coverage 128 keeps the original colour, with alpha (32385 + 127) /
        // 255 = 127.
        var editedWeight = edited.A * coverage;
        var total = originalWeight + editedWeight;

        // A total of zero means neither side contributes any opacity, so there is no colour to
        // weight.
        if (total == 0)
        {
            return BraretorRgba32.Transparent;
        }

        // Adding half the total before dividing rounds each channel to nearest instead of
        // truncating.
        var half = total / 2;

        return new BraretorRgba32(
            (byte)((original.R * originalWeight + edited.R * editedWeight + half) / total),
            (byte)((original.G * originalWeight + edited.G * editedWeight + half) / total),
            (byte)((original.B * originalWeight + edited.B * editedWeight + half) / total),
            (byte)((total + 127) / 255));
    }

    /// <summary>
    /// Both the operation and the mask are scaled, so the mask keeps covering the same part of a
    /// rescaled image.
    /// </summary>
    public override IBraretorImageOperation ForScale(double scale) =>
        scale == 1
            ? this
            : new BraretorMaskedOperation(Operation.ForScale(scale), Mask.ForScale(scale));

    public override string ToString() => $"Masked({Mask.Kind}: {Operation})";
}
