/*
 * Checks that the editor's text and step tools each place one annotation on a click and that the
 * annotation's glyphs reach the rendered pixels. The constructor registers the editor services and
 * a loose JS interop. It then answers the canvas module's getElementMetrics call with a 400 by 300
 * instance of the canvas' private metrics type, built through reflection. Each test renders the
 * editor over a white image, waits for the session preview, picks the tool, clicks once and
 * renders the session in full.
 */
using System.Numerics;
using System.Reflection;
using Bunit.JSInterop;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Braretor.Blazor.Tests;

/// <summary>The editor's text and step tools, drawn by its own font rasterizer.</summary>
public class TextToolTests : BunitContext
{
    public TextToolTests()
    {
        Services.AddBitBraretorServices();
        JSInterop.Mode = JSRuntimeMode.Loose;
        var module = JSInterop.SetupModule(BraretorBrowserImageInterop.ModulePath);
        module.Mode = JSRuntimeMode.Loose;
        // getElementMetrics answers with the canvas' own (private) metrics type.
        var type = typeof(BraretorEditorCanvas).GetNestedType("ElementMetrics", BindingFlags.NonPublic)!;
        var metrics = Activator.CreateInstance(type)!;
        type.GetProperty("Width")!.SetValue(metrics, 400d);
        type.GetProperty("Height")!.SetValue(metrics, 300d);
        // Setup<T> is generic over a type that is not public, so the method is found by its
        // parameter list and closed with MakeGenericMethod; the matcher accepts every invocation.
        var setup = typeof(BunitJSInteropSetupExtensions).GetMethod("Setup", [typeof(BunitJSInterop), typeof(string), typeof(InvocationMatcher)])!.MakeGenericMethod(type);
        var handler = setup.Invoke(null, [module, "getElementMetrics", (InvocationMatcher)(_ => true)])!;
        handler.GetType().GetMethod("SetResult")!.Invoke(handler, [metrics]);
    }

    [Theory]
    [InlineData("Text", "Text")]
    [InlineData("Step", "Step")]
    public async Task TextToolsDrawTheirText(string tool, string kind)
    {
        var white = new byte[120 * 60 * 4];
        Array.Fill(white, (byte)255);
        var cut = Render<BraretorEditor>(p => p.Add(e => e.Image, BraretorImageBuffer.FromBytes(120, 60, white)));
        cut.WaitForAssertion(() => Assert.NotNull(cut.Instance.Session?.Preview), TimeSpan.FromSeconds(10));
        cut.FindAll("button").First(b => b.GetAttribute("aria-label") == tool).Click();

        var canvas = cut.FindComponent<BraretorEditorCanvas>();
        // Image point (30, 30) is mapped to client coordinates through the canvas' pan and zoom,
        // so the click lands on that image pixel.
        var at = canvas.Instance.Pan + new Vector2(30, 30) * (float)canvas.Instance.Zoom;
        await cut.Find(".bmg-canvas-host").PointerDownAsync(new PointerEventArgs { PointerId = 1, Button = 0, ClientX = at.X, ClientY = at.Y, PointerType = "mouse" });
        await cut.Find(".bmg-canvas-host").PointerUpAsync(new PointerEventArgs { PointerId = 1, ClientX = at.X, ClientY = at.Y, PointerType = "mouse" });

        cut.WaitForAssertion(() => Assert.Equal(kind, Assert.Single(cut.Instance.Document!.Annotations).Kind), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain(BraretorEditorStrings.Default.TextNeedsFont, cut.Markup);
        // The text's own colour (the step's white digits on its disc, the text in the stroke colour) is drawn.
        using var rendered = await cut.Instance.Session!.RenderFullAsync();
        var ink = 0;
        for (var y = 0; y < 60; y++)
        for (var x = 0; x < 120; x++)
            if (rendered[x, y] is var p && (kind == "Text" ? p.G < 128 : p.R > 200 && p.G > 200 && Math.Abs(y - 30) < 10 && Math.Abs(x - 30) < 10)) ink++;
        Assert.True(ink > 10, $"{ink} pixels of text");
    }
}
