using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Features.PushNotification;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The public status pages, read by anyone by their slug, and followed by web push from the page
/// (/status-follow.js, called from the browser). The stand-in keeps the followers' subscriptions and
/// what posts told them, but sends no push: the browsers' push services are outside this project.
/// </summary>
[AllowAnonymous]
[EnableCors(PolicyName)]
public class PublicStatusController : AppControllerBase, IPublicStatusController
{
    /// <summary>The page is served by the app (or a host name of its own), so its script calls here from another origin.</summary>
    public const string PolicyName = "PublicStatus";

    [HttpGet]
    public Task<PublicStatusDto> Get(string slug, string? language, CancellationToken cancellationToken)
    {
        lock (Store)
        {
            var status = StatusViews.Public(Published(slug), language);
            status.PushPublicKey = Store.PushPublicKey;
            return Task.FromResult(status);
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

    /// <summary>
    /// A browser follows the page: its push subscription is kept, with the language posts reach it in.
    /// </summary>
    [HttpPost]
    public Task Follow(string slug, string? language, PushNotificationSubscriptionDto subscription, CancellationToken cancellationToken)
    {
        PushNotificationController.EnsureWhole(subscription);
        lock (Store) Published(slug).Followers[subscription.Endpoint!] = (subscription, language);
        return Task.CompletedTask;
    }

    [HttpPost]
    public Task Unfollow(string slug, PushNotificationSubscriptionDto subscription, CancellationToken cancellationToken)
    {
        lock (Store) Published(slug).Followers.Remove(subscription.Endpoint ?? "");
        return Task.CompletedTask;
    }

    /// <summary>The project whose published status page has this slug. Call with the store locked.</summary>
    private ProjectState Published(string slug)
        => Store.Projects.Values.FirstOrDefault(p => p.StatusPage.IsPublished && string.Equals(p.StatusPage.Slug, slug, StringComparison.OrdinalIgnoreCase))
            ?? throw new ResourceNotFoundException("There is no status page at this address.");
}
