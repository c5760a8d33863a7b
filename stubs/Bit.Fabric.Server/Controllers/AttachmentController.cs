using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Attachments;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// Images kept by id and kind: project icons (taken from the app's favicon when it is connected),
/// status page icons and profile images (uploaded as the multipart field "file").
/// </summary>
public class AttachmentController : AppControllerBase
{
    [HttpGet("{id:guid}/{kind}"), AllowAnonymous]
    public IActionResult GetAttachment(Guid id, AttachmentKind kind)
    {
        lock (Store)
        {
            return Store.Attachments.TryGetValue((id, kind), out var attachment)
                ? File(attachment.Content, attachment.ContentType)
                : throw new ResourceNotFoundException("The image was not found.");
        }
    }

    [HttpPost("{id:guid}/{kind}"), Authorize]
    public async Task<Guid> UploadAttachment(Guid id, AttachmentKind kind, IFormFile file, CancellationToken cancellationToken)
    {
        if (file.ContentType.StartsWith("image/") is false)
            throw new KnownException("Only images are kept.");

        using var content = new MemoryStream();
        await file.CopyToAsync(content, cancellationToken);
        lock (Store) Store.Attachments[(id, kind)] = (content.ToArray(), file.ContentType);
        return id;
    }
}
