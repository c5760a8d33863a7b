using Microsoft.JSInterop;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Hands a file to the browser as a download.
/// </summary>
public class FileSaveService(IJSRuntime jsRuntime)
{
    public async Task Save(string fileName, string contentType, byte[] content)
    {
        await jsRuntime.InvokeVoidAsync("App.saveFile", fileName, contentType, Convert.ToBase64String(content));
    }
}
