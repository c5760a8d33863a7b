/*
 * Drives the signed-in API end to end against a watched project: settings, SLA, alert routes,
 * status page and maintenance windows. It then checks the anonymous public status page and its
 * feeds, push following, the history and SLA exports, attachments, and the SignalR hub's AI
 * stream. The first three tests each create a fresh team and project through the fixture. This
 * keeps their data apart on the class-shared server. Requests the server refuses surface as
 * KnownException or ResourceNotFoundException through the fixture's client.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Features.PushNotification;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using static Bit.Fabric.Server.Tests.ServerFixture;

namespace Bit.Fabric.Server.Tests;

public class SettingsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Settings_saved_are_read_back_and_a_maintenance_window_is_added_and_deleted()
    {
        // A fresh team holds only the project added next, which is why the project list at 161 can
        // use Single.
        var client = await server.TeamClient();
        var id = (await server.AddWatched(client)).Id;
        var incidents = Api<IProjectIncidentsController>(client);
        var sla = Api<IProjectSlaController>(client);
        var pages = Api<IStatusPagesController>(client);

        // The settings are read, changed and saved back whole, so every field except the name
        // keeps its stored value.
        var settings = await incidents.GetSettings(id, default);
        settings.Name = "Renamed";
        await incidents.SaveSettings(settings, default);
        Assert.Equal("Renamed", (await incidents.GetSettings(id, default)).Name);
        Assert.Equal("Renamed", (await Api<IProjectsController>(client).GetCurrentTenantProjects(default)).Single().Name);

        // This sets a 99.5 percent target with one credit tier that applies below that target.
        await sla.SaveSettings(new() { ProjectId = id, TargetPercent = 99.5, Credits = [new() { BelowPercent = 99.5, CreditPercent = 10 }] }, default);
        Assert.Equal(99.5, (await sla.GetSettings(id, default)).TargetPercent);
        // A 100 percent target is refused while 99.5 was accepted above, so the upper bound is
        // exclusive.
        await Assert.ThrowsAsync<KnownException>(() => sla.SaveSettings(new() { ProjectId = id, TargetPercent = 100 }, default));
        var report = await sla.GetReport(new() { ProjectId = id }, default);
        // A new project's report is current, shows 100.0 availability and has 12 monthly rows;
        // with no downtime, the minutes left equal the whole budget.
        Assert.Equal((true, 100.0, 12), (report.IsCurrent, report.App.Availability, report.Months.Length));
        Assert.Equal(report.BudgetMinutes, report.LeftMinutes);

        // The fresh team's only member is the signed-in user.
        var member = (await incidents.GetAlertSettings(id, default)).Members.Single();
        // The routes are saved out of order, with step 1 (SMS) before step 0 (webhook).
        await incidents.SaveAlertSettings(new()
        {
            ProjectId = id,
            Routes = [new() { Step = 1, DelayMinutes = 5, Channel = ProjectAlertChannel.Sms, UserId = member.UserId }, new() { Step = 0, Channel = ProjectAlertChannel.Webhook, Address = "http://hooks.example/alert" }],
        }, default);
        // The routes are read back sorted by step, so the webhook comes before SMS.
        Assert.Equal([ProjectAlertChannel.Webhook, ProjectAlertChannel.Sms], (await incidents.GetAlertSettings(id, default)).Routes.Select(r => r.Channel));
        var sent = await incidents.SendTestAlert(id, default);
        // The test alert reports one problem per route in step order: the webhook address is
        // invalid, and the member has no phone number for SMS.
        Assert.Equal([ProjectAlertProblem.InvalidWebhook, ProjectAlertProblem.MissingPhoneNumber], sent.Select(a => a.Problem!.Value));

        var page = await pages.GetStatusPage(id, default);
        // Six hex characters from a new Guid keep this slug apart from slugs saved by other tests
        // on the shared server.
        page.Slug = "watched-" + Guid.NewGuid().ToString("N")[..6];
        page.Languages = ["en-US", "fa-IR"];
        page.ShowsResponseTime = true;
        // This fa-IR component name is read back through the public page at 203.
        page.Components[0].Name["fa-IR"] = "برنامه";
        await pages.SaveStatusPage(page, default);
        var saved = await pages.GetStatusPage(id, default);
        // The public URL is the server's base address plus status/ and the slug, and both
        // languages are kept.
        Assert.Equal(($"http://127.0.0.1:5000/status/{page.Slug}", 2), (saved.PublicUrl, saved.Languages.Length));
        // A slug with capitals and spaces is refused on save.
        page.Slug = "Not A Slug";
        await Assert.ThrowsAsync<KnownException>(() => pages.SaveStatusPage(page, default));

        var window = await incidents.AddMaintenanceWindow(new() { ProjectId = id, Title = "Upgrade", StartsAt = DateTimeOffset.UtcNow.AddHours(1), EndsAt = DateTimeOffset.UtcNow.AddHours(2) }, default);
        // Each end uses its own UtcNow read, so the duration is only 60 minutes to within 0.01.
        Assert.Equal(60, window.Minutes, 0.01);
        // A window that ends before it starts is refused.
        await Assert.ThrowsAsync<KnownException>(() => incidents.AddMaintenanceWindow(new() { ProjectId = id, StartsAt = DateTimeOffset.UtcNow, EndsAt = DateTimeOffset.UtcNow.AddHours(-1) }, default));
        Assert.Equal(window.Id, Assert.Single(await incidents.GetMaintenanceWindows(id, default)).Id);

        // The public page, read without signing in once published, in the visitor's language.
        var anonymous = server.NewClient();
        // The slug is valid, but the page is not yet published, so an anonymous read answers not
        // found.
        await Assert.ThrowsAsync<ResourceNotFoundException>(() => Api<IPublicStatusController>(anonymous).Get(saved.Slug!, null, default));
        saved.IsPublished = true;
        await pages.SaveStatusPage(saved, default);
        // The announcement has titles in both languages but text only in en-US.
        await pages.Post(new() { ProjectId = id, Kind = ProjectIncidentKind.Announcement, Title = new() { ["en-US"] = "Planned upgrade", ["fa-IR"] = "ارتقا" }, Text = new() { ["en-US"] = "Tonight." }, ComponentIds = [page.Components[0].Id] }, default);
        var status = await Api<IPublicStatusController>(anonymous).Get(saved.Slug!, "fa-IR", default);
        Assert.Equal(("Renamed", ProjectHealth.Healthy, "برنامه"), (status.Name, status.State, status.Components.Single().Name));
        var announcement = Assert.Single(status.Active);
        // Read in fa-IR, the title comes in fa-IR, while the text falls back to en-US and is
        // flagged with IsFallback.
        Assert.Equal(("ارتقا", "Tonight.", true), (announcement.Title, announcement.Updates.Single().Text, announcement.Updates.Single().IsFallback));
        // A median response time is present because ShowsResponseTime was turned on.
        Assert.NotNull(status.MedianResponseMs);
        await pages.Post(new() { ProjectId = id, Kind = ProjectIncidentKind.Incident, Impact = ProjectHealth.Degraded, Title = new() { ["en-US"] = "Slow checkout" }, ComponentIds = [page.Components[0].Id] }, default);
        status = await Api<IPublicStatusController>(anonymous).Get(saved.Slug!, null, default);
        // A degraded incident on the only component makes both that component and the whole page
        // degraded.
        Assert.Equal((ProjectHealth.Degraded, ProjectHealth.Degraded), (status.State, status.Components.Single().State));
        // The upcoming window added at 191 is listed under maintenance.
        Assert.Equal("Upgrade", Assert.Single(status.Maintenance).Title);
        await Assert.ThrowsAsync<ResourceNotFoundException>(() => Api<IPublicStatusController>(anonymous).Get("nobody-here", null, default));
        // The RSS, calendar and badge feeds are each addressed by slug and read without signing
        // in; the calendar summary joins the project name and the window title.
        Assert.Contains("<title>Planned upgrade</title>", await anonymous.GetStringAsync($"api/v1/PublicStatus/Rss/{saved.Slug}"));
        Assert.Contains("SUMMARY:Renamed: Upgrade", await anonymous.GetStringAsync($"api/v1/PublicStatus/Calendar/{saved.Slug}"));
        Assert.Contains("degraded", await anonymous.GetStringAsync($"api/v1/PublicStatus/Badge/{saved.Slug}"));

        // A version that does not match the stored one is refused, so deletion needs the current
        // version.
        await Assert.ThrowsAsync<KnownException>(() => incidents.DeleteMaintenanceWindow(window.Id, window.Version + 1, default));
        await incidents.DeleteMaintenanceWindow(window.Id, window.Version, default);
        Assert.Empty(await incidents.GetMaintenanceWindows(id, default));
    }

    [Fact]
    public async Task A_browser_following_the_public_page_moves_its_follower_count()
    {
        var client = await server.TeamClient();
        var id = (await server.AddWatched(client)).Id;
        var pages = Api<IStatusPagesController>(client);
        var page = await pages.GetStatusPage(id, default);
        page.IsPublished = true;
        await pages.SaveStatusPage(page, default);

        // The page's script subscribes with the status's key (a P-256 point) and posts the subscription with the slug.
        var anonymous = server.NewClient();
        // PushPublicKey is base64url text.
        var key = Base64Url.DecodeFromChars((await Api<IPublicStatusController>(anonymous).Get(page.Slug!, null, default)).PushPublicKey);
        // An uncompressed P-256 point is 65 bytes long and starts with the byte 4.
        Assert.Equal((65, 4), (key.Length, key[0]));
        var subscription = new PushNotificationSubscriptionDto { Endpoint = "https://push.example/1", P256dh = "p256dh", Auth = "auth" };
        (await anonymous.PostAsJsonAsync($"api/v1/PublicStatus/Follow?slug={page.Slug}&language=en-US", subscription)).Dispose();
        // Following with the subscription raises the count shown to the signed-in owner from 0 to
        // 1.
        Assert.Equal(1, (await pages.GetStatusPage(id, default)).FollowerCount);
        (await anonymous.PostAsJsonAsync($"api/v1/PublicStatus/Unfollow?slug={page.Slug}", subscription)).Dispose();
        // Unfollowing with the same subscription brings the count back to 0.
        Assert.Equal(0, (await pages.GetStatusPage(id, default)).FollowerCount);
    }

    [Fact]
    public async Task Exports_hold_the_project_data()
    {
        var client = await server.TeamClient();
        var project = await server.AddWatched(client);

        using var csv = await client.GetAsync($"api/v1/Projects/ExportHistory/{project.Id}/csv");
        Assert.EndsWith(".csv", csv.Content.Headers.ContentDisposition?.FileName);
        // The file holds a header plus one row for the single check that AddWatched creates.
        var lines = (await csv.Content.ReadAsStringAsync()).Trim().Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.Contains(",home,Healthy,", lines[1]);

        using var json = JsonDocument.Parse(await client.GetStringAsync($"api/v1/Projects/ExportHistory/{project.Id}/json"));
        Assert.Equal(project.Id, json.RootElement.GetProperty("project").GetProperty("id").GetGuid());
        // The JSON export holds the project with its id and the same single check.
        Assert.Equal(1, json.RootElement.GetProperty("checks").GetArrayLength());

        var now = DateTime.UtcNow;
        // This exports the current UTC month; its row starts with the app title, which is stored
        // with the HTML entity from the watched page decoded.
        var sla = await client.GetStringAsync($"api/v1/ProjectSla/ExportCsv/{project.Id}/{now.Year}/{now.Month}");
        Assert.Contains("\nWatched & Co,100,", sla);
        var pdf = await client.GetByteArrayAsync($"api/v1/ProjectSla/ExportPdf/{project.Id}/{now.Year}/{now.Month}");
        // Latin1 maps each byte to one character, so the PDF header bytes can be compared as text.
        Assert.StartsWith("%PDF-1.4", System.Text.Encoding.Latin1.GetString(pdf));

        // The icon is the app's favicon; an uploaded image is kept under its id and kind.
        Assert.Equal(Icon, await client.GetByteArrayAsync($"api/v1/Attachment/GetAttachment/{project.IconId}/Icon"));
        // Before any upload, the icon id also serves the favicon bytes under the MonitoringStatus
        // kind.
        Assert.Equal(Icon, await client.GetByteArrayAsync($"api/v1/Attachment/GetAttachment/{project.IconId}/MonitoringStatus"));
        // An unknown id surfaces as ResourceNotFoundException through the fixture client's
        // handler.
        await Assert.ThrowsAsync<ResourceNotFoundException>(() => client.GetAsync($"api/v1/Attachment/GetAttachment/{Guid.NewGuid()}/Icon"));
        using var upload = new MultipartFormDataContent { { new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new("image/png") } }, "file", "me.png" } };
        (await client.PostAsync($"api/v1/Attachment/UploadAttachment/{project.Id}/MonitoringStatus", upload)).Dispose();
        // After the upload, the project id under the MonitoringStatus kind returns the uploaded
        // bytes.
        Assert.Equal([1, 2, 3], await client.GetByteArrayAsync($"api/v1/Attachment/GetAttachment/{project.Id}/MonitoringStatus"));
    }

    [Fact]
    public async Task The_ai_chat_hub_streams_at_the_address_the_app_connects_to()
    {
        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.Server.BaseAddress, "api/v1/app-hub"), options =>
            {
                // Requests go through the test server's in-memory handler, which carries plain
                // HTTP, so the connection uses long polling instead of WebSockets.
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => server.Server.CreateHandler();
            })
            .Build();
        await connection.StartAsync();

        // The request is a list of messages, each with a role and text parts.
        var request = JsonSerializer.SerializeToElement(new { messages = new[] { new { role = "user", parts = new[] { new { text = "hello" } } } } });
        await foreach (var item in connection.StreamAsync<JsonElement>("StreamBitAiEvents", request))
        {
            // Only the first streamed event is checked: it must be a message.started event.
            Assert.Contains("message.started", item.ToString());
            // Breaking out ends the enumeration, so the test does not wait for the whole reply.
            break;
        }
    }
}
