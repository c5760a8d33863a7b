using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using static Bit.Fabric.Server.Tests.ServerFixture;

namespace Bit.Fabric.Server.Tests;

public class SettingsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Settings_saved_are_read_back_and_a_maintenance_window_is_added_and_deleted()
    {
        var client = await server.TeamClient();
        var project = await server.AddWatched(client);
        var id = project.Id;

        var settings = await Call<ProjectSettingsDto>(client, $"ProjectIncidents/GetSettings?projectId={id}", get: true);
        settings.Name = "Renamed";
        await Call<ProjectSettingsDto>(client, "ProjectIncidents/SaveSettings", settings);
        Assert.Equal("Renamed", (await Call<ProjectSettingsDto>(client, $"ProjectIncidents/GetSettings?projectId={id}", get: true)).Name);
        Assert.Equal("Renamed", (await Call<List<ProjectDto>>(client, "Projects/GetCurrentTenantProjects", get: true)).Single().Name);

        await Call<ProjectSlaSettingsDto>(client, "ProjectSla/SaveSettings", new ProjectSlaSettingsDto { ProjectId = id, TargetPercent = 99.5, Credits = [new() { BelowPercent = 99.5, CreditPercent = 10 }] });
        Assert.Equal(99.5, (await Call<ProjectSlaSettingsDto>(client, $"ProjectSla/GetSettings?projectId={id}", get: true)).TargetPercent);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "ProjectSla/SaveSettings", new ProjectSlaSettingsDto { ProjectId = id, TargetPercent = 100 })).StatusCode);
        var report = await Call<ProjectSlaReportDto>(client, "ProjectSla/GetReport", new ProjectSlaRequestDto { ProjectId = id });
        Assert.Equal((true, 100.0, 12), (report.IsCurrent, report.App.Availability, report.Months.Length));
        Assert.Equal(report.BudgetMinutes, report.LeftMinutes);

        var member = (await Call<ProjectAlertSettingsDto>(client, $"ProjectIncidents/GetAlertSettings?projectId={id}", get: true)).Members.Single();
        await Call<ProjectAlertSettingsDto>(client, "ProjectIncidents/SaveAlertSettings", new ProjectAlertSettingsDto
        {
            ProjectId = id,
            Routes = [new() { Step = 1, DelayMinutes = 5, Channel = ProjectAlertChannel.Sms, UserId = member.UserId }, new() { Step = 0, Channel = ProjectAlertChannel.Webhook, Address = "http://192.0.2.1/hook" }],
        });
        var alerts = await Call<ProjectAlertSettingsDto>(client, $"ProjectIncidents/GetAlertSettings?projectId={id}", get: true);
        Assert.Equal([ProjectAlertChannel.Webhook, ProjectAlertChannel.Sms], alerts.Routes.Select(r => r.Channel));
        var sent = await Call<ProjectAlertDto[]>(client, $"ProjectIncidents/SendTestAlert?projectId={id}");
        Assert.Equal([ProjectAlertProblem.InvalidWebhook, ProjectAlertProblem.MissingPhoneNumber], sent.Select(a => a.Problem!.Value));

        var page = await Call<StatusPageSettingsDto>(client, $"StatusPages/GetStatusPage?projectId={id}", get: true);
        page.Slug = "watched-" + Guid.NewGuid().ToString("N")[..6];
        page.Languages = ["en-US", "fa-IR"];
        page.Components[0].Name["fa-IR"] = "برنامه";
        await Call<StatusPageSettingsDto>(client, "StatusPages/SaveStatusPage", page);
        var saved = await Call<StatusPageSettingsDto>(client, $"StatusPages/GetStatusPage?projectId={id}", get: true);
        Assert.Equal(($"http://127.0.0.1:5000/status/{page.Slug}", 2), (saved.PublicUrl, saved.Languages.Length));
        page.Slug = "Not A Slug";
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "StatusPages/SaveStatusPage", page)).StatusCode);

        var window = await Call<ProjectMaintenanceWindowDto>(client, "ProjectIncidents/AddMaintenanceWindow", new MaintenanceWindowRequestDto { ProjectId = id, Title = "Upgrade", StartsAt = DateTimeOffset.UtcNow.AddHours(1), EndsAt = DateTimeOffset.UtcNow.AddHours(2) });
        Assert.Equal(60, window.Minutes, 0.01);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "ProjectIncidents/AddMaintenanceWindow", new MaintenanceWindowRequestDto { ProjectId = id, StartsAt = DateTimeOffset.UtcNow, EndsAt = DateTimeOffset.UtcNow.AddHours(-1) })).StatusCode);
        Assert.Equal(window.Id, Assert.Single(await Call<ProjectMaintenanceWindowDto[]>(client, $"ProjectIncidents/GetMaintenanceWindows?projectId={id}", get: true)).Id);

        // The public page, read without signing in, in the visitor's language.
        var anonymous = server.CreateClient();
        Assert.True((await Send(client, "StatusPages/Post", new StatusPostRequestDto { ProjectId = id, Kind = ProjectIncidentKind.Announcement, Title = "Planned upgrade", Text = "Tonight.", ComponentIds = [page.Components[0].Id] })).IsSuccessStatusCode);
        var status = await Call<PublicStatusDto>(anonymous, $"PublicStatus/Get?slug={saved.Slug}&language=fa-IR", get: true);
        Assert.Equal(("Renamed", ProjectHealth.Healthy, "برنامه"), (status.Name, status.State, status.Components.Single().Name));
        Assert.Equal("Planned upgrade", Assert.Single(status.Active).Title);
        Assert.Equal("Upgrade", Assert.Single(status.Maintenance).Title);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(anonymous, "PublicStatus/Get?slug=nobody-here", get: true)).StatusCode);
        Assert.Contains("<title>Planned upgrade</title>", await anonymous.GetStringAsync($"api/v1/PublicStatus/Rss/{saved.Slug}"));
        Assert.Contains("SUMMARY:Renamed: Upgrade", await anonymous.GetStringAsync($"api/v1/PublicStatus/Calendar/{saved.Slug}"));
        Assert.Contains("operational", await anonymous.GetStringAsync($"api/v1/PublicStatus/Badge/{saved.Slug}"));

        Assert.Equal(HttpStatusCode.Conflict, (await Send(client, $"ProjectIncidents/DeleteMaintenanceWindow?id={window.Id}&version={window.Version + 1}")).StatusCode);
        Assert.True((await Send(client, $"ProjectIncidents/DeleteMaintenanceWindow?id={window.Id}&version={window.Version}")).IsSuccessStatusCode);
        Assert.Empty(await Call<ProjectMaintenanceWindowDto[]>(client, $"ProjectIncidents/GetMaintenanceWindows?projectId={id}", get: true));
    }

    [Fact]
    public async Task Exports_hold_the_project_data()
    {
        var client = await server.TeamClient();
        var project = await server.AddWatched(client);

        using var csv = await client.GetAsync($"api/v1/Projects/ExportHistory/{project.Id}/csv");
        Assert.EndsWith(".csv", csv.Content.Headers.ContentDisposition?.FileName);
        var lines = (await csv.Content.ReadAsStringAsync()).Trim().Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.Contains(",home,Healthy,", lines[1]);

        using var json = JsonDocument.Parse(await client.GetStringAsync($"api/v1/Projects/ExportHistory/{project.Id}/json"));
        Assert.Equal(project.Id, json.RootElement.GetProperty("project").GetProperty("id").GetGuid());
        Assert.Equal(1, json.RootElement.GetProperty("checks").GetArrayLength());

        var now = DateTime.UtcNow;
        var sla = await client.GetStringAsync($"api/v1/ProjectSla/ExportCsv/{project.Id}/{now.Year}/{now.Month}");
        Assert.Contains("\nWatched & Co,100,", sla);
        var pdf = await client.GetByteArrayAsync($"api/v1/ProjectSla/ExportPdf/{project.Id}/{now.Year}/{now.Month}");
        Assert.StartsWith("%PDF-1.4", System.Text.Encoding.Latin1.GetString(pdf));

        using var icon = await client.GetAsync($"api/v1/Attachment/GetAttachment/{Guid.NewGuid()}/Icon");
        Assert.Equal(HttpStatusCode.NotFound, icon.StatusCode);
    }

    [Fact]
    public async Task The_ai_chat_hub_streams_at_the_address_the_app_connects_to()
    {
        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.Server.BaseAddress, "api/v1/app-hub"), options =>
            {
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => server.Server.CreateHandler();
            })
            .Build();
        await connection.StartAsync();

        var request = JsonSerializer.SerializeToElement(new { messages = new[] { new { role = "user", parts = new[] { new { text = "hello" } } } } });
        await foreach (var item in connection.StreamAsync<JsonElement>("StreamBitAiEvents", request))
        {
            Assert.Contains("message.started", item.ToString());
            break;
        }
    }
}
