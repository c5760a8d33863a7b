using System.Drawing;
using System.Numerics;
using Bit.Braretor;

namespace Bit.Braretor.Tests;

public class OperationTests
{
    private static BraretorImageBuffer Run(BraretorImageBuffer source, params IBraretorImageOperation[] operations) =>
        BraretorImagePipeline.From(operations).Execute(source);

    [Fact]
    public void GeometryOperationsMovePixels()
    {
        using var source = CodecTests.Gradient(7, 5, alpha: false);

        using var crop = Run(source, new BraretorCropOperation(new Rectangle(2, 1, 3, 2)));
        Assert.Equal(new Size(3, 2), crop.Size);
        Assert.Equal(source[2, 1], crop[0, 0]);

        using var turned = Run(source, BraretorOrientationOperation.FromRotation(90));
        Assert.Equal(new Size(5, 7), turned.Size);
        Assert.Equal(source[0, 4], turned[0, 0]);
        Assert.Equal(new Vector2(5, 0), Vector2.Transform(Vector2.Zero, BraretorOrientationOperation.FromRotation(90).GetTransform(source.Size)!.Value));

        using var flipped = Run(source, BraretorOrientationOperation.FlipHorizontal);
        Assert.Equal(source[6, 2], flipped[0, 2]);

        using var rotated = Run(source, new BraretorRotateOperation(180, expandCanvas: false));
        Assert.Equal(source[0, 0], rotated[6, 4]);

        using var resized = Run(source, new BraretorResizeOperation(14, null, BraretorResizeMode.Fit, BraretorResamplingFilter.Nearest));
        Assert.Equal(new Size(14, 10), resized.Size);
        Assert.Equal(source[3, 2], resized[7, 5]);

        Assert.True(BraretorImagePipeline.From(new BraretorCropOperation(new Rectangle(2, 1, 3, 2)), new BraretorResizeOperation(6, 4, BraretorResizeMode.Stretch))
            .TryGetTransform(source.Size, out var transform));
        Assert.Equal(new Vector2(2, 2), Vector2.Transform(new Vector2(3, 2), transform));
    }

    [Fact]
    public void RotationByThirtyDegreesKeepsTheWholeImage()
    {
        using var source = BraretorImageBuffer.Create(96, 64);
        source.Fill(BraretorRgba32.White);
        BraretorRgba32[] corners = [new(255, 0, 0), new(0, 255, 0), new(0, 0, 255), new(255, 255, 0)];
        Point[] at = [new(0, 0), new(80, 0), new(80, 48), new(0, 48)];
        for (var i = 0; i < 4; i++)
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++) source[at[i].X + x, at[i].Y + y] = corners[i];

        var rotate = new BraretorRotateOperation(30);
        using var turned = Run(source, rotate);
        Assert.Equal(new Size(116, 104), turned.Size);
        var forward = rotate.GetTransform(source.Size)!.Value;
        for (var i = 0; i < 4; i++)
        {
            var centre = Vector2.Transform(new Vector2(at[i].X + 8, at[i].Y + 8), forward);
            Assert.Equal(corners[i], turned[(int)centre.X, (int)centre.Y]);
        }
    }

    [Fact]
    public void ColourOperationsChangeChannels()
    {
        using var source = BraretorImageBuffer.Create(2, 1);
        source[0, 0] = new BraretorRgba32(200, 100, 50);
        source[1, 0] = new BraretorRgba32(10, 20, 30, 128);

        using var grey = Run(source, new BraretorGrayscaleFilter());
        Assert.True(grey[0, 0].R == grey[0, 0].G && grey[0, 0].G == grey[0, 0].B);
        Assert.Equal(128, grey[1, 0].A);

        using var inverted = Run(source, new BraretorInvertFilter());
        Assert.Equal(new BraretorRgba32(55, 155, 205), inverted[0, 0]);

        // Two per-pixel steps fuse into one pass with the same result.
        var pipeline = BraretorImagePipeline.From(new BraretorInvertFilter(), new BraretorGammaAdjustment(2));
        Assert.Single(pipeline.Optimize(source.Size));
        using var fused = pipeline.Execute(source);
        Assert.Equal(BraretorRgba32.ClampToByte(MathF.Sqrt(55 / 255f) * 255), fused[0, 0].R);

        using var levels = Run(source, new BraretorLevelsAdjustment(inputBlack: 100 / 255f, inputWhite: 200 / 255f));
        Assert.Equal(new BraretorRgba32(255, 0, 0), levels[0, 0]);
    }

    [Fact]
    public void NeighbourhoodFiltersUseTheirWindow()
    {
        using var source = BraretorImageBuffer.Create(5, 5);
        source.Fill(new BraretorRgba32(100, 100, 100));
        source[2, 2] = BraretorRgba32.White;

        using var median = Run(source, new BraretorMedianFilter(1));
        Assert.Equal(100, median[2, 2].R);

        using var edges = Run(source, new BraretorConvolutionFilter([0, -1, 0, -1, 4, -1, 0, -1, 0], 3, 3));
        Assert.Equal(255, edges[2, 2].R);
        Assert.Equal(0, edges[0, 0].R);

        using var sharpened = Run(source, new BraretorSharpenFilter(1, 1));
        Assert.True(sharpened[2, 1].R < 100);

        using var region = Run(source, new BraretorMedianFilter(1, new Rectangle(0, 0, 2, 2)));
        Assert.Equal(255, region[2, 2].R);
    }
}
