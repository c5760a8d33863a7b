/*
 * Follows projects on the test server end to end: adding a watched app by address, checking it,
 * scanning it, and turning a failing page into an incident that is handled until resolved. The
 * fixture serves a watched app whose status code is set by WatchedStatus, and AddWatched adds that
 * app to the calling team. Scan runs answer at once with their scans pending, so Finished polls
 * until all are done before any result is read.
 */
using System.Net;
using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Bit.Fabric.Client.Core.Components.Pages.Monitoring;
using static Bit.Fabric.Server.Tests.ServerFixture;

namespace Bit.Fabric.Server.Tests;

public class ProjectsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_project_added_by_address_is_listed_and_checked_and_a_bad_address_is_refused()
    {
        var client = server.NewClient();
        await server.SignIn(client);
        // Without a selected team the projects are not reachable.
        await Assert.ThrowsAsync<KnownException>(() => Api<IProjectsController>(client).GetCurrentTenantProjects(default));

        client = await server.TeamClient();
        var projects = Api<IProjectsController>(client);
        // These three addresses are refused outright with KnownException, whereas an HTTP address
        // that nothing answers on is probed and reports NoAnswer.
        foreach (var bad in new[] { "", "ftp://127.0.0.1/", "http://app.example/" })
            await Assert.ThrowsAsync<KnownException>(() => projects.ProbeAddress(new() { Address = bad }, default));
        Assert.Equal(AddressProbeOutcome.NoAnswer, (await projects.ProbeAddress(new() { Address = "http://127.0.0.1:1/" }, default)).Outcome);

        var probe = await projects.ProbeAddress(new() { Address = server.WatchedAddress }, default);
        // Probing the watched app reads its title and reports it as not yet added to this team.
        Assert.Equal((AddressProbeOutcome.Found, "Watched & Co", false), (probe.Outcome, probe.AppTitle, probe.IsAlreadyAdded));

        var start = await projects.StartConnect(new() { Address = probe.Address }, default);
        // StartConnect returns an authorize URL that leads back to the add callback with a state
        // value, and CompleteConnect refuses a state it never issued.
        Assert.StartsWith("http://127.0.0.1:5000/projects/add/callback?state=", start.AuthorizeUrl);
        await Assert.ThrowsAsync<KnownException>(() => projects.CompleteConnect(new() { State = "unknown", Code = "x" }, default));

        var project = await server.AddWatched(client);
        // The added project starts Healthy and Connected, and probing its address afterwards
        // reports it as already added.
        Assert.Equal(("Watched & Co", ProjectHealth.Healthy, ProjectConnectionStatus.Connected), (project.Name, project.Health, project.ConnectionStatus));
        Assert.Equal([project.Id], (await projects.GetCurrentTenantProjects(default)).Select(p => p.Id));
        Assert.True((await projects.ProbeAddress(new() { Address = server.WatchedAddress }, default)).IsAlreadyAdded);
        Assert.Equal(HealthCheckStatus.Healthy, Assert.Single((await projects.GetProject(project.Id, default)).Checks).Status);

        // Another team does not see it.
        await Assert.ThrowsAsync<ResourceNotFoundException>(async () => await Api<IProjectsController>(await server.TeamClient()).GetProject(project.Id, default));

        // The locations come back in the order they were given.
        Assert.Equal(["us", "sg"], (await projects.SetLocations(new() { ProjectId = project.Id, Locations = ["us", "sg"] }, default)).Locations);
        Assert.Equal(ProjectConnectionStatus.Disconnected, (await projects.Disconnect(project.Id, default)).ConnectionStatus);
        await projects.Delete(project.Id, default);
        // After deletion the team's project list is empty again.
        Assert.Empty(await projects.GetCurrentTenantProjects(default));
    }

    [Fact]
    public async Task A_scan_run_is_recorded_a_failing_page_starts_an_incident_that_is_acknowledged_and_resolved()
    {
        var client = await server.TeamClient();
        // WatchedStatus lives on the shared fixture and this test later sets it to 500, so it is
        // set to OK first, whatever ran before.
        server.WatchedStatus = HttpStatusCode.OK;
        var project = await server.AddWatched(client);
        var scansApi = Api<IProjectScansController>(client);
        var incidentsApi = Api<IProjectIncidentsController>(client);

        var scans = await Finished(scansApi, project.Id, await scansApi.RunNow(new() { ProjectId = project.Id }, default));
        var seo = Assert.Single(scans.Latest, s => s.Kind == ProjectScanKind.Seo);
        // The watched page scores 50 on SEO. Value gets null as its first argument, so formatting
        // a finished score takes nothing from that argument.
        Assert.Equal((ProjectScanOutcome.Success, 50), (seo.Outcome, seo.Score));
        // The scans page shows the score and tone of a finished scan.
        Assert.Equal(("50", "tone-ok"), (ProjectScanWords.Value(null!, seo, DateTimeOffset.UtcNow), ProjectScanWords.Tone(seo.Outcome, ProjectScanVerdict.Healthy)));
        // Findings keep their order, with the meta description before the heading.
        Assert.Equal(["MissingMetaDescription", "MissingH1"], seo.Findings.Select(f => f.Key));
        Assert.Contains("<img src=\"a.png\">", scans.Latest.Single(s => s.Kind == ProjectScanKind.Accessibility).Findings.Single().Where);
        Assert.Equal("F", scans.Latest.Single(s => s.Kind == ProjectScanKind.Security).Grade);
        // After this single run, the history length equals the number of scanner kinds.
        Assert.Equal(ProjectScanner.Kinds.Length, (await scansApi.GetHistory(new() { ProjectId = project.Id }, default)).Length);
        await scansApi.ReportWrong(new() { FindingId = seo.Findings[0].Id }, default);
        // A finding reported as wrong stays marked when the scan is read again.
        Assert.True((await scansApi.GetScan(seo.Id, default)).Findings[0].IsReportedWrong);

        server.WatchedStatus = HttpStatusCode.InternalServerError;
        scans = await Finished(scansApi, project.Id, await scansApi.RunNow(new() { ProjectId = project.Id }, default));
        // With the page answering 500, every scan of the second run is Unreachable, and the
        // failure opens one Down incident with no end time.
        Assert.All(scans.Latest, s => Assert.Equal(ProjectScanOutcome.Unreachable, s.Outcome));

        var incident = Assert.Single(await incidentsApi.GetIncidents(project.Id, default));
        Assert.Equal((ProjectHealth.Down, (DateTimeOffset?)null), (incident.Impact, incident.EndedAt));
        // One alert went out for the incident and succeeded, and the project list names the
        // ongoing incident by its title.
        Assert.True(Assert.Single(incident.Alerts).Succeeded);
        Assert.Equal(incident.Title, (await Api<IProjectsController>(client).GetCurrentTenantProjects(default)).Single().OngoingIncident);

        var acknowledged = await incidentsApi.Acknowledge(incident.Id, default);
        Assert.NotNull(acknowledged.AcknowledgedAt);
        // Updates carry the incident Version they were based on; acknowledging changed it, so an
        // update with the old Version is refused.
        await Assert.ThrowsAsync<KnownException>(() => incidentsApi.PostUpdate(new() { IncidentId = incident.Id, Version = incident.Version, Phase = ProjectIncidentPhase.Identified, Text = "stale" }, default));
        var identified = await incidentsApi.PostUpdate(new() { IncidentId = incident.Id, Version = acknowledged.Version, Phase = ProjectIncidentPhase.Identified, Text = "A bad deploy." }, default);
        // The Identified phase keeps the incident open; only Resolved sets EndedAt.
        Assert.Equal((ProjectIncidentPhase.Identified, (DateTimeOffset?)null), (identified.Updates[^1].Phase, identified.EndedAt));
        var resolved = await incidentsApi.PostUpdate(new() { IncidentId = incident.Id, Version = identified.Version, Phase = ProjectIncidentPhase.Resolved, Text = "Rolled back." }, default);
        Assert.NotNull(resolved.EndedAt);

        var past = await incidentsApi.GetHistory(new() { ProjectId = project.Id, From = DateTimeOffset.UtcNow.AddHours(-1), To = DateTimeOffset.UtcNow.AddMinutes(1) }, default);
        Assert.Equal(incident.Id, Assert.Single(past.Incidents).Id);
        // A window from an hour ago to a minute ahead takes in the incident and a single Down
        // period.
        Assert.Equal(ProjectHealth.Down, Assert.Single(past.Periods).Health);
        var performance = await Api<IProjectsController>(client).GetPerformance(new() { ProjectId = project.Id, From = DateTimeOffset.UtcNow.AddHours(-1), To = DateTimeOffset.UtcNow.AddMinutes(1), StepMinutes = 61 }, default);
        // StepMinutes of 61 matches the 61-minute window, and summing the points gives three
        // counted in all, one of them failed.
        Assert.Equal((3, 1), (performance.Series.Single().Points.Sum(p => p.Count), performance.Series.Single().Points.Sum(p => p.Failed)));
    }

    /// <summary>A run answers with its scans pending, as the scans page polls them.</summary>
    private static async Task<ProjectScansDto> Finished(IProjectScansController scansApi, Guid projectId, ProjectScansDto scans)
    {
        // Every kind must be pending right after RunNow; the loop then calls GetScans every 50 ms
        // for as long as any scan is pending.
        Assert.Equal(ProjectScanner.Kinds.Length, scans.Pending.Length);
        while (scans.Pending.Length > 0)
        {
            await Task.Delay(50);
            scans = await scansApi.GetScans(projectId, default);
        }
        return scans;
    }
}
