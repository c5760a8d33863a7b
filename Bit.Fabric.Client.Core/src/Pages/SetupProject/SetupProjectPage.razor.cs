/*
 * Renders the /setup page, which asks where a project lives and which devices to use, and builds
 * its markup directly through a RenderTreeBuilder. On start it reads the address's query string to
 * restore the repository address, the "here" flag and, through the shared NewProjectState, the
 * device answers. Any Changed event on that state re-renders the page. After the first render,
 * Changed events and the page's own handlers also rewrite the browser address so its query matches
 * the query of Answers.ShareLink. Both subscriptions are removed on disposal.
 */
using Bit.Butil;
using Bit.Fabric.Client.Core.Components.Pages.NewProject;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Fabric.Client.Core.Components.Pages.SetupProject;

[Route("/setup"), Route("{culture:nonfile?}/setup")]
public partial class SetupProjectPage : AppPageBase
{
    [AutoInject] private History history = default!;
    [AutoInject] private UserAgent userAgent = default!;

    /// <summary>
    /// Owned by this page and handed to child questions through a CascadingValue, so the page and
    /// its children read and change the same instance.
    /// </summary>
    private readonly NewProjectState state = new();
    /// <summary>
    /// Sets the HTML dir attribute to ltr on the repository input so a URL reads left to right even
    /// under a right-to-left culture.
    /// </summary>
    private readonly Dictionary<string, object> ltrInput = new() { ["dir"] = "ltr" };

    private string? repository;
    private bool isOnThisComputer;

    /// <summary>
    /// Builds a new snapshot on every read, mixing the page's own fields with the Computer and
    /// Devices answers held in state.
    /// </summary>
    private SetupProjectAnswers Answers => new()
    {
        Repository = repository,
        IsOnThisComputer = isOnThisComputer,
        Computer = state.Answers.Computer,
        Devices = state.Answers.Devices
    };

    protected override async Task OnInitAsync()
    {
        // Drops the leading '?', splits on '&' without empty pairs and splits each pair at its
        // first '='. Keys are unescaped and compared case-insensitively, and the first occurrence
        // of a key wins. A key without '=' maps to an empty string. For example
        // "?Repo=a%2Fb&repo=x&here" gives repo "a/b" and here "".
        var query = new Uri(NavigationManager.Uri).Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First() is { Length: 2 } pair
                    ? Uri.UnescapeDataString(pair[1].Replace('+', ' '))
                    : string.Empty,
                StringComparer.OrdinalIgnoreCase);

        // Only the "devices" key is passed to Restore; every other key returns null, because the
        // page reads repo and here itself below.
        state.Restore(key => key is "devices" ? query.GetValueOrDefault(key) : null);
        repository = query.GetValueOrDefault("repo");
        // Only the exact value "1" selects this computer; a missing or other value means false.
        isOnThisComputer = query.GetValueOrDefault("here") == "1";

        state.Changed += Render;

        await base.OnInitAsync();
    }

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        // Subscribed only after the first render, when JS interop for history.ReplaceState can
        // run. ReadBrowser is called after subscribing, so a Changed event it raises also updates
        // the address.
        state.Changed += WriteAddress;

        var userAgentProperties = await userAgent.Extract();
        state.ReadBrowser(userAgentProperties.OsName);
    }

    /// <summary>
    /// Called by the repository field's ValueChanged after its debounce. It stores the value and
    /// mirrors it into the address.
    /// </summary>
    private void Locate(string value)
    {
        repository = value;
        WriteAddress();
    }

    /// <summary>
    /// Called by the where-choice group with true for this computer and false for a repository.
    /// </summary>
    private void PickWhere(bool isHere)
    {
        isOnThisComputer = isHere;
        WriteAddress();
    }

    /// <summary>
    /// Gives an error only when an address exists and IsRepositoryValid is false. A null
    /// RepositoryAddress shows no error, so an untouched field starts clean.
    /// </summary>
    private string? RepositoryError(SetupProjectAnswers answers)
    {
        return answers.RepositoryAddress is not null && answers.IsRepositoryValid is false
            ? Localizer["SetupProjectRepositoryNotValid"]
            : null;
    }

    /// <summary>
    /// Runs on the renderer's dispatcher because Changed can be raised from outside it, and returns
    /// without waiting for the update. It keeps the current path, including any culture prefix, and
    /// replaces only the query. For example, "/fr/setup" with a ShareLink query of "?here=1"
    /// becomes "/fr/setup?here=1". ReplaceState rewrites the current history entry instead of
    /// adding a new one.
    /// </summary>
    private void WriteAddress()
    {
        InvokeAsync(async () =>
        {
            var address = new Uri(NavigationManager.Uri).AbsolutePath;
            await history.ReplaceState(null, address + new Uri(Answers.ShareLink).Query);
        });
    }

    private void Render()
    {
        // Dispatches StateHasChanged through InvokeAsync so a Changed event from any context
        // re-renders safely.
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Captured once so the error text, the trust warning and SetupProjectGetIt all use the
        // same snapshot during this render.
        var answers = Answers;

        builder.OpenComponent<AppPageData>(0);
        builder.AddComponentParameter(1, "Title", (string)Localizer["SetupProjectTitle"]);
        builder.AddComponentParameter(2, "PageTitle", (string)Localizer["SetupProjectPageTitle"]);
        builder.AddComponentParameter(3, "Description", (string)Localizer["SetupProjectPageDescription"]);
        builder.CloseComponent();

        // IsFixed is true because state is a readonly field that is never replaced, so children
        // need no reference-change notifications.
        builder.OpenComponent<CascadingValue<NewProjectState>>(5);
        builder.AddComponentParameter(6, "Value", state);
        builder.AddComponentParameter(7, "IsFixed", true);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenElement(9, "div");
            page.AddAttribute(10, "class", "sp-page");
            // Marks the element for the page's scoped CSS.
            page.AddAttribute(11, "b-zgz4g5x4xz");

            page.OpenElement(12, "div");
            page.AddAttribute(13, "class", "sp-intro");
            page.AddAttribute(14, "b-zgz4g5x4xz");

            page.OpenComponent<BitText>(15);
            page.AddComponentParameter(16, "Typography", (BitTypography?)BitTypography.H3);
            page.AddComponentParameter(17, "Element", "h2");
            page.AddComponentParameter(18, "Class", "sp-title");
            page.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, (string)Localizer["SetupProjectTitle"])));
            page.CloseComponent();

            page.OpenComponent<BitText>(22);
            page.AddComponentParameter(23, "Typography", (BitTypography?)BitTypography.Body1);
            page.AddComponentParameter(24, "Foreground", (BitColorKind?)BitColorKind.Secondary);
            page.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, (string)Localizer["SetupProjectLede"])));
            page.CloseComponent();

            page.CloseElement();

            page.OpenComponent<NewProjectQuestion>(28);
            page.AddComponentParameter(29, "Title", (string)Localizer["SetupProjectWhereTitle"]);
            page.AddAttribute(30, "ChildContent", (RenderFragment)(question =>
            {
                question.OpenComponent<BitChoiceGroup<BitChoiceGroupOption<bool>, bool>>(31);
                question.AddComponentParameter(32, "Variant", (BitVariant?)BitVariant.Outline);
                question.AddComponentParameter(33, "Horizontal", true);
                question.AddComponentParameter(34, "FullWidth", true);
                question.AddComponentParameter(35, "Value", isOnThisComputer);
                question.AddComponentParameter(36, "OnChange", EventCallback.Factory.Create<bool>(this, isHere => PickWhere(isHere)));
                question.AddAttribute(37, "ChildContent", (RenderFragment)(options =>
                {
                    options.OpenComponent<BitChoiceGroupOption<bool>>(38);
                    options.AddComponentParameter(39, "Value", false);
                    options.AddComponentParameter(40, "Text", (string)Localizer["SetupProjectInRepository"]);
                    options.CloseComponent();

                    options.OpenComponent<BitChoiceGroupOption<bool>>(42);
                    options.AddComponentParameter(43, "Value", true);
                    options.AddComponentParameter(44, "Text", (string)Localizer["SetupProjectOnThisComputer"]);
                    options.CloseComponent();
                }));
                question.CloseComponent();

                // For this computer only the hint is rendered; the return skips the repository
                // field and the trust warning.
                if (isOnThisComputer)
                {
                    question.OpenComponent<BitText>(45);
                    question.AddComponentParameter(46, "Typography", (BitTypography?)BitTypography.Body2);
                    question.AddComponentParameter(47, "Foreground", (BitColorKind?)BitColorKind.Secondary);
                    question.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, (string)Localizer["SetupProjectOnThisComputerHint"])));
                    question.CloseComponent();
                    return;
                }

                // Immediate with a 300 ms debounce sends trimmed values while the user types,
                // instead of only on blur.
                question.OpenComponent<BitTextField>(50);
                question.AddComponentParameter(51, "Label", (string)Localizer["SetupProjectRepositoryLabel"]);
                question.AddComponentParameter(52, "Placeholder", "https://github.com/acme/Bluebird");
                question.AddComponentParameter(53, "Description", (string)Localizer["SetupProjectRepositoryHint"]);
                question.AddComponentParameter(54, "ErrorMessage", RepositoryError(answers));
                question.AddComponentParameter(55, "Value", repository);
                question.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Locate(value)));
                question.AddComponentParameter(57, "Immediate", true);
                question.AddComponentParameter(58, "DebounceTime", 300);
                question.AddComponentParameter(59, "Trim", true);
                question.AddComponentParameter(60, "Type", (BitInputType?)BitInputType.Url);
                question.AddComponentParameter(61, "InputMode", (BitInputMode?)BitInputMode.Url);
                question.AddComponentParameter(62, "AutoCorrect", (bool?)false);
                question.AddComponentParameter(63, "SpellCheck", (bool?)false);
                question.AddComponentParameter(64, "AutoCapitalize", "off");
                question.AddComponentParameter(65, "InputHtmlAttributes", ltrInput);
                question.AddComponentParameter(66, "FullWidth", true);
                question.CloseComponent();

                // Shown only for a valid repository. The address is wrapped in Unicode
                // first-strong-isolate and pop-directional-isolate marks so its direction does not
                // disturb the surrounding localized text.
                if (answers.IsRepositoryValid)
                {
                    question.OpenComponent<BitMessage>(67);
                    question.AddComponentParameter(68, "Color", (BitColor?)BitColor.Warning);
                    question.AddComponentParameter(69, "Variant", (BitVariant?)BitVariant.Outline);
                    question.AddComponentParameter(70, "Tinted", true);
                    question.AddComponentParameter(71, "Multiline", true);
                    question.AddComponentParameter(72, "Class", "sp-trust");
                    question.AddAttribute(73, "ChildContent", (RenderFragment)(message =>
                        message.AddContent(74, (string)Localizer["SetupProjectTrustWarning", "\u2068" + answers.RepositoryAddress + "\u2069"])));
                    question.CloseComponent();
                }
            }));
            page.CloseComponent();

            page.OpenComponent<NewProjectDevicesQuestion>(76);
            // Passes OffersLater as false to the devices question.
            page.AddComponentParameter(77, "OffersLater", false);
            page.CloseComponent();

            // Gets the same answers snapshot as the rest of this render.
            page.OpenComponent<SetupProjectGetIt>(79);
            page.AddComponentParameter(80, "Setup", answers);
            page.CloseComponent();

            page.OpenComponent<NewProjectHelp>(82);
            page.CloseComponent();

            page.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Both handlers are removed. Removing WriteAddress when the first render never subscribed
        // it does nothing.
        state.Changed -= Render;
        state.Changed -= WriteAddress;
        await base.DisposeAsync(disposing);
    }
}
