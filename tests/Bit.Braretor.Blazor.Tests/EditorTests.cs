/*
 * Drives the image editor component end to end under bUnit: opening files, toolbar and slider
 * edits, drawing on the canvas, undo and redo, export, and saving and reopening a project. The JS
 * module runs in loose mode, so unmatched calls get default answers. The exception is
 * getElementMetrics, which returns the canvas' private metrics type built by reflection. Each test
 * opens an 80×60 gradient and acts through clicks, pointer events or public methods inside the
 * renderer's dispatcher. It then waits up to 10 seconds for the output size, pipeline, annotations
 * or recorded module invocations to change.
 */
using System.Numerics;
using System.Reflection;
using Bunit.JSInterop;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Braretor.Blazor.Tests;

/// <summary>The editor's jobs, driven through its toolbar, panel, canvas and public methods.</summary>
public class EditorTests : BunitContext
{
    /// <summary>
    /// The test image's width and height. Rotation swaps them, so W×H and H×W tell the orientation
    /// apart.
    /// </summary>
    private const int W = 80, H = 60;
    /// <summary>
    /// The module interop registered at the editor's module path. Tests read its Invocations to
    /// find paint and download calls.
    /// </summary>
    private readonly BunitJSModuleInterop _module;

    public EditorTests()
    {
        Services.AddBitBraretorServices();
        JSInterop.Mode = JSRuntimeMode.Loose;
        _module = JSInterop.SetupModule(BraretorBrowserImageInterop.ModulePath);
        _module.Mode = JSRuntimeMode.Loose;
        // The canvas sees a 400×300 host unless a test sets up new metrics.
        ReportHostMetrics(400, 300);
    }

    /// <summary>getElementMetrics answers with the canvas' own (private) metrics type; with answer
    /// false, only once the returned action runs.</summary>
    private Action ReportHostMetrics(double width, double height, bool answer = true)
    {
        // The nested type is private, so it is created and filled by reflection, and the generic
        // Setup is closed over it at run time.
        var type = typeof(BraretorEditorCanvas).GetNestedType("ElementMetrics", BindingFlags.NonPublic)!;
        var metrics = Activator.CreateInstance(type)!;
        type.GetProperty("Width")!.SetValue(metrics, width);
        type.GetProperty("Height")!.SetValue(metrics, height);
        var setup = typeof(BunitJSInteropSetupExtensions).GetMethod("Setup", [typeof(BunitJSInterop), typeof(string), typeof(InvocationMatcher)])!.MakeGenericMethod(type);
        // The matcher accepts every getElementMetrics call, and SetResult completes the pending
        // answer with the built metrics.
        var handler = setup.Invoke(null, [_module, "getElementMetrics", (InvocationMatcher)(_ => true)])!;
        void Answer() => handler.GetType().GetMethod("SetResult")!.Invoke(handler, [metrics]);
        if (answer) Answer();
        return Answer;
    }

    private static BraretorImageBuffer Gradient()
    {
        // Pixel (x, y) gets red x·3, green y·4, blue 128 and full alpha, so (10, 10) is 30, 40,
        // 128, 255. With x below 80 and y below 60, every channel stays under 256. Each pixel's
        // bytes start at (y·W + x)·4.
        var rgba = new byte[W * H * 4];
        for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
                new byte[] { (byte)(x * 3), (byte)(y * 4), 128, 255 }.CopyTo(rgba, (y * W + x) * 4);
        return BraretorImageBuffer.FromBytes(W, H, rgba);
    }

    /// <summary>
    /// Encodes an image to PNG bytes so it can be uploaded as a file.
    /// </summary>
    private static async Task<byte[]> PngAsync(BraretorImageBuffer image) =>
        (await new BraretorPngEncoder().EncodeAsync(image, BraretorImageExportOptions.Png)).Data;

    private IRenderedComponent<BraretorEditor> Open()
    {
        var cut = Render<BraretorEditor>(p => p.Add(e => e.Image, Gradient()));
        // Waits for the session's preview, so each test starts with the image decoded.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Instance.Session?.Preview), TimeSpan.FromSeconds(10));
        return cut;
    }

    /// <summary>
    /// WaitForAssertion blocks until the assertion passes or 10 seconds pass. The completed task
    /// only lets callers await it.
    /// </summary>
    private static Task Until(IRenderedComponent<BraretorEditor> cut, Action assertion)
    {
        cut.WaitForAssertion(assertion, TimeSpan.FromSeconds(10));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Falls back to a 0×0 size when the document reports no output size.
    /// </summary>
    private static System.Drawing.Size Output(IRenderedComponent<BraretorEditor> cut) =>
        cut.Instance.Document!.TryGetOutputSize(out var size) ? size : default;

    /// <summary>
    /// Matches a button by aria-label or by its trimmed text. First throws if no button matches.
    /// </summary>
    private static void Click(IRenderedComponent<BraretorEditor> cut, string label) =>
        cut.FindAll("button").First(b => b.GetAttribute("aria-label") == label || b.TextContent.Trim() == label).Click();

    [Fact]
    public async Task DroppedFileOpensAndIsPainted()
    {
        var cut = Render<BraretorEditor>();
        using var image = Gradient();
        // The gradient is uploaded as a PNG through the InputFile component.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(await PngAsync(image), "photo.png", contentType: "image/png"));

        await Until(cut, () => Assert.Equal(new System.Drawing.Size(W, H), cut.Instance.Session?.SourceSize));
        Assert.NotNull(cut.Find(".bmg-canvas"));
        Assert.NotNull(cut.Find(".bmg-panel"));
        // Once the picture reaches the canvas, the paint call's third argument carries its width,
        // 80.
        await Until(cut, () => Assert.Contains(_module.Invocations, i => i.Identifier == "paint" && (int)i.Arguments[2]! == W));
    }

    [Fact]
    public async Task BadFileShowsTheEditorsError()
    {
        var cut = Render<BraretorEditor>();
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("not an image", "bad.png", contentType: "image/png"));

        // The error text is compared after trimming the × close mark and whitespace, and no
        // session may be open.
        await Until(cut, () => Assert.Equal(BraretorEditorStrings.Default.UnsupportedFormat, cut.Find(".bmg-message-error").TextContent.Trim('×').Trim()));
        Assert.Null(cut.Instance.Session);
    }

    [Fact]
    public async Task FlipRotateResizeAndAspectCrop()
    {
        var cut = Open();
        using var original = await cut.Instance.Session!.RenderFullAsync();

        Click(cut, "Flip horizontally");
        // One flip adds one pipeline step, after which the top-left pixel equals the original's
        // top-right pixel.
        await Until(cut, () => Assert.Single(cut.Instance.Document!.Pipeline));
        using (var flipped = await cut.Instance.Session!.RenderFullAsync())
            Assert.Equal(original[W - 1, 0], flipped[0, 0]);

        Click(cut, "Rotate right");
        // Rotating right swaps the output to 60×80.
        await Until(cut, () => Assert.Equal(new System.Drawing.Size(H, W), Output(cut)));

        await cut.InvokeAsync(() => cut.Instance.ResizeAsync(30, 40));
        Assert.Equal(new System.Drawing.Size(30, 40), Output(cut));

        // A 1:1 crop on the 30×40 result keeps the shorter side, giving 30×30.
        await cut.InvokeAsync(() => cut.Instance.BeginCrop(new BraretorAspectRatio(1, 1)));
        Click(cut, "Apply crop");
        await Until(cut, () => Assert.Equal(new System.Drawing.Size(30, 30), Output(cut)));
    }

    [Fact]
    public async Task ResizingDuringACropKeepsTheFrameOnTheResizedImage()
    {
        var cut = Open();
        await cut.InvokeAsync(() => cut.Instance.BeginCrop(new BraretorAspectRatio(1, 1)));
        await cut.InvokeAsync(() => cut.Instance.ResizeAsync(W / 2, H / 2));
        using var resized = await cut.Instance.Session!.RenderFullAsync();

        Click(cut, "Apply crop");
        await Until(cut, () => Assert.Equal(new System.Drawing.Size(H / 2, H / 2), Output(cut)));
        using var cropped = await cut.Instance.Session!.RenderFullAsync();
        // The 1:1 frame began on 80×60 and the image was then halved to 40×30. The applied crop is
        // 30×30 with its left edge (40 − 30) / 2 = 5 pixels in, so cropped (0, 0) equals resized
        // (5, 0).
        Assert.Equal(resized[(W - H) / 4, 0], cropped[0, 0]);
    }

    [Fact]
    public async Task GoingBackBeforeATurnDuringACropKeepsTheFrameOnThePicture()
    {
        var cut = Open();
        await cut.InvokeAsync(() => cut.Instance.BeginCrop(new BraretorAspectRatio(1, 1)));
        await cut.InvokeAsync(() => cut.Instance.RotateAsync(90));
        // History entry 0 comes before the rotation, so the frame must land on the unrotated 80×60
        // picture, and applying it gives 60×60.
        await cut.InvokeAsync(() => cut.Instance.GoToHistoryAsync(0));

        Click(cut, "Apply crop");
        await Until(cut, () => Assert.Equal(new System.Drawing.Size(H, H), Output(cut)));
    }

    [Fact]
    public async Task BrightnessSliderBrightensTheCanvas()
    {
        var cut = Open();
        var before = cut.Instance.Session!.Preview![10, 10];
        var paints = _module.Invocations.Count(i => i.Identifier == "paint");

        var slider = cut.FindAll("input[type=range]").First(i => i.GetAttribute("aria-valuetext")!.StartsWith("Brightness"));
        // Input sends 0.4 live and the change that follows commits it. Pixel (10, 10) starts with
        // green 40 and must grow brighter, the pipeline must hold one adjustment of 0.4 within
        // three decimals, and new paint calls must appear.
        slider.Input("0.4");
        cut.FindAll("input[type=range]").First(i => i.GetAttribute("aria-valuetext")!.StartsWith("Brightness")).Change("0.4");

        await Until(cut, () => Assert.Equal(0.4f, cut.Instance.Document!.Pipeline.OfType<BraretorBrightnessAdjustment>().Single().Amount, 3));
        await Until(cut, () => Assert.True(cut.Instance.Session!.Preview![10, 10].G > before.G));
        await Until(cut, () => Assert.True(_module.Invocations.Count(i => i.Identifier == "paint") > paints));
        Assert.Equal(2, cut.Instance.Session!.History.Entries.Count);
    }

    [Theory]
    [InlineData("Draw", "Freehand")]
    [InlineData("Arrow", "Arrow")]
    [InlineData("Rectangle", "Rectangle")]
    [InlineData("Redact", "Redaction")]
    public async Task DrawingToolsAddTheirAnnotation(string tool, string kind)
    {
        var cut = Open();
        // A clone, so the preview bytes can be compared with how they looked before drawing.
        using var before = cut.Instance.Session!.Preview!.Clone();
        Click(cut, tool);

        var canvas = cut.FindComponent<BraretorEditorCanvas>();
        // Maps image coordinates to client coordinates with the canvas' own pan and zoom, so the
        // drag hits the same picture points at any scale.
        Vector2 Client(float x, float y) => canvas.Instance.Pan + new Vector2(x, y) * (float)canvas.Instance.Zoom;
        var start = Client(10, 10);
        var end = Client(60, 45);
        await cut.Find(".bmg-canvas-host").PointerDownAsync(new PointerEventArgs { PointerId = 1, Button = 0, ClientX = start.X, ClientY = start.Y, PointerType = "mouse" });
        // The moves call OnDragPointerMove directly for pointer 1, first midway and then at the
        // end point.
        await cut.InvokeAsync(() => canvas.Instance.OnDragPointerMove(1, (start.X + end.X) / 2, start.Y + 5, false, false, false, "mouse", 0.5));
        await cut.InvokeAsync(() => canvas.Instance.OnDragPointerMove(1, end.X, end.Y, false, false, false, "mouse", 0.5));
        await cut.Find(".bmg-canvas-host").PointerUpAsync(new PointerEventArgs { PointerId = 1, ClientX = end.X, ClientY = end.Y, PointerType = "mouse" });

        // Each tool must leave exactly one annotation of its kind and change the preview bytes.
        await Until(cut, () => Assert.Equal(kind, Assert.Single(cut.Instance.Document!.Annotations).Kind));
        await Until(cut, () => Assert.False(before.Bytes.SequenceEqual(cut.Instance.Session!.Preview!.Bytes)));
    }

    [Fact]
    public async Task ADragReleasedBeforeTheCanvasIsMeasuredStillAddsItsAnnotation()
    {
        var cut = Open();
        Click(cut, "Rectangle");
        var canvas = cut.FindComponent<BraretorEditorCanvas>();
        // The positions use the pan and zoom measured at open, before the next metrics answer is
        // held back.
        var start = canvas.Instance.Pan + new Vector2(10, 10) * (float)canvas.Instance.Zoom;
        var end = canvas.Instance.Pan + new Vector2(60, 45) * (float)canvas.Instance.Zoom;
        var answer = ReportHostMetrics(400, 300, answer: false);

        // The press is not awaited yet. It stays pending on the held metrics while the move and
        // the release go through.
        var press = cut.Find(".bmg-canvas-host").PointerDownAsync(new PointerEventArgs { PointerId = 1, Button = 0, ClientX = start.X, ClientY = start.Y, PointerType = "mouse" });
        await cut.InvokeAsync(() => canvas.Instance.OnDragPointerMove(1, end.X, end.Y, false, false, false, "mouse", 0.5));
        await cut.Find(".bmg-canvas-host").PointerUpAsync(new PointerEventArgs { PointerId = 1, ClientX = end.X, ClientY = end.Y, PointerType = "mouse" });
        // The measurement is answered only after the release. The press then finishes, and the
        // rectangle must still be added.
        await cut.InvokeAsync(answer);
        await press;

        await Until(cut, () => Assert.Equal("Rectangle", Assert.Single(cut.Instance.Document!.Annotations).Kind));
    }

    [Fact]
    public async Task UndoAndRedoFromTheToolbar()
    {
        var cut = Open();
        await cut.InvokeAsync(() => cut.Instance.RotateAsync(90));
        // RotateAsync takes effect at once, so the output is 60×80 without waiting.
        Assert.Equal(new System.Drawing.Size(H, W), Output(cut));

        Click(cut, "Undo");
        await Until(cut, () => Assert.Equal(new System.Drawing.Size(W, H), Output(cut)));
        Click(cut, "Redo");
        await Until(cut, () => Assert.Equal(new System.Drawing.Size(H, W), Output(cut)));
    }

    [Fact]
    public async Task ExportEncodesAndDownloads()
    {
        var cut = Open();
        // ExportAsync returns the encoded bytes, and the PNG must decode back to 80×60.
        var png = await cut.InvokeAsync(() => cut.Instance.ExportAsync(BraretorImageExportOptions.Png));
        using (var decoded = await new BraretorPngDecoder().DecodeAsync(png!.Data, BraretorDecodeOptions.Default, BraretorPooledPixelAllocator.Shared))
            Assert.Equal((W, H), (decoded.Width, decoded.Height));

        var jpeg = await cut.InvokeAsync(() => cut.Instance.ExportAsync(BraretorImageExportOptions.Jpeg));
        // A JPEG begins with the start-of-image marker bytes FF D8.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg!.Data[..2]);

        Click(cut, "Download");
        // The toolbar's Download passes "image.png" as the download call's second argument.
        await Until(cut, () => Assert.Contains(_module.Invocations, i => i.Identifier == "download" && (string)i.Arguments[1]! == "image.png"));
    }

    [Fact]
    public async Task SavedProjectReopensWithItsEdits()
    {
        var cut = Open();
        await cut.InvokeAsync(() => cut.Instance.RotateAsync(90));
        await cut.InvokeAsync(() => cut.Instance.AddAnnotationAsync(new BraretorRectangleAnnotation { Rectangle = new(5, 5, 20, 10) }));

        await cut.InvokeAsync(() => cut.Instance.SaveProjectAsync("edit"));
        var saved = _module.Invocations.Single(i => i.Identifier == "download");
        Assert.Equal("edit.braretor", saved.Arguments[1]);
        // The saved ".braretor" bytes are read back from the MemoryStream inside the stream
        // reference passed to download.
        var bytes = ((MemoryStream)((DotNetStreamReference)saved.Arguments[0]!).Stream).ToArray();

        await cut.InvokeAsync(() => cut.Instance.Reset());
        // After Reset, the reopened project must restore the rotated 60×80 output and the single
        // rectangle, while the source stays the unrotated 80×60.
        await cut.InvokeAsync(() => cut.Instance.OpenProjectAsync(new MemoryStream(bytes)));
        await Until(cut, () => Assert.Equal(new System.Drawing.Size(H, W), Output(cut)));
        Assert.Equal("Rectangle", Assert.Single(cut.Instance.Document!.Annotations).Kind);
        Assert.Equal(new System.Drawing.Size(W, H), cut.Instance.Session!.SourceSize);
    }
}
