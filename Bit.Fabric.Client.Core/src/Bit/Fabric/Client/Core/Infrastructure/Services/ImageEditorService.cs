using System.Net.Http.Headers;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Shared.Infrastructure.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Services;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

public partial class ImageEditorService
{
    [AutoInject] private HttpClient httpClient = default!;
    [AutoInject] private BitModalService modalService = default!;
    [AutoInject] private LazyAssemblyLoader lazyAssemblyLoader = default!;

    /// <summary>
    /// Opens the Braretor image editor popup for the image at <paramref name="imageUrl"/>.
    /// Does not touch the server; use <see cref="Upload"/> to store the edited image.
    /// </summary>
    public async Task<ImageEditorResult> Edit(string imageUrl, string fileName,
        double? cropAspectRatio = null, int minWidth = 1, int minHeight = 1)
    {
        // Skipped in AOT builds. Otherwise the editor assemblies must be loaded before ShowEditor
        // runs, which is why this call comes first.
        if (AppPlatform.IsAot is false)
        {
            // Load the Braretor editor assemblies on demand.
            await lazyAssemblyLoader.LoadAssembliesAsync([
                "Bit.Braretor.wasm",
                "Bit.Braretor.Blazor.wasm",
            ]);
        }

        return await ShowEditor(imageUrl, fileName, cropAspectRatio, minWidth, minHeight);
    }

    /// <summary>
    /// Uploads a file produced by <see cref="Edit"/> as a brand-new image and returns the
    /// response body, or <c>null</c> when the response body is empty.
    /// </summary>
    public async Task<string?> Upload(ImageEditorResult result, string uploadUrl, CancellationToken cancellationToken)
    {
        // Content, ContentType and FileName are null on Cancelled and KeepOriginal, so only pass a
        // result that carries an edited image.
        using var file = new ByteArrayContent(result.Content!);
        file.Headers.ContentType = new MediaTypeHeaderValue(result.ContentType!);

        using var content = new MultipartFormDataContent();
        // The server receives the image in the multipart field named "file".
        content.Add(file, "file", result.FileName!);

        using var response = await httpClient.PostAsync(uploadUrl, content, cancellationToken);
        var responseString = await response.Content.ReadAsStringAsync(cancellationToken);
        return string.IsNullOrEmpty(responseString) ? null : responseString;
    }

    private async Task<ImageEditorResult> ShowEditor(string imageUrl, string fileName,
        double? cropAspectRatio, int minWidth, int minHeight)
    {
        // The task completes exactly once. OnResult and OnDismiss both use TrySetResult, so
        // whichever fires second is ignored.
        var tcs = new TaskCompletionSource<ImageEditorResult>();
        // Both callbacks capture this variable, but it is assigned only after Show returns. That
        // is why the Close calls are null-conditional.
        BitModalReference? modalReference = null;

        var parameters = new Dictionary<string, object?>
        {
            ["ImageUrl"] = imageUrl,
            ["FileName"] = fileName,
            ["MinWidth"] = minWidth,
            ["MinHeight"] = minHeight,
            ["OnResult"] = new Action<ImageEditorResult>(result =>
            {
                tcs.TrySetResult(result);
                modalReference?.Close();
            }),
        };
        // When no ratio is given, the parameter is left out rather than passed as null.
        if (cropAspectRatio is not null)
        {
            parameters["CropAspectRatio"] = cropAspectRatio.Value;
        }

        var modalParameters = new BitModalParameters
        {
            TitleAriaId = "image-editor-title",
            OnDismiss = EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                tcs.TrySetResult(ImageEditorResult.Cancelled);
                modalReference?.Close();
            })
        };
        modalReference = await modalService.Show<ImageEditorModal>(parameters, modalParameters);

        // This waits until the user produces a result or dismisses the popup. There is no timeout
        // or cancellation.
        return await tcs.Task;
    }
}

public record ImageEditorResult(
    ImageEditorOutcome Outcome,
    byte[]? Content = null,
    string? ContentType = null,
    string? FileName = null)
{
    /// <summary>The editor was closed without producing an image.</summary>
    public static ImageEditorResult Cancelled { get; } = new(ImageEditorOutcome.Cancelled);

    /// <summary>The user finished editing but chose to discard the result.</summary>
    public static ImageEditorResult KeepOriginal { get; } = new(ImageEditorOutcome.KeepOriginal);
}
