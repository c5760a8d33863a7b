/*
 * Shows a signed-in user the monitoring projects of their current team, a team-creation form when
 * the session has no tenant, or a sign-in pitch for anonymous visitors. OnInitAsync sets the flags
 * and loads the project list once. BuildRenderTree, written by hand with RenderTreeBuilder, then
 * picks one branch from those flags. The filter fields onlyAttention and search are changed only
 * by the filter tags, the search box and ShowAll. Visible applies them again on every render, so
 * changing them is enough to refilter the grid.
 */
#pragma warning disable BL0007

using System.Linq.Expressions;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Common;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

[Route("/projects")]
[Route("{culture?}/projects")]
public partial class ProjectsPage : AppPageBase
{
    [AutoInject] private IProjectsController projectsController = default!;
    [AutoInject] private ITenantController tenantController = default!;

    /// <summary>
    /// The search box appears only when the list has more than this many projects, which means from
    /// 7 up. Filters also appear for smaller lists when a project needs attention.
    /// </summary>
    private const int SearchFrom = 6;
    /// <summary>
    /// Added as a valueless attribute to every element this page writes itself, including the raw
    /// step-number markup in BuildFirstProject. All uses must carry the same value, because styles
    /// matched through it would miss any element that differs.
    /// </summary>
    private const string CssScope = "b-4lpby0pff4";

    /// <summary>
    /// Starts true so the shimmer placeholders show until OnInitAsync finishes. It stays true for
    /// anonymous users, but only the Authorized branch reads it.
    /// </summary>
    private bool isLoading = true;
    private bool hasTeam;
    private bool isCreatingTeam;
    private bool onlyAttention;
    private string? search;

    private string? teamName;
    /// <summary>
    /// Starts empty, so Count and the filters are safe before loading. It stays empty when the
    /// session has no team.
    /// </summary>
    private List<ProjectDto> projects = [];

    /// <summary>
    /// Builds the culture-prefixed sign-in path with an escaped return address. For example,
    /// "/projects" becomes "%2Fprojects" in the query string.
    /// </summary>
    private string SignInUrl => CultureInfoManager.GetCurrentCultureUrl("/sign-in")
        + "?return-url=" + Uri.EscapeDataString("/projects");

    /// <summary>
    /// Counts again on every read, and it is read several times per render. It is the "N of M"
    /// figure in the toolbar and the count on the attention tag.
    /// </summary>
    private int NeedsAttention => projects.Count(NeedsYou);
    /// <summary>
    /// A project needs attention when its health is Degraded or Down, or when its connection is
    /// Blocked. A project that is healthy but blocked still counts.
    /// </summary>
    private static bool NeedsYou(ProjectDto project) =>
        project.Health is ProjectHealth.Degraded or ProjectHealth.Down
        || project.ConnectionStatus is ProjectConnectionStatus.Blocked;

    /// <summary>
    /// Both filters must pass. The attention filter applies only when onlyAttention is set. A blank
    /// search matches everything. Otherwise the trimmed term must appear in the name
    /// (culture-aware, case-insensitive) or in the address (ordinal, case-insensitive). A null name
    /// or address counts as no match. For example, a search of "  api " is trimmed to "api" and
    /// matches a project named "My API".
    /// </summary>
    private IEnumerable<ProjectDto> Visible() => projects.Where(project =>
        (!onlyAttention || NeedsYou(project))
        && (string.IsNullOrWhiteSpace(search)
            || (project.Name?.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false)
            || (project.Address?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) ?? false)));

    /// <summary>
    /// Clears both filters. Because the search box is bound to search, setting it to null also
    /// empties the box on the next render.
    /// </summary>
    private void ShowAll()
    {
        onlyAttention = false;
        search = null;
    }

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        // Anonymous users return here before any data call. Their view is the pitch, which needs
        // no loaded data.
        var authState = await AuthStateTask;
        if (authState.User.Identity?.IsAuthenticated is not true) return;

        // Without a team (no tenant in the session) the team form is shown instead of asking for projects.
        hasTeam = authState.User.GetTenantId() is not null;
        // Projects are requested only when the session already has a tenant. Otherwise
        // BuildProjects shows the team form.
        if (hasTeam) projects = await projectsController.GetCurrentTenantProjects(CurrentCancellationToken);
        // Set only after the awaited load. If that call throws, the page keeps showing the loading
        // placeholders.
        isLoading = false;
    }

    /// <summary>
    /// Creates a tenant from the typed name, then tries to move the session to it. If the switch
    /// fails, the page stays on the team form.
    /// </summary>
    private async Task CreateTeam()
    {
        // Ignores repeated clicks while a request is running and ignores a blank name. The button
        // is also disabled in both cases, so this guards calls that reach the method anyway.
        if (isCreatingTeam || string.IsNullOrWhiteSpace(teamName)) return;

        // Also drives the button's Loading state, so the spinner shows for as long as the request
        // runs.
        isCreatingTeam = true;
        try
        {
            // The slug is generated from the name before it is trimmed. That is harmless, because
            // TeamSlug drops spaces anyway. The title keeps the name as typed, trimmed.
            var tenant = await tenantController.Create(new TenantDto
            {
                Name = TeamSlug(teamName),
                Title = teamName.Trim()
            }, CurrentCancellationToken);

            // Geçerli sekme yeni ekibin oturumuna geçer.
            if (await AuthManager.SwitchTenant(tenant.Id, CurrentCancellationToken))
            {
                // Published only when SwitchTenant reports success. Nothing in this page changes
                // hasTeam or reloads projects itself.
                PubSubService.Publish("SOFT_RESTART");
            }
        }
        finally
        {
            // Runs even when Create or SwitchTenant throws, so the button never stays stuck in its
            // loading state.
            isCreatingTeam = false;
        }
    }

    /// <summary>
    /// A short, address-safe team name from the display title: at most 40 lowercase
    /// ASCII letters and digits, with a unique suffix against title collisions. The
    /// title stays the display name.
    /// </summary>
    private static string TeamSlug(string title)
    {
        // Filters before taking, so the 40 counts kept characters only. Letters that lowercase to
        // non-ASCII are dropped. For example, "Café Team 2" becomes "cafteam2".
        var baseName = new string(title.ToLowerInvariant()
            .Where(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'))
            .Take(40)
            .ToArray());

        // Falls back to "team" when nothing survives the filter, as with a title of only non-Latin
        // letters. The suffix is the first 8 hex digits of a hyphen-free Guid, so the result is at
        // most 49 characters, for example "cafteam2-" followed by 8 hex digits.
        return (baseName.Length == 0 ? "team" : baseName)
            + "-" + Guid.NewGuid().ToString("N")[..8];
    }

    /// <summary>
    /// Looks up the localized text when the fragment renders, not when it is created. The sequence
    /// number belongs to the child fragment's own frames.
    /// </summary>
    private RenderFragment Text(int sequence, string key) =>
        content => content.AddContent(sequence, Localizer[key].Value);

    /// <summary>
    /// Sequence numbers are constants in source order, and each builder method has its own range.
    /// The ranges are 9–38 for the pitch, 40–47 for loading, 48–83 for the team form, 84–131 for
    /// the first-project view, 132–145 for the toolbar, 146–178 for the filters, 179–198 for
    /// no-match, and 199–203 for the grid. Keeping them distinct lets the diff tell the branches
    /// apart when BuildProjects switches between them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppPageData>(0);
        builder.AddComponentParameter(1, "Title", Localizer["MonitoringProjects"].Value);
        builder.AddComponentParameter(2, "PageTitle", Localizer["MonitoringYourProjects"].Value);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "projects-page");
        builder.AddAttribute(6, CssScope);
        builder.OpenComponent<AuthorizeView>(7);
        // Both fragments ignore the authentication state they receive and render from this page's
        // fields. Sequence 39 follows the range used inside BuildPitch.
        builder.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => BuildPitch));
        builder.AddAttribute(39, "Authorized", (RenderFragment<AuthenticationState>)(_ => BuildProjects));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildPitch(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "section");
        builder.AddAttribute(10, "class", "pitch");
        builder.AddAttribute(11, "aria-labelledby", "pitch-title");
        builder.AddAttribute(12, CssScope);

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "pitch-mark");
        builder.AddAttribute(15, "aria-hidden", "true");
        builder.AddAttribute(16, CssScope);
        builder.OpenComponent<BitIcon>(17);
        builder.AddComponentParameter(18, "IconName", "Health");
        builder.AddComponentParameter(19, "Size", BitSize.Large);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        builder.OpenComponent<BitText>(21);
        builder.AddComponentParameter(22, "Typography", BitTypography.H5);
        builder.AddComponentParameter(23, "Element", "h2");
        builder.AddComponentParameter(24, "Id", "pitch-title");
        builder.AddAttribute(25, "ChildContent", Text(26, "MonitoringPitchTitle"));
        builder.CloseComponent();
        builder.AddMarkupContent(27, "\n");

        builder.OpenComponent<BitText>(28);
        builder.AddComponentParameter(29, "Typography", BitTypography.Body1);
        builder.AddComponentParameter(30, "Foreground", BitColorKind.Secondary);
        builder.AddAttribute(31, "ChildContent", Text(32, "MonitoringPitchText"));
        builder.CloseComponent();
        builder.AddMarkupContent(33, "\n");

        // A plain link to the sign-in page, which returns to this page afterwards through
        // SignInUrl.
        builder.OpenComponent<BitButton>(34);
        builder.AddComponentParameter(35, "Href", SignInUrl);
        builder.AddComponentParameter(36, "IconName", "Signin");
        builder.AddAttribute(37, "ChildContent", Text(38, "SignIn"));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildProjects(RenderTreeBuilder builder)
    {
        // The checks run in a fixed order: loading, then no team, then no projects. That order
        // matters, because a user without a team also has an empty project list and must see the
        // team form, not the add-first-project view.
        if (isLoading)
        {
            BuildLoading(builder);
            return;
        }

        if (!hasTeam)
        {
            BuildTeamForm(builder);
            return;
        }

        if (projects.Count == 0)
        {
            BuildFirstProject(builder);
            return;
        }

        // Filtered once per render, before the toolbar is written. The toolbar counts still use
        // the full list, not the filtered one.
        var visible = Visible().ToArray();

        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "toolbar");
        builder.AddAttribute(134, CssScope);
        builder.OpenComponent<BitText>(135);
        builder.AddComponentParameter(136, "Typography", BitTypography.Body2);
        builder.AddComponentParameter(137, "Foreground", BitColorKind.Secondary);
        // Picks between two messages. With 2 of 5 projects needing attention, the second message
        // gets 2 and 5. With none, the first message gets only the total, 5.
        builder.AddAttribute(138, "ChildContent", (RenderFragment)(content => content.AddContent(139,
            (NeedsAttention == 0
                ? Localizer["MonitoringAllProjectsFine", projects.Count]
                : Localizer["MonitoringProjectsNeedYou", NeedsAttention, projects.Count]).Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(140, "\n");
        builder.OpenComponent<BitButton>(141);
        builder.AddComponentParameter(142, "Href", "/projects/add");
        builder.AddComponentParameter(143, "IconName", "Add");
        builder.AddAttribute(144, "ChildContent", Text(145, "MonitoringAddAProject"));
        builder.CloseComponent();
        builder.CloseElement();

        // For example, 7 healthy projects show the filters with the attention tag disabled plus
        // the search box. 3 projects with 1 down show the tags but no search box.
        if (NeedsAttention > 0 || projects.Count > SearchFrom)
        {
            BuildFilters(builder);
        }

        // The toolbar and filters are already written at this point, so the user can still change
        // the filters while the grid is replaced by the no-match message.
        if (visible.Length == 0)
        {
            BuildNoMatch(builder);
            return;
        }

        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "grid");
        builder.AddAttribute(201, CssScope);
        foreach (var project in visible)
        {
            builder.OpenComponent<ProjectCard>(202);
            builder.AddComponentParameter(203, "Project", project);
            // Keying by Id lets the diff keep each ProjectCard instance paired with its project
            // when filtering adds or removes cards in between.
            builder.SetKey(project.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void BuildLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "grid");
        builder.AddAttribute(42, "aria-busy", "true");
        builder.AddAttribute(43, CssScope);
        // Draws three fixed placeholders. Only the first carries the loading label; the other two
        // get null.
        for (var i = 0; i < 3; i++)
        {
            builder.OpenComponent<BitShimmer>(44);
            builder.AddComponentParameter(45, "Height", "14rem");
            builder.AddComponentParameter(46, "Radius", "0.75rem");
            builder.AddComponentParameter(47, "Label", i == 0 ? Localizer["MonitoringLoadingYourProjects"].Value : null);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void BuildTeamForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(48, "section");
        builder.AddAttribute(49, "class", "team");
        builder.AddAttribute(50, "aria-labelledby", "team-title");
        builder.AddAttribute(51, CssScope);

        builder.OpenComponent<BitText>(52);
        builder.AddComponentParameter(53, "Typography", BitTypography.H6);
        builder.AddComponentParameter(54, "Element", "h2");
        builder.AddComponentParameter(55, "Id", "team-title");
        builder.AddAttribute(56, "ChildContent", Text(57, "MonitoringFirstATeam"));
        builder.CloseComponent();
        builder.AddMarkupContent(58, "\n");

        builder.OpenComponent<BitText>(59);
        builder.AddComponentParameter(60, "Typography", BitTypography.Body2);
        builder.AddComponentParameter(61, "Foreground", BitColorKind.Secondary);
        builder.AddAttribute(62, "ChildContent", Text(63, "MonitoringFirstATeamHelp"));
        builder.CloseComponent();
        builder.AddMarkupContent(64, "\n");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "team-form");
        builder.AddAttribute(67, CssScope);

        builder.OpenComponent<BitTextField>(68);
        builder.AddComponentParameter(69, "Immediate", true);
        builder.AddComponentParameter(70, "Label", Localizer["MonitoringTeamName"].Value);
        builder.AddComponentParameter(71, "MaxLength", 64);
        builder.AddComponentParameter(72, "Class", "team-name");
        builder.AddComponentParameter(73, "Value", teamName);
        // Immediate makes the field update teamName on each keystroke, so the Disabled check on
        // the button follows the text as it is typed.
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, value => teamName = value));
        builder.AddComponentParameter(75, "ValueExpression", (Expression<Func<string?>>)(() => teamName));
        builder.CloseComponent();
        builder.AddMarkupContent(76, "\n");

        builder.OpenComponent<BitButton>(77);
        builder.AddComponentParameter(78, "IconName", "People");
        builder.AddComponentParameter(79, "Loading", isCreatingTeam);
        builder.AddComponentParameter(80, "Disabled", string.IsNullOrWhiteSpace(teamName));
        // Disabled and Loading are computed from the same fields CreateTeam checks, and they are
        // refreshed on each render.
        builder.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(CreateTeam)));
        builder.AddAttribute(82, "ChildContent", Text(83, "MonitoringCreateTheTeam"));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFirstProject(RenderTreeBuilder builder)
    {
        // Reached only with a team and zero projects. It offers the same add-project link as the
        // toolbar, plus three numbered steps.
        builder.OpenElement(84, "section");
        builder.AddAttribute(85, "class", "empty");
        builder.AddAttribute(86, "aria-labelledby", "empty-title");
        builder.AddAttribute(87, CssScope);

        builder.OpenElement(88, "span");
        builder.AddAttribute(89, "class", "pitch-mark");
        builder.AddAttribute(90, "aria-hidden", "true");
        builder.AddAttribute(91, CssScope);
        builder.OpenComponent<BitIcon>(92);
        builder.AddComponentParameter(93, "IconName", "Health");
        builder.AddComponentParameter(94, "Size", BitSize.Large);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n");

        builder.OpenComponent<BitText>(96);
        builder.AddComponentParameter(97, "Typography", BitTypography.H6);
        builder.AddComponentParameter(98, "Element", "h2");
        builder.AddComponentParameter(99, "Id", "empty-title");
        builder.AddAttribute(100, "ChildContent", Text(101, "MonitoringAddYourFirstApp"));
        builder.CloseComponent();
        builder.AddMarkupContent(102, "\n");

        builder.OpenComponent<BitText>(103);
        builder.AddComponentParameter(104, "Typography", BitTypography.Body2);
        builder.AddComponentParameter(105, "Foreground", BitColorKind.Secondary);
        builder.AddAttribute(106, "ChildContent", Text(107, "MonitoringAddYourFirstAppHelp"));
        builder.CloseComponent();
        builder.AddMarkupContent(108, "\n");

        builder.OpenComponent<BitButton>(109);
        builder.AddComponentParameter(110, "Href", "/projects/add");
        builder.AddComponentParameter(111, "IconName", "Add");
        builder.AddAttribute(112, "ChildContent", Text(113, "MonitoringAddAProject"));
        builder.CloseComponent();
        builder.AddMarkupContent(114, "\n");

        builder.OpenElement(115, "ol");
        builder.AddAttribute(116, "class", "steps");
        builder.AddAttribute(117, CssScope);

        builder.OpenElement(118, "li");
        builder.AddAttribute(119, CssScope);
        // The step number is raw markup, so the scope attribute has to be written into the string.
        // AddAttribute cannot reach elements inside markup content.
        builder.AddMarkupContent(120, $"<span class=\"step-number\" aria-hidden=\"true\" {CssScope}>1</span>");
        builder.AddContent(121, Localizer["MonitoringStepTypeTheAddress"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n");

        builder.OpenElement(123, "li");
        builder.AddAttribute(124, CssScope);
        builder.AddMarkupContent(125, $"<span class=\"step-number\" aria-hidden=\"true\" {CssScope}>2</span>");
        builder.AddContent(126, Localizer["MonitoringStepApproveInYourApp"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(127, "\n");

        builder.OpenElement(128, "li");
        builder.AddAttribute(129, CssScope);
        builder.AddMarkupContent(130, $"<span class=\"step-number\" aria-hidden=\"true\" {CssScope}>3</span>");
        builder.AddContent(131, Localizer["MonitoringStepSeeEveryPart"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "filters-bar");
        builder.AddAttribute(148, CssScope);

        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "filters");
        builder.AddAttribute(151, "role", "group");
        builder.AddAttribute(152, "aria-label", Localizer["MonitoringShowProjects"].Value);
        builder.AddAttribute(153, CssScope);

        builder.OpenComponent<BitTag>(154);
        builder.AddComponentParameter(155, "Variant", BitVariant.Outline);
        builder.AddComponentParameter(156, "Shape", BitShape.Circular);
        builder.AddComponentParameter(157, "Color", BitColor.Primary);
        builder.AddComponentParameter(158, "Text", Localizer["MonitoringLabelWithCount", Localizer["All"], projects.Count].Value);
        builder.AddComponentParameter(159, "Selected", !onlyAttention);
        // Each tag sets a fixed value instead of using the toggled bool. Clicking a tag that is
        // already selected therefore keeps it selected, and the pair acts like a radio choice.
        builder.AddComponentParameter(160, "SelectedChanged", EventCallback.Factory.Create<bool>(this, _ => onlyAttention = false));
        builder.CloseComponent();
        builder.AddMarkupContent(161, "\n");

        builder.OpenComponent<BitTag>(162);
        builder.AddComponentParameter(163, "Variant", BitVariant.Outline);
        builder.AddComponentParameter(164, "Shape", BitShape.Circular);
        builder.AddComponentParameter(165, "Color", NeedsAttention > 0 ? BitColor.Error : BitColor.Primary);
        builder.AddComponentParameter(166, "Text", Localizer["MonitoringLabelWithCount", Localizer["MonitoringNeedsAttention"], NeedsAttention].Value);
        // Disabled when nothing needs attention, so onlyAttention cannot be switched on with
        // nothing to show. The tag's color also falls back to Primary in that case.
        builder.AddComponentParameter(167, "Disabled", NeedsAttention == 0);
        builder.AddComponentParameter(168, "Selected", onlyAttention);
        builder.AddComponentParameter(169, "SelectedChanged", EventCallback.Factory.Create<bool>(this, _ => onlyAttention = true));
        builder.CloseComponent();

        builder.CloseElement();

        // Same threshold as the toolbar check. Below it the search box is never rendered, and
        // search stays null unless it was set earlier.
        if (projects.Count > SearchFrom)
        {
            builder.OpenComponent<BitSearchBox>(170);
            builder.AddComponentParameter(171, "Immediate", true);
            // Updates arrive as the user types, at most one per 200 ms pause. Each update sets
            // search, and Visible uses it on the next render.
            builder.AddComponentParameter(172, "DebounceTime", 200);
            builder.AddComponentParameter(173, "Placeholder", Localizer["MonitoringSearchProjects"].Value);
            builder.AddComponentParameter(174, "AriaLabel", Localizer["MonitoringSearchProjects"].Value);
            builder.AddComponentParameter(175, "Class", "search");
            builder.AddComponentParameter(176, "Value", search);
            builder.AddComponentParameter(177, "ValueChanged", EventCallback.Factory.Create<string>(this, value => search = value));
            builder.AddComponentParameter(178, "ValueExpression", (Expression<Func<string?>>)(() => search));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildNoMatch(RenderTreeBuilder builder)
    {
        // Shown when the filters leave nothing, even though projects exist.
        builder.OpenComponent<BitStack>(179);
        builder.AddComponentParameter(180, "HorizontalAlign", BitAlignment.Center);
        builder.AddComponentParameter(181, "Gap", "0.5rem");
        builder.AddComponentParameter(182, "Padding", "3rem 1rem");
        builder.AddAttribute(183, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BitIcon>(184);
            content.AddComponentParameter(185, "IconName", "Search");
            content.AddComponentParameter(186, "Size", BitSize.Large);
            content.AddComponentParameter(187, "Color", BitColor.SecondaryForeground);
            content.CloseComponent();
            content.AddMarkupContent(188, "\n");

            content.OpenComponent<BitText>(189);
            content.AddComponentParameter(190, "Typography", BitTypography.Subtitle1);
            content.AddAttribute(191, "ChildContent", Text(192, "MonitoringNoProjectMatches"));
            content.CloseComponent();
            content.AddMarkupContent(193, "\n");

            content.OpenComponent<BitButton>(194);
            content.AddComponentParameter(195, "Variant", BitVariant.Text);
            // Calls ShowAll, which clears both filters. After that Visible returns the full list
            // again, so the grid comes back on the next render.
            content.AddComponentParameter(196, "OnClick", EventCallback.Factory.Create<bool>(this, ShowAll));
            content.AddAttribute(197, "ChildContent", Text(198, "MonitoringShowAllProjects"));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
