/*
 * Exercises the layered document model. It covers the renderer compositing layers, masks and
 * annotations over a source, as well as mask algebra and clipped-layer blending. It also checks
 * that a project saved and loaded renders the same, and that the edit session applies, undoes and
 * redoes steps. Documents are built by chaining Add calls on BraretorImageDocument.Create.
 */
using System.Drawing;
using System.Numerics;
using Bit.Braretor;

namespace Bit.Braretor.Tests;

public class DocumentTests
{
    private static BraretorImageBuffer Solid(int width, int height, BraretorRgba32 colour)
    {
        var image = BraretorImageBuffer.Create(width, height);
        image.Fill(colour);
        return image;
    }

    [Fact]
    public async Task DocumentWithLayersAndMasksRenders()
    {
        using var source = Solid(20, 10, BraretorRgba32.White);
        using var picture = Solid(4, 4, new BraretorRgba32(0, 0, 255));
        var document = BraretorImageDocument.Create(source)
            .AddLayer(new BraretorFillLayer(new BraretorRgba32(255, 0, 0)) { Mask = new BraretorRectangleMask(new RectangleF(0, 0, 5, 10)) })
            .AddLayer(new BraretorAdjustmentLayer(BraretorImagePipeline.From(new BraretorGrayscaleFilter())) { Mask = new BraretorRectangleMask(new RectangleF(0, 0, 3, 10)) })
            .AddLayer(new BraretorImageLayer { Image = picture, Bounds = new RectangleF(10, 2, 4, 4) })
            .AddLayer(new BraretorPaintLayer([new BraretorPaintStroke([new Vector2(17, 1), new Vector2(17, 9)], 2, BraretorRgba32.Black) { Hardness = 1 }]))
            .AddAnnotation(new BraretorRectangleAnnotation { Rectangle = new RectangleF(14, 0, 2, 3), Style = new BraretorShapeStyle { FillColor = new BraretorRgba32(0, 255, 0), StrokeColor = null } });

        // The 20x10 white source is covered as follows. Columns 0-4 are red, and columns 0-2 of
        // that red are greyed. The blue picture spans x 10-13 on rows 2-5, a black stroke sits at
        // x = 17, and a green rectangle covers x 14-15 on rows 0-2.
        using var rendered = await new BraretorDocumentRenderer().RenderAsync(document, source);

        Assert.Equal(new BraretorRgba32(255, 0, 0), rendered[4, 5]);          // fill layer inside its mask
        var grey = rendered[1, 5];                                            // red turned grey by the masked adjustment
        Assert.True(grey.R == grey.G && grey.G == grey.B && grey.R < 255, grey.ToString());
        Assert.Equal(BraretorRgba32.White, rendered[7, 5]);                   // outside every mask
        Assert.Equal(new BraretorRgba32(0, 0, 255), rendered[12, 4]);         // image layer
        Assert.True(rendered[17, 5].R < 64);                                  // paint stroke
        Assert.Equal(new BraretorRgba32(0, 255, 0), rendered[15, 1]);           // annotation above it all
    }

    [Fact]
    public void MasksCombineInvertAndFeather()
    {
        var size = new Size(10, 10);
        var left = new BraretorRectangleMask(new RectangleF(0, 0, 5, 10));
        var top = new BraretorRectangleMask(new RectangleF(0, 0, 10, 5));
        // The left half intersected with the top half leaves the 5x5 top-left quarter, which
        // GetBounds confirms at the end.
        using var both = left.Intersect(top).Render(size);
        Assert.Equal(255, both[2, 2]);
        Assert.Equal(0, both[7, 2]);
        using var inverted = left.Invert().Render(size);
        Assert.Equal(0, inverted[2, 2]);
        Assert.Equal(255, inverted[7, 2]);
        // A 4-pixel feather softens the edge at x = 5. That pixel, just past the hard edge, gets a
        // partial value instead of 0 or 255.
        using var soft = (left with { Feather = 4 }).Render(size);
        Assert.InRange(soft[5, 5], 1, 254);
        Assert.Equal(new Rectangle(0, 0, 5, 5), both.GetBounds());
    }

    [Fact]
    public void SecondClippedLayerBlendsOverTheFirstAsIfOpaque()
    {
        using var target = BraretorImageBuffer.Create(4, 4);
        BraretorLayerCompositor.Composite(target, [
            new BraretorFillLayer(new BraretorRgba32(255, 0, 0, 128)),
            new BraretorFillLayer(new BraretorRgba32(0, 255, 0)) { ClipToLayerBelow = true },
            new BraretorFillLayer(new BraretorRgba32(0, 0, 255)) { ClipToLayerBelow = true, Opacity = 0.5F },
        ], null, null);

        // Half blue over solid green, then cut to the base's alpha.
        var pixel = target[1, 1];
        // Half of 255 is about 127 or 128 in each of green and blue, so a small range absorbs
        // rounding.
        Assert.InRange(pixel.G, 125, 130);
        Assert.InRange(pixel.B, 125, 130);
        Assert.Equal(128, pixel.A);
    }

    [Fact]
    public async Task ProjectZipReopensTheSameDocument()
    {
        // The original is kept apart from the cropped pipeline. The named layer, the arrow and the
        // text annotation each test that their kind survives the project format.
        using var source = CodecTests.Gradient(8, 6, alpha: false);
        using var picture = CodecTests.Gradient(3, 3);
        var document = BraretorImageDocument.Create(source)
            .AddOperation(new BraretorCropOperation(new Rectangle(1, 1, 6, 4)))
            .AddLayer(new BraretorImageLayer { Image = picture, Bounds = new RectangleF(1, 1, 3, 3), Name = "pic" })
            .AddAnnotation(new BraretorArrowAnnotation { Start = new Vector2(1, 1), End = new Vector2(5, 3) })
            .AddAnnotation(new BraretorTextAnnotation { Text = "a", Position = new Vector2(1, 1) });   // its style's MaxWidth is written as null
        using var stream = new MemoryStream();
        await BraretorProject.SaveAsync(stream, source, document);
        // Writing leaves the MemoryStream's position after the data, so it is rewound before
        // loading.
        stream.Position = 0;

        var project = await BraretorProject.LoadAsync(stream);

        Assert.Equal(source.ToArray(), project.Original!.ToArray());
        Assert.Equal(document.Pipeline.Count, project.Document.Pipeline.Count);
        Assert.Equal("pic", Assert.Single(project.Document.Layers).Name);
        // Render order must come back as the order of adding: arrow first, then text.
        Assert.Collection(project.Document.GetRenderOrder(), a => Assert.IsType<BraretorArrowAnnotation>(a), a => Assert.IsType<BraretorTextAnnotation>(a));
        using var before = await new BraretorDocumentRenderer().RenderAsync(document, source);
        using var after = await new BraretorDocumentRenderer().RenderAsync(project.Document, project.Original!);
        // Rendering both documents over their sources catches any loss that the counts above miss.
        Assert.Equal(before.ToArray(), after.ToArray());
    }

    [Fact]
    public async Task EditSessionAppliesUndoesAndRedoes()
    {
        // The 40x20 source exceeds MaxProxyDimension 20, so previews use a half-scale proxy. That
        // is why the 10x10 crop previews at 5x5.
        using var session = new BraretorImageEditSession(CodecTests.Gradient(40, 20, alpha: false), new BraretorImageEditSessionOptions { MaxProxyDimension = 20 });
        Assert.True(session.UsesProxy);
        session.Apply(d => d.AddOperation(new BraretorCropOperation(new Rectangle(0, 0, 10, 10))), "Crop");
        session.Apply(d => d.AddOperation(new BraretorInvertFilter()), "Invert");
        Assert.Equal(2, session.Document.Pipeline.Count);

        using (var full = await session.RenderFullAsync())
        {
            Assert.Equal(new Size(10, 10), full.Size);
            // Pixel (3, 0) lies inside the crop at the origin, so the full render holds the
            // inverted original value there.
            Assert.Equal((byte)(255 - session.Original[3, 0].R), full[3, 0].R);
        }

        var preview = await session.RenderPreviewAsync();
        Assert.Equal(new Size(5, 5), preview.Size);

        session.Undo();
        Assert.Single(session.Document.Pipeline);
        session.Redo();
        Assert.Equal(2, session.Document.Pipeline.Count);
        session.Undo();
        session.Undo();
        // Two undos from the redone state empty the pipeline, and a full render then matches the
        // original byte for byte.
        Assert.True(session.Document.Pipeline.IsEmpty);
        using var original = await session.RenderFullAsync();
        Assert.Equal(session.Original.ToArray(), original.ToArray());
    }
}
