/*
 * Checks the browser-backed text rasterizer and its cache against a fake JS module that always
 * draws a 2×1 image. The test counts how many renders actually reach the browser.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace Bit.Braretor.Blazor.Tests;

public class BrowserTextTests
{
    /// <summary>Stands in for the browser module: rasterizeText answers a 2×1 box in the colour asked for.</summary>
    private sealed class FakeModule : IJSRuntime, IJSObjectReference
    {
        public List<object?[]?> Calls { get; } = [];

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => InvokeAsync<TValue>(identifier, default, args);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        {
            if (identifier == "import") return ValueTask.FromResult((TValue)(object)this);
            Calls.Add(args);
            var red = ((string)args![2]!).StartsWith("#ff") ? 255 : 0;
            var json = JsonSerializer.Serialize(new { width = 2, height = 1, pixels = new byte[] { (byte)red, 0, 0, 255, (byte)red, 0, 0, 255 } });
            // The answer goes through JSON with the web options, so it deserializes into whatever
            // result type the interop asks for.
            return ValueTask.FromResult(JsonSerializer.Deserialize<TValue>(json, JsonSerializerOptions.Web)!);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task RenderedTextComesFromTheBrowserOnceThenFromTheCache()
    {
        var module = new FakeModule();
        using var rasterizer = new BraretorBrowserTextRasterizer(new BraretorBrowserImageInterop(module), cacheLimit: 2);
        var red = new BraretorTextStyle { FillColor = new BraretorRgba32(255, 0, 0), Alignment = BraretorTextAlignment.End };

        using var first = await rasterizer.RenderAsync("Hi", red);
        using var again = await rasterizer.RenderAsync("Hi", red);
        Assert.Equal(new BraretorRgba32(255, 0, 0), again![1, 0]);
        // The second render comes from the cache, so the browser saw exactly one call. End
        // alignment reached it as "right" in argument 6.
        Assert.Equal("right", Assert.Single(module.Calls)![6]);

        // Past the limit the entry used longest ago goes first.
        (await rasterizer.RenderAsync("Hi", red with { FillColor = BraretorRgba32.Black }))!.Dispose();
        (await rasterizer.RenderAsync("Ho", red))!.Dispose();
        (await rasterizer.RenderAsync("Hi", red))!.Dispose();
        (await rasterizer.RenderAsync("Hi", red with { FillColor = BraretorRgba32.Black }))!.Dispose();
        // Tracing the cache with limit 2: black "Hi" (call 2) and then "Ho" (call 3) evict red
        // "Hi", the entry used longest ago. Red "Hi" (call 4) then evicts black "Hi", which
        // therefore costs call 5.
        Assert.Equal(5, module.Calls.Count);

        // Empty text yields null. With MaxPixels 1, the 2×1 result (2 pixels) exceeds the limit
        // and throws.
        Assert.Null(await rasterizer.RenderAsync("", red));
        rasterizer.Limits = new BraretorImageLimits { MaxPixels = 1 };
        await Assert.ThrowsAsync<BraretorImageLimitExceededException>(async () => await rasterizer.RenderAsync("Hi", red));
    }
}
