/*
 * Renders the page for one monitored project, picked by the route's Id, and shows one of several
 * tabbed sections chosen through the ?tab= query value. On first initialization Load fetches the
 * project details once through the injected controller, and the Refresh and Try again buttons call
 * it again. Load leaves three fields (isLoading, isLoadFailed, details) that BuildRenderTree reads
 * to choose one of four views: loading placeholders, a load error with retry, a not-found notice,
 * or the full header, banners and tabs. Child tabs report renames, saves and disconnects through
 * callbacks that write back into the shared details object, so the header and title show the
 * change on the next render.
 */
using System.Globalization;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

/// <summary>The project page—one project's health and settings. URLs accept any route culture.</summary>
[Route("/projects/{Id:guid}")]
[Route("{culture?}/projects/{Id:guid}")]
[Authorize(Policy = "TENANT_SELECTED")]
public partial class ProjectPage : AppPageBase
{
    /// <summary>
    /// Starts true so the very first render, before Load has finished, shows the loading
    /// placeholders rather than the not-found notice that a null details would otherwise produce.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set only when a load failed for a reason other than not-found and no earlier details exist.
    /// It separates the retry view from the not-found view, because details is null in both.
    /// </summary>
    private bool isLoadFailed;
    /// <summary>
    /// Stays null while loading, after a not-found answer, or after a failed first load. Child tabs
    /// get this same object and replace its Project after a save or disconnect.
    /// </summary>
    private ProjectDetailsDto? details;

    /// <summary>
    /// Tab keys, used as the ?tab= query value, as the BitPivotItem keys, and in the per-tab checks
    /// that decide whether a tab's content is built.
    /// </summary>
    private const string OverviewTab = "overview";
    private const string HistoryTab = "history";
    private const string IncidentsTab = "incidents";
    private const string PerformanceTab = "performance";
    private const string ScansTab = "scans";
    private const string SlaTab = "sla";
    private const string LocationsTab = "locations";
    private const string AlertsTab = "alerts";
    private const string StatusTab = "status";
    private const string SettingsTab = "settings";
    /// <summary>
    /// Used only to check whether a ?tab= value is known, so its order does not set the pivot
    /// order. A new tab needs a constant, an entry here and a pivot item. Without the entry, a link
    /// to it falls back to the overview.
    /// </summary>
    private static readonly string[] tabs = [OverviewTab, HistoryTab, IncidentsTab, PerformanceTab, ScansTab, SlaTab, LocationsTab, StatusTab, AlertsTab, SettingsTab];

    /// <summary>
    /// Added with no value to every element this page opens itself, never to the Bit components, so
    /// style rules keyed on this attribute reach only the page's own markup.
    /// </summary>
    private const string CssScope = "b-wfzw9cafoe";

    /// <summary>
    /// The only data source the page calls itself. Load uses it to fetch the whole
    /// ProjectDetailsDto in one request.
    /// </summary>
    [AutoInject] private IProjectsController projectsController = default!;

    /// <summary>The project.</summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>The section to open—a <see cref="OverviewTab"/> or a <see cref="SettingsTab"/> link can point here.</summary>
    [SupplyParameterFromQuery(Name = "tab")]
    [Parameter]
    public string? Tab { get; set; }

    /// <summary>
    /// Falls back to the overview for a missing, empty or unknown value. The check is
    /// case-sensitive, so ?tab=Settings opens the overview while ?tab=settings opens the settings
    /// tab.
    /// </summary>
    private string SelectedTab => tabs.Contains(Tab) ? Tab! : OverviewTab;

    /// <summary>
    /// Shows the tab and keeps it in the address (?tab=), replacing the history entry.
    /// </summary>
    private void OpenTab(string key)
    {
        // Set before navigating so the next render already shows the new tab and does not wait for
        // the query parameter to come back through parameter binding.
        Tab = key;
        // GetUriWithQueryParameter swaps only the tab value and keeps the rest of the address.
        // Replacing the history entry means Back leaves the page instead of stepping back through
        // each tab that was opened.
        NavigationManager.NavigateTo(NavigationManager.GetUriWithQueryParameter("tab", key), replace: true);
    }

    /// <summary>
    /// Called by the settings tab after a rename. It edits the loaded project in place, so the page
    /// title and the header heading, which both read Project.Name, pick up the new name on the next
    /// render.
    /// </summary>
    private void Renamed(string name)
    {
        // With nothing loaded there is nothing to rename, and the callback does nothing.
        if (details?.Project is not null)
        {
            details.Project.Name = name;
        }
    }


    /// <summary>
    /// In a right-to-left UI culture the arrow is mirrored: the Forward icon points toward the
    /// start of the line, which is the way back to the list there.
    /// </summary>
    private static string BackIcon => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? BitIconName.Forward : BitIconName.Back;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        // Runs once per page instance. After that, only the Refresh and Try again buttons call
        // Load again.
        await Load();
    }

    private async Task Load()
    {
        // The full view is replaced by placeholders until the request ends, because
        // BuildRenderTree checks isLoading before anything else.
        isLoading = true;

        try
        {
            details = await projectsController.GetProject(Id, CurrentCancellationToken);
            // Any success clears an earlier failure, so the retry view does not stick after Try
            // again works.
            isLoadFailed = false;
        }
        catch (ResourceNotFoundException)
        {
            // A not-found answer clears any earlier details, even ones already shown, so the page
            // switches to the removed-project notice. It is not counted as a failure, which keeps
            // the retry view out.
            details = null;
            isLoadFailed = false;
        }
        catch (Exception exp) when (exp is not OperationCanceledException)
        {
            // A failed reload over shown details keeps them on screen instead of the error line.
            isLoadFailed = details is null;

            // Cancellation is left out of the filter above, so it passes up uncaught, yet the
            // finally block below still clears the loading flag.
            ExceptionHandler.Handle(exp);
        }
        finally
        {
            // Runs after every outcome, including a rethrown cancellation, so the page never stays
            // stuck on the placeholders.
            isLoading = false;
        }
    }

    /// <summary>
    /// Returns the host and any port that is not the default for the scheme. For example, an https
    /// address on port 8443 with a path gives host:8443, while port 443 gives the host alone. A
    /// value that is not an absolute URI, such as a bare host name, comes back unchanged.
    /// </summary>
    private static string Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Authority : url ?? "";

    /// <summary>
    /// Turns each region code into its localized name and joins the names with the localized
    /// separator. An empty array gives an empty string, but the header calls this only when at
    /// least one region exists.
    /// </summary>
    private string RegionsText(string[] regions)
        => string.Join(Localizer[nameof(AppStrings.MonitoringPartsSeparator)], regions.Select(region => MonitoringWords.Region(Localizer, region)));

    /// <summary>
    /// Sequence numbers are fixed literals that rise through the method so the renderer can match
    /// elements between renders. Gaps are harmless. New nodes need unused numbers that keep that
    /// order, and a node must never reuse another node's number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While loading, after a failure or when the project is gone, the title falls back to a
        // generic localized label, so both the window title and the page heading always have text.
        var title = details?.Project?.Name ?? (string)Localizer[nameof(AppStrings.MonitoringProject)];

        builder.OpenComponent<AppPageData>(0);
        // The same text is passed as both the visible title and the document title.
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "PageTitle", title);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "project-page");
        builder.AddAttribute(6, CssScope);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "back");
        builder.AddAttribute(9, CssScope);
        // The back link is drawn in every state, including loading and error, so the user can
        // always return to the project list.
        builder.OpenComponent<BitButton>(10);
        builder.AddComponentParameter(11, "Variant", BitVariant.Text);
        builder.AddComponentParameter(12, "Size", BitSize.Small);
        builder.AddComponentParameter(13, "IconName", BackIcon);
        builder.AddComponentParameter(14, "Href", "/projects");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(content => content.AddContent(16, (string)Localizer[nameof(AppStrings.MonitoringProjects)])));
        builder.CloseComponent();
        builder.CloseElement();

        // The four views are checked in this order: loading first, then a failure with nothing to
        // show, then a missing project, then the full page. A failed reload after a good load
        // skips the second branch because details is still set.
        if (isLoading)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "loading");
            // Marks the placeholder region as busy for assistive technology while the request is
            // running.
            builder.AddAttribute(19, "aria-busy", "true");
            builder.AddAttribute(20, CssScope);
            builder.OpenComponent<BitShimmer>(21);
            builder.AddComponentParameter(22, "Height", "5rem");
            builder.AddComponentParameter(23, "Radius", "0.75rem");
            // Only the first placeholder carries a label, so the loading message is announced
            // once, not once per placeholder.
            builder.AddComponentParameter(24, "Label", (string)Localizer[nameof(AppStrings.MonitoringLoadingTheProject)]);
            builder.CloseComponent();
            builder.OpenComponent<BitShimmer>(26);
            builder.AddComponentParameter(27, "Height", "14rem");
            builder.AddComponentParameter(28, "Radius", "0.75rem");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (details?.Project is null && isLoadFailed)
        {
            builder.OpenComponent<BitStack>(29);
            builder.AddComponentParameter(30, "HorizontalAlign", BitAlignment.Center);
            builder.AddComponentParameter(31, "Gap", "0.75rem");
            builder.AddComponentParameter(32, "Padding", "3rem 1rem");
            // Marks the error block as an alert so screen readers announce it as soon as it
            // appears.
            builder.AddComponentParameter(33, "role", "alert");
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<BitIcon>(35);
                stack.AddComponentParameter(36, "IconName", BitIconName.StatusErrorFull);
                stack.AddComponentParameter(37, "Size", BitSize.Large);
                stack.AddComponentParameter(38, "Color", BitColor.SecondaryForeground);
                stack.CloseComponent();

                stack.OpenComponent<BitText>(40);
                stack.AddComponentParameter(41, "Typography", BitTypography.H5);
                stack.AddComponentParameter(42, "Element", "h2");
                stack.AddAttribute(43, "ChildContent", (RenderFragment)(text => text.AddContent(44, (string)Localizer[nameof(AppStrings.MonitoringProjectDidNotLoad)])));
                stack.CloseComponent();

                stack.OpenComponent<BitText>(46);
                stack.AddComponentParameter(47, "Typography", BitTypography.Body1);
                stack.AddComponentParameter(48, "Foreground", BitColorKind.Secondary);
                stack.AddAttribute(49, "ChildContent", (RenderFragment)(text => text.AddContent(50, (string)Localizer[nameof(AppStrings.MonitoringProjectDidNotLoadHelp)])));
                stack.CloseComponent();

                stack.OpenComponent<BitButton>(52);
                stack.AddComponentParameter(53, "IconName", BitIconName.Refresh);
                // Try again re-runs the same Load as the first visit. isLoading turns true, so the
                // placeholders replace this block until the new result arrives.
                stack.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(Load)));
                stack.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, (string)Localizer[nameof(AppStrings.TryAgain)])));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            var project = details?.Project;
            // Reached when the load finished with a not-found answer, or when details came back
            // without a project. Both show the removed-project notice with a link back to the
            // list.
            if (project is null)
            {
                builder.OpenComponent<BitStack>(57);
                builder.AddComponentParameter(58, "HorizontalAlign", BitAlignment.Center);
                builder.AddComponentParameter(59, "Gap", "0.75rem");
                builder.AddComponentParameter(60, "Padding", "3rem 1rem");
                builder.AddAttribute(61, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<BitIcon>(62);
                    stack.AddComponentParameter(63, "IconName", BitIconName.Unknown);
                    stack.AddComponentParameter(64, "Size", BitSize.Large);
                    stack.AddComponentParameter(65, "Color", BitColor.SecondaryForeground);
                    stack.CloseComponent();

                    stack.OpenComponent<BitText>(67);
                    stack.AddComponentParameter(68, "Typography", BitTypography.H5);
                    stack.AddComponentParameter(69, "Element", "h2");
                    stack.AddAttribute(70, "ChildContent", (RenderFragment)(text => text.AddContent(71, (string)Localizer[nameof(AppStrings.MonitoringProjectNotHereAnymore)])));
                    stack.CloseComponent();

                    stack.OpenComponent<BitText>(73);
                    stack.AddComponentParameter(74, "Typography", BitTypography.Body1);
                    stack.AddComponentParameter(75, "Foreground", BitColorKind.Secondary);
                    stack.AddAttribute(76, "ChildContent", (RenderFragment)(text => text.AddContent(77, (string)Localizer[nameof(AppStrings.MonitoringProjectMayHaveBeenRemoved)])));
                    stack.CloseComponent();

                    stack.OpenComponent<BitButton>(79);
                    // Goes to the same list address as the back link at the top of the page.
                    stack.AddComponentParameter(80, "Href", "/projects");
                    stack.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, (string)Localizer[nameof(AppStrings.MonitoringBackToProjects)])));
                    stack.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(83, "header");
                builder.AddAttribute(84, "class", "project-head");
                builder.AddAttribute(85, CssScope);

                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "head-text");
                builder.AddAttribute(88, CssScope);
                builder.OpenComponent<BitText>(89);
                builder.AddComponentParameter(90, "Typography", BitTypography.H5);
                builder.AddComponentParameter(91, "Element", "h2");
                // Read from the project object when the content is rendered, so a rename applied
                // through Renamed shows up here without reloading.
                builder.AddAttribute(92, "ChildContent", (RenderFragment)(text => text.AddContent(93, project.Name)));
                builder.CloseComponent();

                builder.OpenComponent<BitText>(95);
                builder.AddComponentParameter(96, "Typography", BitTypography.Caption1);
                builder.AddComponentParameter(97, "Foreground", BitColorKind.Secondary);
                builder.AddComponentParameter(98, "Class", "head-meta");
                builder.AddAttribute(99, "ChildContent", (RenderFragment)(meta =>
                {
                    meta.OpenElement(100, "span");
                    // The ltr class goes on host names, which always read left to right, even
                    // inside right-to-left text.
                    meta.AddAttribute(101, "class", "ltr");
                    meta.AddAttribute(102, CssScope);
                    meta.AddContent(103, Host(project.Address));
                    meta.CloseElement();

                    // The server address is shown only when it is set and differs from the public
                    // address by exact string comparison. Values that differ only in letter case
                    // or a trailing slash still show both.
                    if (project.ServerAddress is not null && project.ServerAddress != project.Address)
                    {
                        meta.OpenElement(104, "span");
                        meta.AddAttribute(105, CssScope);
                        meta.AddMarkupContent(106, "· ");
                        meta.AddContent(107, (string)Localizer[nameof(AppStrings.MonitoringServerLabel)]);
                        meta.AddContent(108, " ");
                        meta.OpenElement(109, "span");
                        meta.AddAttribute(110, "class", "ltr");
                        meta.AddAttribute(111, CssScope);
                        meta.AddContent(112, Host(project.ServerAddress));
                        meta.CloseElement();
                        meta.CloseElement();
                    }

                    // Each meta item after the first begins with a middle-dot separator, so
                    // missing items leave no double separators behind.
                    if (details!.Regions.Length != 0)
                    {
                        meta.OpenElement(113, "span");
                        meta.AddAttribute(114, CssScope);
                        meta.AddMarkupContent(115, "· ");
                        // The localized format string gets the joined region names as its
                        // argument.
                        meta.AddContent(116, (string)Localizer[nameof(AppStrings.MonitoringFromRegions), RegionsText(details.Regions)]);
                        meta.CloseElement();
                    }

                    if (project.LastCheckedAt is { } checkedAt)
                    {
                        meta.OpenElement(117, "span");
                        meta.AddAttribute(118, CssScope);
                        meta.AddMarkupContent(119, "· ");
                        // Converted to the user's time zone and printed as a short time with no
                        // date, in the UI culture.
                        meta.AddContent(120, (string)Localizer[nameof(AppStrings.MonitoringCheckedAtTime), TimeZoneService.ToLocalTime(checkedAt).ToString("t", CultureInfo.CurrentUICulture)]);
                        meta.CloseElement();
                    }

                    if (details.LastDeployedAt is { } deployedAt)
                    {
                        meta.OpenElement(121, "span");
                        meta.AddAttribute(122, CssScope);
                        meta.AddMarkupContent(123, "· ");
                        // The deploy time uses the general short date and time pattern, since a
                        // deploy may be days old, unlike the last check.
                        meta.AddContent(124, (string)Localizer[nameof(AppStrings.MonitoringDeployedAt), TimeZoneService.ToLocalTime(deployedAt).ToString("g", CultureInfo.CurrentUICulture)]);
                        meta.CloseElement();
                    }
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "head-actions");
                builder.AddAttribute(128, CssScope);
                builder.OpenComponent<BitButton>(129);
                builder.AddComponentParameter(130, "Variant", BitVariant.Outline);
                builder.AddComponentParameter(131, "IconName", BitIconName.Refresh);
                // Tied to the same flag that picks the placeholder view.
                builder.AddComponentParameter(132, "Loading", isLoading);
                // Refresh keeps any details already shown if it fails. A not-found answer, though,
                // swaps the page to the removed-project notice.
                builder.AddComponentParameter(133, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(Load)));
                builder.AddAttribute(134, "ChildContent", (RenderFragment)(text => text.AddContent(135, (string)Localizer[nameof(AppStrings.Refresh)])));
                builder.CloseComponent();

                builder.OpenComponent<BitButton>(137);
                builder.AddComponentParameter(138, "Variant", BitVariant.Outline);
                builder.AddComponentParameter(139, "IconName", BitIconName.OpenInNewWindow);
                // Links to the full stored address, not the shortened host shown in the header,
                // and opens it in a new browser tab.
                builder.AddComponentParameter(140, "Href", project.Address);
                builder.AddComponentParameter(141, "Target", "_blank");
                builder.AddAttribute(142, "ChildContent", (RenderFragment)(text => text.AddContent(143, (string)Localizer[nameof(AppStrings.MonitoringOpenTheApp)])));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();

                // The incident text is the banner title. Its colour is Error when the project is
                // Down and Warning for any other health state.
                if (project.OngoingIncident is { } incident)
                {
                    builder.OpenComponent<BitMessage>(144);
                    builder.AddComponentParameter(145, "Color", project.Health == ProjectHealth.Down ? BitColor.Error : BitColor.Warning);
                    builder.AddComponentParameter(146, "Variant", BitVariant.Fill);
                    builder.AddComponentParameter(147, "AutoMultiline", true);
                    builder.AddComponentParameter(148, "Title", incident);
                    // Shows when the incident started, converted to the user's time zone and
                    // printed as a short time.
                    builder.AddAttribute(149, "ChildContent", (RenderFragment)(text => text.AddContent(150, (string)Localizer[nameof(AppStrings.MonitoringOngoingSince), TimeZoneService.ToLocalTime(project.OngoingIncidentSince!.Value).ToString("t", CultureInfo.CurrentUICulture)])));
                    builder.AddAttribute(151, "Actions", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<BitButton>(152);
                        actions.AddComponentParameter(153, "Size", BitSize.Small);
                        actions.AddComponentParameter(154, "Variant", BitVariant.Fill);
                        actions.AddComponentParameter(155, "Color", BitColor.PrimaryBackground);
                        actions.AddComponentParameter(156, "NoWrap", true);
                        // Switches to the incidents tab through OpenTab, so the address is updated
                        // just as it is for a click on the tab header.
                        actions.AddComponentParameter(157, "OnClick", EventCallback.Factory.Create<bool>(this, () => OpenTab(IncidentsTab)));
                        actions.AddAttribute(158, "ChildContent", (RenderFragment)(text => text.AddContent(159, (string)Localizer[nameof(AppStrings.MonitoringOpenTheIncident)])));
                        actions.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                // At most one connection banner is shown. Failing wins over Disconnected, and the
                // cache warning appears only when neither applies.
                if (project.ConnectionStatus == ProjectConnectionStatus.Failing)
                {
                    builder.OpenComponent<BitMessage>(160);
                    builder.AddComponentParameter(161, "Color", BitColor.SevereWarning);
                    builder.AddComponentParameter(162, "Variant", BitVariant.Outline);
                    builder.AddComponentParameter(163, "AutoMultiline", true);
                    builder.AddComponentParameter(164, "Title", (string)Localizer[nameof(AppStrings.MonitoringCannotReadHealth)]);
                    builder.AddAttribute(165, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenElement(166, "span");
                        // With dir=auto the browser takes the text direction from the problem text
                        // itself, so a left-to-right message reads correctly inside a
                        // right-to-left page.
                        content.AddAttribute(167, "dir", "auto");
                        content.AddAttribute(168, CssScope);
                        content.AddContent(169, project.ConnectionProblem);
                        content.CloseElement();
                    }));
                    builder.AddAttribute(170, "Actions", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<BitButton>(171);
                        actions.AddComponentParameter(172, "Size", BitSize.Small);
                        actions.AddComponentParameter(173, "IconName", BitIconName.PlugConnected);
                        // The reconnect link is built from the project by a shared helper. The
                        // disconnected banner below uses the same helper.
                        actions.AddComponentParameter(174, "Href", ProjectChecks.ReconnectHref(project));
                        actions.AddAttribute(175, "ChildContent", (RenderFragment)(text => text.AddContent(176, (string)Localizer[nameof(AppStrings.MonitoringReconnect)])));
                        actions.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else if (project.ConnectionStatus == ProjectConnectionStatus.Disconnected)
                {
                    builder.OpenComponent<BitMessage>(177);
                    builder.AddComponentParameter(178, "Color", BitColor.Info);
                    builder.AddComponentParameter(179, "Variant", BitVariant.Outline);
                    builder.AddComponentParameter(180, "AutoMultiline", true);
                    builder.AddComponentParameter(181, "Title", (string)Localizer[nameof(AppStrings.MonitoringDisconnected)]);
                    builder.AddAttribute(182, "ChildContent", (RenderFragment)(text => text.AddContent(183, (string)Localizer[nameof(AppStrings.MonitoringDisconnectedNotice)])));
                    builder.AddAttribute(184, "Actions", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<BitButton>(185);
                        actions.AddComponentParameter(186, "Size", BitSize.Small);
                        actions.AddComponentParameter(187, "IconName", BitIconName.PlugConnected);
                        actions.AddComponentParameter(188, "Href", ProjectChecks.ReconnectHref(project));
                        actions.AddAttribute(189, "ChildContent", (RenderFragment)(text => text.AddContent(190, (string)Localizer[nameof(AppStrings.MonitoringReconnect)])));
                        actions.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else if (project.HasCacheWarning)
                {
                    builder.OpenComponent<BitMessage>(191);
                    builder.AddComponentParameter(192, "Color", BitColor.Warning);
                    builder.AddComponentParameter(193, "Variant", BitVariant.Outline);
                    builder.AddComponentParameter(194, "AutoMultiline", true);
                    builder.AddComponentParameter(195, "Title", (string)Localizer[nameof(AppStrings.MonitoringCacheAnswersForHomePage)]);
                    builder.AddAttribute(196, "ChildContent", (RenderFragment)(text => text.AddContent(197, (string)Localizer[nameof(AppStrings.MonitoringCacheAnswersForHomePageHelp)])));
                    builder.CloseComponent();
                }

                builder.OpenComponent<BitPivot>(198);
                // The pivot shows the tab from the address, or the overview for an unknown value.
                builder.AddComponentParameter(199, "SelectedKey", SelectedTab);
                // Changing tabs in the pivot goes through OpenTab, which keeps ?tab= in step with
                // the pivot.
                builder.AddComponentParameter(200, "SelectedKeyChanged", EventCallback.Factory.Create<string>(this, (string key) => OpenTab(key)));
                builder.AddComponentParameter(201, "OverflowBehavior", BitPivotOverflowBehavior.Scroll);
                builder.AddComponentParameter(202, "Class", "tabs");
                builder.AddAttribute(203, "ChildContent", (RenderFragment)(pivot =>
                {
                    pivot.OpenComponent<BitPivotItem>(204);
                    pivot.AddComponentParameter(205, "Key", OverviewTab);
                    pivot.AddComponentParameter(206, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringOverview)]);
                    pivot.AddComponentParameter(207, "IconName", BitIconName.Health);
                    pivot.AddAttribute(208, "ChildContent", (RenderFragment)(tab =>
                    {
                        // Unlike most tabs, the overview content is built on every render,
                        // whichever tab is selected. It gets the whole details object.
                        tab.OpenComponent<ProjectOverview>(209);
                        tab.AddComponentParameter(210, "Details", details);
                        tab.CloseComponent();
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(212);
                    pivot.AddComponentParameter(213, "Key", HistoryTab);
                    pivot.AddComponentParameter(214, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringHistory)]);
                    pivot.AddComponentParameter(215, "IconName", BitIconName.History);
                    pivot.AddAttribute(216, "ChildContent", (RenderFragment)(tab =>
                    {
                        // This tab and most of the others build their content only while selected.
                        // Their component is created when the tab opens and removed from the
                        // render tree when another tab is chosen.
                        if (SelectedTab == HistoryTab)
                        {
                            tab.OpenComponent<ProjectHistory>(217);
                            tab.AddComponentParameter(218, "Project", project);
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(220);
                    pivot.AddComponentParameter(221, "Key", IncidentsTab);
                    pivot.AddComponentParameter(222, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringIncidents)]);
                    pivot.AddComponentParameter(223, "IconName", BitIconName.WarningSolid);
                    pivot.AddAttribute(224, "ChildContent", (RenderFragment)(tab =>
                    {
                        if (SelectedTab == IncidentsTab)
                        {
                            tab.OpenComponent<ProjectIncidents>(225);
                            // Incidents, scans, SLA, status page and alerts get only the project
                            // id, not the loaded details.
                            tab.AddComponentParameter(226, "ProjectId", project.Id);
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(228);
                    pivot.AddComponentParameter(229, "Key", PerformanceTab);
                    pivot.AddComponentParameter(230, "HeaderText", (string)Localizer[nameof(AppStrings.AppHomePerformance)]);
                    pivot.AddComponentParameter(231, "IconName", BitIconName.SpeedHigh);
                    pivot.AddAttribute(232, "ChildContent", (RenderFragment)(tab =>
                    {
                        if (SelectedTab == PerformanceTab)
                        {
                            tab.OpenComponent<ProjectPerformance>(233);
                            tab.AddComponentParameter(234, "Project", project);
                            // Performance is the only tab that gets the checks and regions lists
                            // from the loaded details.
                            tab.AddComponentParameter(235, "Checks", details!.Checks);
                            tab.AddComponentParameter(236, "Regions", details.Regions);
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(238);
                    pivot.AddComponentParameter(239, "Key", ScansTab);
                    pivot.AddComponentParameter(240, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringScans)]);
                    pivot.AddComponentParameter(241, "IconName", BitIconName.SiteScan);
                    pivot.AddAttribute(242, "ChildContent", (RenderFragment)(tab =>
                    {
                        if (SelectedTab == ScansTab)
                        {
                            tab.OpenComponent<ProjectScans>(243);
                            tab.AddComponentParameter(244, "ProjectId", project.Id);
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(246);
                    pivot.AddComponentParameter(247, "Key", SlaTab);
                    pivot.AddComponentParameter(248, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringSla)]);
                    pivot.AddComponentParameter(249, "IconName", BitIconName.ReportDocument);
                    pivot.AddAttribute(250, "ChildContent", (RenderFragment)(tab =>
                    {
                        if (SelectedTab == SlaTab)
                        {
                            tab.OpenComponent<ProjectSla>(251);
                            tab.AddComponentParameter(252, "ProjectId", project.Id);
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(254);
                    pivot.AddComponentParameter(255, "Key", LocationsTab);
                    pivot.AddComponentParameter(256, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringLocations)]);
                    pivot.AddComponentParameter(257, "IconName", BitIconName.Globe);
                    pivot.AddAttribute(258, "ChildContent", (RenderFragment)(tab =>
                    {
                        // Like the overview, the locations content is built on every render,
                        // whichever tab is selected.
                        tab.OpenComponent<ProjectNetwork>(259);
                        tab.AddComponentParameter(260, "Project", project);
                        tab.AddComponentParameter(261, "Readings", details!.NetworkReadings);
                        // A save in the locations tab replaces the whole project object in
                        // details, so the header, banners and other tabs show the saved values on
                        // the next render.
                        tab.AddComponentParameter(262, "OnSaved", EventCallback.Factory.Create<ProjectDto>(this, WrapHandled<ProjectDto>(saved => details.Project = saved)));
                        tab.CloseComponent();
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(264);
                    pivot.AddComponentParameter(265, "Key", StatusTab);
                    pivot.AddComponentParameter(266, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringStatusPage)]);
                    pivot.AddComponentParameter(267, "IconName", BitIconName.Megaphone);
                    pivot.AddAttribute(268, "ChildContent", (RenderFragment)(tab =>
                    {
                        if (SelectedTab == StatusTab)
                        {
                            tab.OpenComponent<ProjectStatusPage>(269);
                            tab.AddComponentParameter(270, "ProjectId", project.Id);
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(272);
                    pivot.AddComponentParameter(273, "Key", AlertsTab);
                    pivot.AddComponentParameter(274, "HeaderText", (string)Localizer[nameof(AppStrings.MonitoringAlerts)]);
                    pivot.AddComponentParameter(275, "IconName", BitIconName.Ringer);
                    pivot.AddAttribute(276, "ChildContent", (RenderFragment)(tab =>
                    {
                        if (SelectedTab == AlertsTab)
                        {
                            tab.OpenComponent<ProjectAlerts>(277);
                            tab.AddComponentParameter(278, "ProjectId", project.Id);
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();

                    pivot.OpenComponent<BitPivotItem>(280);
                    pivot.AddComponentParameter(281, "Key", SettingsTab);
                    pivot.AddComponentParameter(282, "HeaderText", (string)Localizer[nameof(AppStrings.Settings)]);
                    pivot.AddComponentParameter(283, "IconName", BitIconName.Settings);
                    pivot.AddAttribute(284, "ChildContent", (RenderFragment)(tab =>
                    {
                        if (SelectedTab == SettingsTab)
                        {
                            tab.OpenComponent<ProjectSettings>(285);
                            // Settings gets the whole details object and reports changes back
                            // through the callbacks below.
                            tab.AddComponentParameter(286, "Details", details);
                            // A rename changes only the name, through Renamed.
                            tab.AddComponentParameter(287, "OnRenamed", EventCallback.Factory.Create<string>(this, WrapHandled<string>(Renamed)));
                            // A disconnect hands back the updated project. Replacing it in details
                            // lets the header switch to the disconnected banner, because that
                            // banner reads ConnectionStatus from this object.
                            tab.AddComponentParameter(288, "OnDisconnected", EventCallback.Factory.Create<ProjectDto>(this, WrapHandled<ProjectDto>(saved => details!.Project = saved)));
                            // Lets the settings tab switch to another tab. OpenTab updates the
                            // address in the same way as a click on a tab header.
                            tab.AddComponentParameter(289, "OnOpenTab", EventCallback.Factory.Create<string>(this, WrapHandled<string>(OpenTab)));
                            tab.CloseComponent();
                        }
                    }));
                    pivot.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        // Closes the outer page container opened before the state branches, so every view sits
        // inside it.
        builder.CloseElement();
    }
}
