/*
 * Shows a project's network monitoring locations as checkboxes with each location's latest
 * reading, and saves the checked set through the projects controller. The checked codes live in a
 * working set that is seeded from the Project parameter and rebuilt only when the project changes
 * or has no pending edits. Checkbox changes edit that set. Save sends the set, replaces it with
 * the server's answer and passes the saved project to OnSaved. The render tree is built by hand,
 * and the Save button is enabled only while the working set differs from the project's saved
 * locations.
 */
using Bit.BlazorUI;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectNetwork : AppComponentBase
{
    [AutoInject] private IProjectsController projectsController = default!;

    /// <summary>
    /// Compares as sets, so order and duplicates in Project.Locations do not matter: picked {a, b}
    /// against Locations [b, a, a] counts as unchanged.
    /// </summary>
    bool IsChanged => picked.SetEquals(Project.Locations) is false;

    /// <summary>
    /// The project seen on the previous parameter pass, used to tell a new project or fresh data
    /// apart from a plain re-render.
    /// </summary>
    ProjectDto? shownProject;
    bool isSaving;

    [Parameter, EditorRequired] public ProjectDto Project { get; set; } = default!;
    [Parameter] public ProjectNetworkReadingDto[] Readings { get; set; } = [];
    [Parameter] public EventCallback<ProjectDto> OnSaved { get; set; }

    HashSet<string> picked = new();

    protected override async Task OnParamsSetAsync()
    {
        await base.OnParamsSetAsync();

        // On the first pass shownProject is null, so the Id test is true and the short-circuit
        // skips the null Locations read. The set is rebuilt for a different project, or when the
        // user has no edits relative to the last shown project, so new saved data is picked up.
        // Otherwise unsaved checkbox edits survive a re-render from the parent.
        if (shownProject?.Id != Project.Id || picked.SetEquals(shownProject.Locations))
        {
            picked = new(Project.Locations);
        }

        shownProject = Project;
    }

    void Pick(NetworkLocation location, bool isPicked)
    {
        if (isPicked)
        {
            picked.Add(location.Code);
        }
        else
        {
            picked.Remove(location.Code);
        }
    }

    async Task Save()
    {
        isSaving = true;
        try
        {
            // The codes are taken from NetworkLocations.All, so they go out in catalog order and
            // any picked code outside the catalog is dropped. If the call throws, the lines below
            // are skipped and picked keeps the user's edits.
            var saved = await projectsController.SetLocations(new()
            {
                ProjectId = Project.Id,
                Locations = NetworkLocations.All.Select(location => location.Code).Where(picked.Contains).ToArray()
            }, CurrentCancellationToken);

            // Adopts the server's stored list rather than assuming the request was kept as sent.
            picked = new(saved.Locations);

            SnackBarService.Success(Localizer["MonitoringLocationsSaved"]);
            await OnSaved.InvokeAsync(saved);
        }
        finally
        {
            // Runs on success, failure or cancellation alike, so the button's loading state always
            // clears.
            isSaving = false;
        }
    }

    /// <summary>
    /// Uses the first reading whose Location matches the code. Whether a location is watched comes
    /// from the saved Project.Locations, not from picked. A newly checked but unsaved location with
    /// no reading therefore gets no description, and null is returned for any unwatched location
    /// without a reading.
    /// </summary>
    string? ReadingText(NetworkLocation location)
    {
        var reading = Readings.FirstOrDefault(reading => reading.Location == location.Code);
        var watched = Project.Locations.Contains(location.Code);

        if (reading is null)
        {
            return watched ? Localizer["MonitoringNoReadingInTheLastHour"] : null;
        }

        var ago = Ago(reading.At);

        // A null ResponseMs means the data center got no answer. A missing Colo is shown as an
        // empty string.
        return reading.ResponseMs is { } ms
            ? Localizer["MonitoringReadingFromDataCenter", FormatMs(ms), reading.Colo ?? "", ago]
            : Localizer["MonitoringNoAnswerFromDataCenter", reading.Colo ?? "", ago];
    }

    /// <summary>
    /// At 45 seconds this gives the just-now text. At 150 seconds TotalMinutes is 2.5, which the
    /// int cast truncates to 2. At two hours or more it shows only the local clock time in short
    /// "t" format, with no date.
    /// </summary>
    string Ago(DateTimeOffset at)
    {
        var elapsed = DateTimeOffset.UtcNow - at;

        return elapsed.TotalSeconds < 60
            ? (string)Localizer["MonitoringJustNow"]
            : elapsed.TotalSeconds < 3600
                ? (string)Localizer["MonitoringMinutesAgo", (int)elapsed.TotalMinutes]
                : TimeZoneService.ToLocalTime(at).ToString("t", CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// 850 stays in milliseconds. 2340 becomes 2.34, and N1 formats it as "2.3" in the current UI
    /// culture.
    /// </summary>
    string FormatMs(int ms) => ms < 1000
        ? (string)Localizer["AppHomeMs", ms]
        : (string)Localizer["AppHomeS", (ms / 1000.0).ToString("N1", CultureInfo.CurrentUICulture)];

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match elements between renders. The
    /// location loop reuses 42 to 48 on every row, and SetKey on the code lets rows be matched by
    /// location rather than by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "network");
        builder.AddAttribute(2, "aria-labelledby", "network-title");

        builder.OpenComponent<BitStack>(3);
        builder.AddComponentParameter(4, "Gap", "0.25rem");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<BitText>(6);
            header.AddComponentParameter(7, "Typography", (BitTypography?)BitTypography.Subtitle1);
            header.AddComponentParameter(8, "Element", "h3");
            header.AddComponentParameter(9, "Id", "network-title");
            header.AddComponentParameter(10, "ChildContent", (RenderFragment)(title => title.AddContent(11, (string)Localizer["MonitoringWhereYourAppIsCheckedFrom"])));
            header.CloseComponent();

            header.OpenComponent<BitText>(12);
            header.AddComponentParameter(13, "Typography", (BitTypography?)BitTypography.Body2);
            header.AddComponentParameter(14, "Color", (BitColor?)BitColor.SecondaryForeground);
            header.AddComponentParameter(15, "ChildContent", (RenderFragment)(about => about.AddContent(16, (string)Localizer["MonitoringNetworkAbout"])));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BitCard>(17);
        builder.AddComponentParameter(18, "FullWidth", true);
        builder.AddComponentParameter(19, "NoShadow", true);
        builder.AddComponentParameter(20, "NoPadding", true);
        builder.AddComponentParameter(21, "Outlined", true);
        builder.AddComponentParameter(22, "Border", (BitColorKind?)BitColorKind.Secondary);
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(card =>
        {
            // A fixed row that is always checked and read-only. Its value is not part of picked
            // and is never sent on save.
            card.OpenElement(24, "div");
            card.AddAttribute(25, "class", "location");
            card.OpenComponent<BitCheckbox>(26);
            card.AddComponentParameter(27, "Value", true);
            card.AddComponentParameter(28, "ReadOnly", true);
            card.AddComponentParameter(29, "Label", (string)Localizer["MonitoringLocationGermany"]);
            card.AddComponentParameter(30, "Description", (string)Localizer["MonitoringGermanyAbout"]);
            card.CloseComponent();
            card.CloseElement();

            card.OpenElement(31, "div");
            card.AddAttribute(32, "class", "network-head");
            card.OpenComponent<BitIcon>(33);
            card.AddComponentParameter(34, "IconName", "Globe");
            card.AddComponentParameter(35, "Size", (BitSize?)BitSize.Small);
            card.AddComponentParameter(36, "Color", (BitColor?)BitColor.Primary);
            card.CloseComponent();
            card.OpenComponent<BitText>(37);
            card.AddComponentParameter(38, "Typography", (BitTypography?)BitTypography.Caption1);
            card.AddComponentParameter(39, "Weight", (BitFontWeight?)BitFontWeight.SemiBold);
            card.AddComponentParameter(40, "ChildContent", (RenderFragment)(head => head.AddContent(41, (string)Localizer["MonitoringOnTheNetwork"])));
            card.CloseComponent();
            card.CloseElement();

            // Each iteration has its own location variable, so every row's callback edits the code
            // of its own location.
            foreach (var location in NetworkLocations.All)
            {
                card.OpenElement(42, "div");
                card.AddAttribute(43, "class", "location");
                card.SetKey(location.Code);
                card.OpenComponent<BitCheckbox>(44);
                card.AddComponentParameter(45, "Value", picked.Contains(location.Code));
                card.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<bool>(this, WrapHandled<bool>(isPicked => Pick(location, isPicked))));
                card.AddComponentParameter(47, "Label", (string)Localizer[location.NameKey]);
                // A null description from ReadingText leaves the row without a reading line.
                card.AddComponentParameter(48, "Description", ReadingText(location));
                card.CloseComponent();
                card.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "network-actions");

        builder.OpenComponent<BitButton>(51);
        builder.AddComponentParameter(52, "IconName", "Save");
        builder.AddComponentParameter(53, "Loading", isSaving);
        // Also stays enabled after a save until the parent passes in a Project whose Locations
        // match the new set.
        builder.AddComponentParameter(54, "Disabled", !IsChanged);
        builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(Save)));
        builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(button => button.AddContent(57, (string)Localizer["MonitoringSaveLocations"])));
        builder.CloseComponent();

        builder.OpenComponent<BitText>(58);
        builder.AddComponentParameter(59, "Typography", (BitTypography?)BitTypography.Caption1);
        builder.AddComponentParameter(60, "Color", (BitColor?)BitColor.SecondaryForeground);
        builder.AddComponentParameter(61, "ChildContent", (RenderFragment)(help => help.AddContent(62, (string)Localizer["MonitoringLocationHelp"])));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }
}
