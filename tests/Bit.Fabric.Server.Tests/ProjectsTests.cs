using System.Net;
using System.Text.Json;
using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using static Bit.Fabric.Server.Tests.ServerFixture;

namespace Bit.Fabric.Server.Tests;

public class ProjectsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_project_added_by_address_is_listed_and_checked_and_a_bad_address_is_refused()
    {
        var client = server.CreateClient();
        await server.SignIn(client);
        // Without a selected team the projects are not reachable.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(client, "Projects/GetCurrentTenantProjects", get: true)).StatusCode);

        client = await server.TeamClient();
        foreach (var bad in new[] { "", "ftp://127.0.0.1/", "http://192.0.2.1/", "http://127.0.0.1:1/" })
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "Projects/ProbeAddress", new ProbeAddressRequestDto { Address = bad })).StatusCode);

        var probe = await Call<AddressProbeResultDto>(client, "Projects/ProbeAddress", new ProbeAddressRequestDto { Address = server.WatchedAddress });
        Assert.Equal((AddressProbeOutcome.Found, "Watched & Co", false), (probe.Outcome, probe.AppTitle, probe.IsAlreadyAdded));

        var start = await Call<StartConnectResponseDto>(client, "Projects/StartConnect", new StartConnectRequestDto { Address = probe.Address });
        Assert.StartsWith("http://127.0.0.1:5000/projects/add/callback?state=", start.AuthorizeUrl);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "Projects/CompleteConnect", new CompleteConnectRequestDto { State = "unknown", Code = "x" })).StatusCode);

        var project = await server.AddWatched(client);
        Assert.Equal(("Watched & Co", ProjectHealth.Healthy, ProjectConnectionStatus.Connected), (project.Name, project.Health, project.ConnectionStatus));
        Assert.Equal([project.Id], (await Call<List<ProjectDto>>(client, "Projects/GetCurrentTenantProjects", get: true)).Select(p => p.Id));
        Assert.True((await Call<AddressProbeResultDto>(client, "Projects/ProbeAddress", new ProbeAddressRequestDto { Address = server.WatchedAddress })).IsAlreadyAdded);

        var details = await Call<ProjectDetailsDto>(client, $"Projects/GetProject?id={project.Id}", get: true);
        Assert.Equal(HealthCheckStatus.Healthy, Assert.Single(details.Checks).Status);

        // Another team does not see it.
        var other = await server.TeamClient();
        Assert.Equal(HttpStatusCode.NotFound, (await Send(other, $"Projects/GetProject?id={project.Id}", get: true)).StatusCode);

        var located = await Call<ProjectDto>(client, "Projects/SetLocations", new ProjectLocationsRequestDto { ProjectId = project.Id, Locations = ["us", "sg"] });
        Assert.Equal(["us", "sg"], located.Locations);
        Assert.Equal(ProjectConnectionStatus.Disconnected, (await Call<ProjectDto>(client, $"Projects/Disconnect?id={project.Id}")).ConnectionStatus);
        Assert.True((await Send(client, $"Projects/Delete?id={project.Id}")).IsSuccessStatusCode);
        Assert.Empty(await Call<List<ProjectDto>>(client, "Projects/GetCurrentTenantProjects", get: true));
    }

    [Fact]
    public async Task A_scan_run_is_recorded_a_failing_page_starts_an_incident_that_is_acknowledged_and_resolved()
    {
        var client = await server.TeamClient();
        server.WatchedStatus = HttpStatusCode.OK;
        var project = await server.AddWatched(client);

        var scans = await Call<ProjectScansDto>(client, "ProjectScans/RunNow", new ProjectScanRequestDto { ProjectId = project.Id });
        var seo = Assert.Single(scans.Latest, s => s.Kind == ProjectScanKind.Seo);
        Assert.Equal((ProjectScanOutcome.Success, 50), (seo.Outcome, seo.Score));
        Assert.Equal(["MissingMetaDescription", "MissingH1"], seo.Findings.Select(f => f.Key));
        Assert.Contains("<img src=\"a.png\">", scans.Latest.Single(s => s.Kind == ProjectScanKind.Accessibility).Findings.Single().Where);
        Assert.Equal("F", scans.Latest.Single(s => s.Kind == ProjectScanKind.Security).Grade);
        var history = await Call<ProjectScanDto[]>(client, "ProjectScans/GetHistory", new ProjectScanRequestDto { ProjectId = project.Id });
        Assert.Equal(ProjectScanner.Kinds.Length, history.Length);
        Assert.Equal(seo.Findings.Length, (await Call<ProjectScanDto>(client, $"ProjectScans/GetScan?id={seo.Id}", get: true)).Findings.Length);
        Assert.True((await Send(client, "ProjectScans/ReportWrong", new ReportWrongFindingRequestDto { FindingId = seo.Findings[0].Id })).IsSuccessStatusCode);
        Assert.True((await Call<ProjectScanDto>(client, $"ProjectScans/GetScan?id={seo.Id}", get: true)).Findings[0].IsReportedWrong);

        server.WatchedStatus = HttpStatusCode.InternalServerError;
        scans = await Call<ProjectScansDto>(client, "ProjectScans/RunNow", new ProjectScanRequestDto { ProjectId = project.Id });
        Assert.All(scans.Latest, s => Assert.Equal(ProjectScanOutcome.Unreachable, s.Outcome));

        var incident = Assert.Single(await Call<ProjectIncidentDto[]>(client, $"ProjectIncidents/GetIncidents?projectId={project.Id}", get: true));
        Assert.Equal((ProjectHealth.Down, (DateTimeOffset?)null), (incident.Impact, incident.EndedAt));
        Assert.True(Assert.Single(incident.Alerts).Succeeded);
        Assert.Equal(ProjectHealth.Down, (await Call<List<ProjectDto>>(client, "Projects/GetCurrentTenantProjects", get: true)).Single().OngoingIncident?.Impact);

        var acknowledged = await Call<ProjectIncidentDto>(client, $"ProjectIncidents/Acknowledge?id={incident.Id}");
        Assert.NotNull(acknowledged.AcknowledgedAt);
        Assert.Equal(HttpStatusCode.Conflict, (await Send(client, "ProjectIncidents/PostUpdate", new ProjectIncidentUpdateRequestDto { IncidentId = incident.Id, Version = incident.Version, Phase = ProjectIncidentPhase.Identified, Text = "stale" })).StatusCode);
        var identified = await Call<ProjectIncidentDto>(client, "ProjectIncidents/PostUpdate", new ProjectIncidentUpdateRequestDto { IncidentId = incident.Id, Version = acknowledged.Version, Phase = ProjectIncidentPhase.Identified, Text = "A bad deploy." });
        Assert.Equal((ProjectIncidentPhase.Identified, (DateTimeOffset?)null), (identified.Updates[^1].Phase, identified.EndedAt));
        var resolved = await Call<ProjectIncidentDto>(client, "ProjectIncidents/PostUpdate", new ProjectIncidentUpdateRequestDto { IncidentId = incident.Id, Version = identified.Version, Phase = ProjectIncidentPhase.Resolved, Text = "Rolled back." });
        Assert.NotNull(resolved.EndedAt);

        var past = await Call<ProjectHistoryDto>(client, "ProjectIncidents/GetHistory", new ProjectHistoryRequestDto { ProjectId = project.Id, From = DateTimeOffset.UtcNow.AddHours(-1), To = DateTimeOffset.UtcNow.AddMinutes(1) });
        Assert.Equal(incident.Id, Assert.Single(past.Incidents).Id);
        Assert.Equal(ProjectHealth.Down, Assert.Single(past.Periods).Health);
        var performance = await Call<ProjectPerformanceDto>(client, "Projects/GetPerformance", new ProjectPerformanceRequestDto { ProjectId = project.Id, From = DateTimeOffset.UtcNow.AddHours(-1), To = DateTimeOffset.UtcNow.AddMinutes(1), StepMinutes = 61 });
        Assert.Equal((3, 1), (performance.Series.Single().Points.Sum(p => p.Count), performance.Series.Single().Points.Sum(p => p.Failed)));
    }
}
