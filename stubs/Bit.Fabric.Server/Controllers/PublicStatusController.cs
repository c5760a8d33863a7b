using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The public status pages, read by anyone by their slug.
/// </summary>
[AllowAnonymous]
public class PublicStatusController : AppControllerBase, IPublicStatusController
{
    [HttpGet]
    public Task<PublicStatusDto> Get(string slug, string? language, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var project = Store.Projects.Values.FirstOrDefault(p => p.StatusPage.IsPublished && string.Equals(p.StatusPage.Slug, slug, StringComparison.OrdinalIgnoreCase))
                ?? throw new ResourceNotFoundException("There is no status page at this address.");
            return Task.FromResult(StatusViews.Public(project, language));
        }
    }

    /// <summary>
    /// The page as JSON (Summary), RSS, Atom, an iCalendar of its maintenance, its badge or embed script.
    /// </summary>
    [HttpGet("/api/v1/PublicStatus/{kind}/{slug}")]
    public async Task<IActionResult> Feed(string kind, string slug, string? language, CancellationToken cancellationToken)
    {
        var status = await Get(slug, language, cancellationToken);
        var pageUrl = new Uri(new Uri(AppAddress), $"status/{slug}").ToString();
        if (kind is "Summary")
            return Ok(status);
        return StatusFeeds.Render(kind, status, pageUrl) is { } feed
            ? Content(feed.Content, feed.ContentType)
            : throw new ResourceNotFoundException("There is no such feed.");
    }
}
