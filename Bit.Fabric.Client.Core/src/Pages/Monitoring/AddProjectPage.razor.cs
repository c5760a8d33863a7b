/*
 * Renders the page for adding a project to monitoring, in one of three modes chosen from query
 * values: a connected view when connected is set, a callback panel when state is present, and an
 * address form otherwise. In the form, Find probes the typed address through the projects
 * controller, and the stored result decides which result panel the render tree shows. Connect
 * subscribes to the external sign-in callback message, starts the local HTTP listener, asks the
 * controller to start a connection and opens the returned authorize address outside the app.
 * Complete later reads the callback query from that message and finishes the connection. The
 * direct callback route does the same work in OnAfterFirstRenderAsync, and both routes end in
 * ShowConnected. The unsubscribe field holds the one live subscription, which Connect, Complete,
 * CancelApproval, Find and disposal share.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Bit.Butil;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

/// <summary>
/// The page where a project is added by its address and approved on its own system.
/// </summary>
[Route("/projects/add")]
[Route("{culture?}/projects/add")]
[Route("/projects/add/callback")]
[Route("{culture?}/projects/add/callback")]
[Authorize(Policy = "TENANT_SELECTED")]
public partial class AddProjectPage : AppPageBase
{
    /// <summary>
    /// The browser/system callback state.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "state")]
    public string? State { get; set; }

    /// <summary>
    /// The callback code to complete.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "code")]
    public string? Code { get; set; }

    /// <summary>
    /// The OAuth error response.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "error")]
    public string? Error { get; set; }

    /// <summary>
    /// The authorization issuer.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "iss")]
    public string? Iss { get; set; }

    /// <summary>
    /// The project connected by a prior callback.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "connected")]
    public Guid? Connected { get; set; }

    /// <summary>
    /// The address to look up when the page is reached.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "address")]
    public string? Address { get; set; }

    /// <summary>
    /// Only a non-empty state value selects callback mode; code, error and iss never do. So
    /// "/projects/add?state=x" is treated as a callback, and "/projects/add/callback" without state
    /// shows the address form.
    /// </summary>
    private bool IsCallback => !string.IsNullOrEmpty(State);

    // A right-to-left layout points back the other way.
    private static string BackIcon => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
        ? "Forward"
        : "Back";

    [AutoInject] private IProjectsController projectsController = default!;
    [AutoInject] private Clipboard clipboard = default!;
    [AutoInject] private ILocalHttpServer localHttpServer = default!;
    [AutoInject] private IExternalNavigationService externalNavigationService = default!;

    /// <summary>
    /// Bound to the address text field, and read by Find and by the did-not-answer fallback.
    /// OnInitAsync seeds it from the Address query value.
    /// </summary>
    private string? address;
    /// <summary>
    /// The project name sent to StartConnect. Each successful Find overwrites it with the probed
    /// title or host, replacing anything the user typed before.
    /// </summary>
    private string? name;
    /// <summary>
    /// Set while a probe is in flight, so Find refuses to start a second probe; it also drives the
    /// Find button's spinner.
    /// </summary>
    private bool isProbing;
    /// <summary>
    /// Set while Connect runs, so repeated clicks do not start overlapping connects; it also drives
    /// the Loading state of the approval buttons.
    /// </summary>
    private bool isStarting;
    /// <summary>
    /// True once the authorize address has been opened. Complete and CancelApproval clear it. While
    /// it is set, the name field is locked and the "open again" and Cancel buttons replace the
    /// continue button.
    /// </summary>
    private bool isWaitingForApproval;
    /// <summary>
    /// The last text written to the clipboard. The upgrade prompt's button compares it with
    /// UpgradePrompt to show a check mark instead of the copy icon.
    /// </summary>
    private string? copied;
    /// <summary>
    /// The message of a KnownException from CompleteConnect. Connect clears it. The callback panel
    /// shows it in place of the spinner, and the form shows it only inside the Found result.
    /// </summary>
    private string? connectError;
    /// <summary>
    /// The result of the latest successful probe. It stays null until the first Find, and the whole
    /// result area and Connect both depend on it.
    /// </summary>
    private AddressProbeResultDto? probe;
    /// <summary>
    /// Disposer of the current EXTERNAL_SIGN_IN_CALLBACK subscription, with null meaning none is
    /// live. Complete and CancelApproval invoke it and then null it. Connect invokes it and
    /// replaces it, and DisposeAsync only invokes it.
    /// </summary>
    private Action? unsubscribe;

    /// <summary>
    /// Shown in the not-a-bit-app result and copied by its button. The copied field is compared
    /// with this exact string.
    /// </summary>
    private const string UpgradePrompt = "Upgrade this project to the newest bit platform release with the template-diff skill, then run the build and the tests.";

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        // The ??= keeps a value already in the field, so the query value fills it only while it is
        // null. For example, ?address=yourapp.com puts yourapp.com in the box.
        address ??= Address;
    }

    /// <summary>
    /// Both the link-driven lookup and the callback completion run here, after the page is already
    /// on screen. The explicit StateHasChanged calls are what bring their results into view.
    /// </summary>
    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        // In form mode a link's address is looked up at once, but not when connected is present,
        // because the connected view replaces the form.
        if (!IsCallback)
        {
            // A link that carries an address looks it up as soon as the page is reached.
            if (Connected is null && !string.IsNullOrWhiteSpace(Address))
            {
                // Find reads the address field rather than Address itself. OnInitAsync copied the
                // query value into that field, so the two normally match.
                await Find();
                StateHasChanged();
            }
            return;
        }

        // Callback mode: the query values go to CompleteConnect as they are, and a missing one is
        // sent as null. Only KnownException is caught here.
        try
        {
            // The current time zone id is sent with the callback values, in the same way as in
            // Complete.
            var project = await projectsController.CompleteConnect(new()
            {
                State = State,
                Code = Code,
                Error = Error,
                Iss = Iss,
                TimeZoneId = TimeZoneService.CurrentTimeZone.Id
            }, CurrentCancellationToken);

            // The navigation supplies connected and drops state, which switches the render to the
            // connected view without a manual StateHasChanged.
            ShowConnected(project);
        }
        catch (KnownException exp)
        {
            // The callback panel shows this message in place of the waiting spinner. Its "add it
            // again" link leads back to the form.
            connectError = exp.Message;
            StateHasChanged();
        }
    }

    private async Task Find()
    {
        // The guard makes Enter and the Find button safe to press while a probe is running. A
        // blank field does nothing.
        if (isProbing || string.IsNullOrWhiteSpace(address)) return;

        isProbing = true;
        // A new lookup drops any pending approval, so a callback meant for the earlier attempt is
        // no longer listened for.
        CancelApproval();

        try
        {
            // If the call throws, probe keeps its previous value and name is left unchanged.
            probe = await projectsController.ProbeAddress(new()
            {
                Address = address
            }, CurrentCancellationToken);

            name = probe.AppTitle ?? Host(probe.Address);
        }
        finally
        {
            // Runs even when the probe throws, so a failed lookup never leaves the Find button
            // stuck in its loading state.
            isProbing = false;
        }
    }

    private async Task Connect()
    {
        // Connect needs a probe result for the address. A call made while a start is already in
        // flight is ignored.
        if (isStarting || probe is null) return;

        isStarting = true;
        // Clearing the error first removes an earlier failure message from the Found panel as soon
        // as a new attempt starts.
        connectError = null;

        try
        {
            // Resubscribe so only one sign-in callback is ever listened for.
            unsubscribe?.Invoke();
            // The subscription is made before the external window opens, so a callback that
            // arrives quickly is not missed. InvokeAsync moves Complete onto the component's
            // dispatcher, because the message arrives from outside the render flow.
            unsubscribe = PubSubService.Subscribe("EXTERNAL_SIGN_IN_CALLBACK", async payload =>
            {
                await InvokeAsync(() => Complete(payload?.ToString()));
            });

            // A port of -1 is turned into a null LocalHttpPort below, so the controller is told
            // that no local port is available. Each start also creates a fresh nonce.
            var localHttpPort = localHttpServer.EnsureStarted();

            var response = await projectsController.StartConnect(new()
            {
                Address = probe.Address,
                Name = name,
                LocalHttpPort = localHttpPort == -1 ? null : localHttpPort,
                LocalHttpNonce = localHttpServer.CreateExternalSignInNonce()
            }, CurrentCancellationToken);

            // The flag is set only after StartConnect has returned. If that call throws, the flag
            // stays false and the continue button stays available.
            isWaitingForApproval = true;

            // Pressing "open it again" runs Connect once more, which replaces the subscription and
            // requests a new authorize address.
            await externalNavigationService.NavigateTo(response.AuthorizeUrl);
        }
        finally
        {
            isStarting = false;
        }
    }

    /// <summary>
    /// For example, "/projects/add/callback?state=a&amp;code=b" is accepted.
    /// "/projects/add/callback" with no '?' is rejected because separator is negative.
    /// "/other?x=/projects/add/callback" is rejected because its path before the '?' is "/other".
    /// The path check ignores case. A rejected payload keeps the subscription alive, so a later
    /// matching message is still handled.
    /// </summary>
    private async Task Complete(string? url)
    {
        // The payload came off the wire, so an absolute or protocol-relative address never
        // leaves the app here whatever the listener checked.
        if (!(url?.IsAppRelativeUrl(checkProtocolRelative: true) ?? false)) return;

        // Only a delivery onto this page — not one that merely mentions it — is ours to read.
        var separator = url!.IndexOf('?');
        // Any payload that fails this check returns before the subscription is dropped.
        if (separator < 0 || !url[..separator].Equals("/projects/add/callback", StringComparison.OrdinalIgnoreCase)) return;

        // The subscription is dropped before the await, so a second delivery of the same callback
        // is not processed while this one completes.
        unsubscribe?.Invoke();
        unsubscribe = null;

        // The slice keeps the leading '?' and passes the whole query string to the parser.
        var query = AppQueryStringCollection.Parse(url[separator..]);
        // Arg returns a value only when the key is present and its text is non-empty. For example,
        // "code=" gives null, just like an absent code.
        string? Arg(string key) => query.TryGetValue(key, out var value) && value?.ToString() is { Length: > 0 } str ? str : null;

        try
        {
            var project = await projectsController.CompleteConnect(new()
            {
                State = Arg("state"),
                Code = Arg("code"),
                Error = Arg("error"),
                Iss = Arg("iss"),
                TimeZoneId = TimeZoneService.CurrentTimeZone.Id
            }, CurrentCancellationToken);

            // On success the navigation swaps the form for the connected view, so waiting is
            // simply cleared.
            isWaitingForApproval = false;
            ShowConnected(project);
        }
        catch (KnownException exp)
        {
            // The error appears inside the Found result. Clearing waiting brings back the continue
            // button, so the user can try again.
            connectError = exp.Message;
            isWaitingForApproval = false;
            // Complete runs from the pub/sub handler rather than a UI event, so the new state is
            // rendered only through this call.
            StateHasChanged();
        }
    }

    /// <summary>
    /// The new address carries connected and no state, so IsCallback becomes false and the
    /// connected view renders. With forceLoad false the navigation stays inside the app.
    /// </summary>
    private void ShowConnected(ProjectDto project)
    {
        // Replaces the current history entry, so the callback address is not kept behind it.
        NavigationManager.NavigateTo($"/projects/add?connected={project.Id}", forceLoad: false, replace: true);
    }

    /// <summary>
    /// Used by the Cancel button and at the start of every Find. No controller call is made, so an
    /// approval finished later in the external window is simply no longer picked up by this page.
    /// </summary>
    private void CancelApproval()
    {
        unsubscribe?.Invoke();
        unsubscribe = null;
        isWaitingForApproval = false;
    }

    /// <summary>
    /// The copied field is set only after the clipboard write completes. If the write throws, the
    /// button keeps its copy icon.
    /// </summary>
    private async Task Copy(string text)
    {
        await clipboard.WriteText(text);
        copied = text;
    }

    private static string Host(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Authority : url ?? "";

    // Keeps a foreign name's own direction from flipping the frame around it.
    private static string Isolate(string text) => $"\u2068{text}\u2069";

    /// <summary>
    /// Dropping the subscription here keeps a callback that arrives after the user leaves the page
    /// from reaching the disposed component.
    /// </summary>
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        unsubscribe?.Invoke();

        await base.DisposeAsync(disposing);
    }

    /// <summary>
    /// The render tree is built by hand. Each call site keeps its own fixed sequence number, so
    /// diffing can match elements between renders, and any new element needs a number unused
    /// elsewhere in this method. Connected is tested before IsCallback, so an address that carries
    /// both shows the connected view.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppPageData>(0);
        builder.AddComponentParameter(1, "Title", (string)Localizer["MonitoringAddAProject"]);
        builder.AddComponentParameter(2, "PageTitle", (string)Localizer["MonitoringAddAProject"]);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "add-page");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "back");
        builder.OpenComponent<BitButton>(10);
        builder.AddComponentParameter(11, "Variant", BitVariant.Text);
        builder.AddComponentParameter(12, "Size", BitSize.Small);
        // The back button's icon follows the direction of the current UI culture.
        builder.AddComponentParameter(13, "IconName", BackIcon);
        builder.AddComponentParameter(14, "Href", "/projects");
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content => content.AddContent(16, (string)Localizer["MonitoringProjects"])));
        builder.CloseComponent();
        builder.CloseElement();

        // SetKey on the project id makes a different connected id build a fresh ProjectConnected
        // instead of reusing the old one with a new parameter.
        if (Connected is Guid projectId)
        {
            builder.OpenComponent<ProjectConnected>(17);
            builder.AddComponentParameter(18, "ProjectId", projectId);
            builder.SetKey(projectId);
            builder.CloseComponent();
        }
        else if (IsCallback)
        {
            // The polite live region lets assistive tools announce the change from the waiting
            // spinner to an error. The spinner shows for as long as connectError is null.
            builder.OpenElement(19, "section");
            builder.AddAttribute(20, "class", "panel");
            builder.AddAttribute(21, "aria-live", "polite");

            if (connectError is null)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "waiting");
                builder.OpenComponent<BitRingLoading>(26);
                builder.AddComponentParameter(27, "Size", BitSize.Small);
                builder.CloseComponent();
                builder.OpenComponent<BitText>(29);
                builder.AddComponentParameter(30, "Typography", BitTypography.Body1);
                builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(content => content.AddContent(32, (string)Localizer["MonitoringApprovedReadingHealthFirstTime"])));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<BitMessage>(33);
                builder.AddComponentParameter(34, "Color", BitColor.Error);
                builder.AddComponentParameter(35, "Variant", BitVariant.Outline);
                builder.AddComponentParameter(36, "AutoMultiline", true);
                builder.AddComponentParameter(37, "Title", (string)Localizer["MonitoringProjectWasNotAdded"]);
                builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(content => content.AddContent(39, connectError)));
                builder.AddComponentParameter(40, "Actions", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<BitButton>(41);
                    actions.AddComponentParameter(42, "Size", BitSize.Small);
                    actions.AddComponentParameter(43, "Variant", BitVariant.Text);
                    actions.AddComponentParameter(44, "NoWrap", true);
                    // The link has no state, so it returns to the address form.
                    actions.AddComponentParameter(45, "Href", "/projects/add");
                    actions.AddComponentParameter(46, "ChildContent", (RenderFragment)(content => content.AddContent(47, (string)Localizer["MonitoringAddItAgain"])));
                    actions.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }
        else
        {
            // Form mode: the address entry, then the result of the latest probe, then the static
            // panel describing what is read.
            builder.OpenElement(48, "section");
            builder.AddAttribute(49, "class", "panel");
            builder.AddAttribute(50, "aria-labelledby", "address-title");

            builder.OpenComponent<BitText>(52);
            builder.AddComponentParameter(53, "Typography", BitTypography.H6);
            builder.AddComponentParameter(54, "Element", "h2");
            builder.AddComponentParameter(55, "Id", "address-title");
            builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(content => content.AddContent(57, (string)Localizer["MonitoringYourAppAddress"])));
            builder.CloseComponent();

            builder.OpenComponent<BitText>(59);
            builder.AddComponentParameter(60, "Typography", BitTypography.Body2);
            builder.AddComponentParameter(61, "Foreground", BitColorKind.Secondary);
            builder.AddComponentParameter(62, "ChildContent", (RenderFragment)(content => content.AddContent(63, (string)Localizer["MonitoringYourAppAddressHelp"])));
            builder.CloseComponent();

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "address-form");

            builder.OpenComponent<BitTextField>(68);
            // Immediate keeps address in step with typing. The Find button's Disabled test reads
            // address on each render.
            builder.AddComponentParameter(69, "Immediate", true);
            builder.AddComponentParameter(70, "Placeholder", "yourapp.com");
            builder.AddComponentParameter(71, "InputMode", BitInputMode.Url);
            builder.AddComponentParameter(72, "Class", "address");
            builder.AddComponentParameter(73, "AutoCapitalize", "none");
            builder.AddComponentParameter(74, "AutoCorrect", false);
            builder.AddComponentParameter(75, "SpellCheck", false);
            builder.AddComponentParameter(76, "AriaLabel", (string)Localizer["MonitoringYourAppAddress"]);
            // Enter and the Find button both call Find. Its own guard, not the button state, is
            // what stops overlapping probes.
            builder.AddComponentParameter(77, "OnEnter", EventCallback.Factory.Create<KeyboardEventArgs>(this, WrapHandled(Find)));
            builder.AddComponentParameter(78, "Value", address);
            // Value, ValueChanged and ValueExpression together work as a hand-written two-way
            // binding to the address field.
            builder.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<string>(this, value => address = value));
            builder.AddComponentParameter(80, "ValueExpression", (Expression<Func<string?>>)(() => address));
            builder.CloseComponent();

            builder.OpenComponent<BitButton>(82);
            builder.AddComponentParameter(83, "IconName", "Search");
            builder.AddComponentParameter(84, "Loading", isProbing);
            builder.AddComponentParameter(85, "Disabled", string.IsNullOrWhiteSpace(address));
            builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(Find)));
            builder.AddComponentParameter(87, "ChildContent", (RenderFragment)(content => content.AddContent(88, (string)Localizer["MonitoringFindMyApp"])));
            builder.CloseComponent();

            builder.CloseElement();

            // Found and NotABitApp have their own panels. Every other outcome falls to the default
            // did-not-answer panel.
            if (probe is not null)
            {
                switch (probe.Outcome)
                {
                    case AddressProbeOutcome.Found:
                        builder.OpenElement(89, "div");
                        builder.AddAttribute(90, "class", "result tone-ok");

                        builder.OpenElement(92, "span");
                        builder.AddAttribute(93, "class", "mark");
                        builder.AddAttribute(94, "aria-hidden", "true");
                        builder.OpenComponent<BitIcon>(96);
                        builder.AddComponentParameter(97, "IconName", "CompletedSolid");
                        builder.CloseComponent();
                        builder.CloseElement();

                        builder.OpenElement(99, "div");
                        builder.AddAttribute(100, "class", "result-text");

                        builder.OpenComponent<BitText>(102);
                        builder.AddComponentParameter(103, "Typography", BitTypography.Subtitle1);
                        // The same fallback as in Find: the app's title, or else the host of the
                        // probed address.
                        builder.AddComponentParameter(104, "ChildContent", (RenderFragment)(content => content.AddContent(105, (string)Localizer["MonitoringFoundApp", probe!.AppTitle ?? Host(probe.Address)])));
                        builder.CloseComponent();

                        builder.OpenComponent<BitText>(107);
                        builder.AddComponentParameter(108, "Typography", BitTypography.Body2);
                        builder.AddComponentParameter(109, "ChildContent", (RenderFragment)(content =>
                        {
                            // A null template version switches to the unknown-version sentence
                            // instead of passing null into the formatted text.
                            var templateVersion = probe!.TemplateVersion;
                            content.AddContent(110, templateVersion is not null
                                ? (string)Localizer["MonitoringMadeWithSelvaVexVersion", templateVersion]
                                : (string)Localizer["MonitoringMadeWithSelvaVexUnknownVersion"]);

                            // The comparison is an exact string match, so addresses that differ
                            // only in case or a trailing slash still show the server note.
                            if (probe.ServerAddress != probe.Address)
                            {
                                content.OpenElement(111, "span");
                                content.AddContent(113, " " + (string)Localizer["MonitoringHealthReportIsOnItsServer"]);
                                content.AddContent(114, " ");
                                content.OpenElement(115, "span");
                                content.AddAttribute(116, "class", "ltr");
                                content.AddContent(118, Host(probe.ServerAddress));
                                content.CloseElement();
                                content.AddContent(119, ".");
                                content.CloseElement();
                            }
                        }));
                        builder.CloseComponent();

                        // Already being watched only adds a note. The continue button is still
                        // offered.
                        if (probe.IsAlreadyAdded)
                        {
                            builder.OpenComponent<BitText>(120);
                            builder.AddComponentParameter(121, "Typography", BitTypography.Caption1);
                            builder.AddComponentParameter(122, "Foreground", BitColorKind.Secondary);
                            builder.AddComponentParameter(123, "ChildContent", (RenderFragment)(content => content.AddContent(124, (string)Localizer["MonitoringAlreadyWatched"])));
                            builder.CloseComponent();
                        }

                        builder.OpenComponent<BitTextField>(125);
                        builder.AddComponentParameter(126, "Label", (string)Localizer["MonitoringProjectName"]);
                        builder.AddComponentParameter(127, "MaxLength", 100);
                        builder.AddComponentParameter(128, "Class", "name");
                        // The name has already gone out with StartConnect, and Complete does not
                        // send it again, so the field is locked while waiting.
                        builder.AddComponentParameter(129, "Disabled", isWaitingForApproval);
                        builder.AddComponentParameter(130, "Value", name);
                        builder.AddComponentParameter(131, "ValueChanged", EventCallback.Factory.Create<string>(this, value => name = value));
                        builder.AddComponentParameter(132, "ValueExpression", (Expression<Func<string?>>)(() => name));
                        builder.CloseComponent();

                        // While waiting, "open it again" reruns Connect, and Cancel only stops
                        // listening and restores the continue button.
                        if (isWaitingForApproval)
                        {
                            builder.OpenElement(133, "div");
                            builder.AddAttribute(134, "class", "waiting");
                            builder.AddAttribute(135, "aria-live", "polite");
                            builder.OpenComponent<BitRingLoading>(137);
                            builder.AddComponentParameter(138, "Size", BitSize.Small);
                            builder.CloseComponent();
                            builder.OpenComponent<BitText>(140);
                            builder.AddComponentParameter(141, "Typography", BitTypography.Body2);
                            builder.AddComponentParameter(142, "ChildContent", (RenderFragment)(content => content.AddContent(143, (string)Localizer["MonitoringApproveInTheWindow"])));
                            builder.CloseComponent();
                            builder.CloseElement();

                            builder.OpenElement(145, "div");
                            builder.AddAttribute(146, "class", "actions");
                            builder.OpenComponent<BitButton>(148);
                            builder.AddComponentParameter(149, "Variant", BitVariant.Outline);
                            builder.AddComponentParameter(150, "IconName", "OpenInNewWindow");
                            builder.AddComponentParameter(151, "Loading", isStarting);
                            builder.AddComponentParameter(152, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(Connect)));
                            builder.AddComponentParameter(153, "ChildContent", (RenderFragment)(content => content.AddContent(154, (string)Localizer["MonitoringOpenItAgain"])));
                            builder.CloseComponent();
                            builder.OpenComponent<BitButton>(156);
                            builder.AddComponentParameter(157, "Variant", BitVariant.Text);
                            builder.AddComponentParameter(158, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(CancelApproval)));
                            builder.AddComponentParameter(159, "ChildContent", (RenderFragment)(content => content.AddContent(160, (string)Localizer["Cancel"])));
                            builder.CloseComponent();
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenComponent<BitButton>(161);
                            builder.AddComponentParameter(162, "IconName", "Signin");
                            builder.AddComponentParameter(163, "Loading", isStarting);
                            builder.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(Connect)));
                            builder.AddComponentParameter(165, "Class", "inline-action");
                            builder.AddComponentParameter(166, "ChildContent", (RenderFragment)(content => content.AddContent(167, (string)Localizer["MonitoringContinueToApproval"])));
                            builder.CloseComponent();

                            builder.OpenComponent<BitText>(169);
                            builder.AddComponentParameter(170, "Typography", BitTypography.Caption1);
                            builder.AddComponentParameter(171, "Foreground", BitColorKind.Secondary);
                            builder.AddComponentParameter(172, "ChildContent", (RenderFragment)(content => content.AddContent(173, (string)Localizer["MonitoringApprovalHelp"])));
                            builder.CloseComponent();
                        }

                        // Because this block sits only inside the Found case, an error is not
                        // visible when the latest probe gave another outcome.
                        if (connectError is not null)
                        {
                            builder.OpenComponent<BitMessage>(174);
                            builder.AddComponentParameter(175, "Color", BitColor.Error);
                            builder.AddComponentParameter(176, "Variant", BitVariant.Outline);
                            builder.AddComponentParameter(177, "AutoMultiline", true);
                            builder.AddComponentParameter(178, "Title", (string)Localizer["MonitoringProjectWasNotAdded"]);
                            builder.AddComponentParameter(179, "ChildContent", (RenderFragment)(content => content.AddContent(180, connectError)));
                            builder.CloseComponent();
                        }

                        // These close the result-text div and the result div of the Found case.
                        builder.CloseElement();
                        builder.CloseElement();
                        break;

                    case AddressProbeOutcome.NotABitApp:
                        builder.OpenElement(181, "div");
                        builder.AddAttribute(182, "class", "result tone-degraded");

                        builder.OpenElement(184, "span");
                        builder.AddAttribute(185, "class", "mark");
                        builder.AddAttribute(186, "aria-hidden", "true");
                        builder.OpenComponent<BitIcon>(188);
                        builder.AddComponentParameter(189, "IconName", "Unknown");
                        builder.CloseComponent();
                        builder.CloseElement();

                        builder.OpenElement(191, "div");
                        builder.AddAttribute(192, "class", "result-text");

                        builder.OpenComponent<BitText>(194);
                        builder.AddComponentParameter(195, "Typography", BitTypography.Subtitle1);
                        builder.AddComponentParameter(196, "ChildContent", (RenderFragment)(content => content.AddContent(197, (string)Localizer["MonitoringNoAppAnswered"])));
                        builder.CloseComponent();

                        builder.OpenComponent<BitText>(199);
                        builder.AddComponentParameter(200, "Typography", BitTypography.Body2);
                        // Isolate wraps the host in Unicode isolate marks before it is placed into
                        // the localized sentence.
                        builder.AddComponentParameter(201, "ChildContent", (RenderFragment)(content => content.AddContent(202, (string)Localizer["MonitoringNotABitApp", Isolate(Host(probe!.Address))])));
                        builder.CloseComponent();

                        builder.OpenComponent<BitText>(204);
                        builder.AddComponentParameter(205, "Typography", BitTypography.Caption1);
                        builder.AddComponentParameter(206, "Foreground", BitColorKind.Secondary);
                        builder.AddComponentParameter(207, "ChildContent", (RenderFragment)(content => content.AddContent(208, (string)Localizer["MonitoringAnotherSiteOfYoursSuchAsAWordPress"])));
                        builder.CloseComponent();

                        builder.OpenComponent<BitText>(210);
                        builder.AddComponentParameter(211, "Typography", BitTypography.Caption1);
                        builder.AddComponentParameter(212, "Foreground", BitColorKind.Secondary);
                        builder.AddComponentParameter(213, "ChildContent", (RenderFragment)(content => content.AddContent(214, (string)Localizer["MonitoringOlderAppUpdate"])));
                        builder.CloseComponent();

                        builder.OpenElement(216, "div");
                        builder.AddAttribute(217, "class", "prompt");
                        builder.OpenElement(219, "span");
                        builder.AddAttribute(220, "class", "prompt-text");
                        builder.AddContent(222, UpgradePrompt);
                        builder.CloseElement();
                        builder.OpenComponent<BitButton>(224);
                        builder.AddComponentParameter(225, "Variant", BitVariant.Text);
                        builder.AddComponentParameter(226, "Size", BitSize.Small);
                        // The icon stays a check mark until copied changes, and only Copy ever
                        // changes it.
                        builder.AddComponentParameter(227, "IconName", copied == UpgradePrompt ? "CheckMark" : "Copy");
                        builder.AddComponentParameter(228, "OnClick", EventCallback.Factory.Create<bool>(this, WrapHandled(() => Copy(UpgradePrompt))));
                        builder.AddComponentParameter(229, "ChildContent", (RenderFragment)(content => content.AddContent(230, (string)Localizer["Copy"])));
                        builder.CloseComponent();
                        builder.CloseElement();

                        builder.CloseElement();
                        builder.CloseElement();
                        break;

                    // Any outcome other than Found or NotABitApp ends up here.
                    default:
                        builder.OpenElement(231, "div");
                        builder.AddAttribute(232, "class", "result tone-down");

                        builder.OpenElement(234, "span");
                        builder.AddAttribute(235, "class", "mark");
                        builder.AddAttribute(236, "aria-hidden", "true");
                        builder.OpenComponent<BitIcon>(238);
                        builder.AddComponentParameter(239, "IconName", "StatusErrorFull");
                        builder.CloseComponent();
                        builder.CloseElement();

                        builder.OpenElement(241, "div");
                        builder.AddAttribute(242, "class", "result-text");

                        builder.OpenComponent<BitText>(244);
                        builder.AddComponentParameter(245, "Typography", BitTypography.Subtitle1);
                        builder.AddComponentParameter(246, "ChildContent", (RenderFragment)(content =>
                            content.AddContent(247, (string)Localizer["MonitoringAddressDidNotAnswer", Host(probe!.Address) is { Length: > 0 } host ? host : address ?? ""])));
                        builder.CloseComponent();

                        builder.OpenComponent<BitText>(249);
                        builder.AddComponentParameter(250, "Typography", BitTypography.Body2);
                        builder.AddComponentParameter(251, "ChildContent", (RenderFragment)(content => content.AddContent(252, (string)Localizer["MonitoringAddressDidNotAnswerHelp"])));
                        builder.CloseComponent();

                        builder.CloseElement();
                        builder.CloseElement();
                        break;
                }
            }

            // Closes the address panel section that the form mode opened.
            builder.CloseElement();

            // The reads panel is static and always shown in form mode, whether or not a probe has
            // run.
            builder.OpenElement(253, "section");
            builder.AddAttribute(254, "class", "reads-panel");
            builder.AddAttribute(255, "aria-labelledby", "reads-title");

            builder.OpenComponent<BitText>(257);
            builder.AddComponentParameter(258, "Typography", BitTypography.Subtitle1);
            builder.AddComponentParameter(259, "Element", "h2");
            builder.AddComponentParameter(260, "Id", "reads-title");
            builder.AddComponentParameter(261, "ChildContent", (RenderFragment)(content => content.AddContent(262, (string)Localizer["MonitoringWhatSelvaVexReads"])));
            builder.CloseComponent();

            builder.OpenElement(264, "ul");
            builder.AddAttribute(265, "class", "reads");

            builder.OpenElement(267, "li");
            builder.AddAttribute(268, "class", "yes");
            builder.OpenComponent<BitIcon>(270);
            builder.AddComponentParameter(271, "IconName", "CheckMark");
            builder.AddComponentParameter(272, "Size", BitSize.Small);
            builder.AddComponentParameter(273, "Class", "mark");
            builder.CloseComponent();
            builder.AddContent(274, (string)Localizer["MonitoringReadsWhetherEachPartWorks"]);
            builder.CloseElement();

            builder.OpenElement(276, "li");
            builder.AddAttribute(277, "class", "yes");
            builder.OpenComponent<BitIcon>(279);
            builder.AddComponentParameter(280, "IconName", "CheckMark");
            builder.AddComponentParameter(281, "Size", BitSize.Small);
            builder.AddComponentParameter(282, "Class", "mark");
            builder.CloseComponent();
            builder.AddContent(283, (string)Localizer["MonitoringReadsHowLongEachPartTakes"]);
            builder.CloseElement();

            builder.OpenElement(285, "li");
            builder.AddAttribute(286, "class", "no");
            builder.OpenComponent<BitIcon>(288);
            builder.AddComponentParameter(289, "IconName", "Cancel");
            builder.AddComponentParameter(290, "Size", BitSize.Small);
            builder.AddComponentParameter(291, "Class", "mark");
            builder.CloseComponent();
            builder.AddContent(292, (string)Localizer["MonitoringReadsNeverYourData"]);
            builder.CloseElement();

            builder.OpenElement(294, "li");
            builder.AddAttribute(295, "class", "no");
            builder.OpenComponent<BitIcon>(297);
            builder.AddComponentParameter(298, "IconName", "Cancel");
            builder.AddComponentParameter(299, "Size", BitSize.Small);
            builder.AddComponentParameter(300, "Class", "mark");
            builder.CloseComponent();
            builder.AddContent(301, (string)Localizer["MonitoringReadsNeverErrorDetails"]);
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenComponent<BitText>(303);
            builder.AddComponentParameter(304, "Typography", BitTypography.Caption1);
            builder.AddComponentParameter(305, "Foreground", BitColorKind.Secondary);
            builder.AddComponentParameter(306, "ChildContent", (RenderFragment)(content => content.AddContent(307, (string)Localizer["MonitoringReadsDisconnectAnyTime"])));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // Closes the add-page div, which wraps all three modes.
        builder.CloseElement();
    }
}
