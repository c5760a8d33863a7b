/*
 * Builds the last step of the new-project flow by hand with RenderTreeBuilder, turning the current
 * Answers into a page section with a heading, a phone note, the install steps, a list of needs, a
 * link to the setup page and a privacy note. The phone note offers a mailto link built by MailLink
 * and a copy button that calls CopyLink, which sets isLinkCopied so later renders show the copied
 * label. PlanSteps and ComputerNeed turn the answers into localized text for the steps component
 * and the needs list. Answers is read once at the start of each render, and every piece of text is
 * derived again on each render.
 */
using Bit.Butil;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Bit.Fabric.Shared.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectGetIt : NewProjectPartBase
{
    /// <summary>
    /// Tag used for the section title, which is rendered as the H5 typography style whatever tag is
    /// chosen here.
    /// </summary>
    [Parameter] public string HeadingElement { get; set; } = "h2";

    /// <summary>
    /// Only "h2" maps to "h4"; every other value, such as "h3", gives "h3".
    /// </summary>
    private string SubheadingElement => HeadingElement == "h2" ? "h4" : "h3";
    [AutoInject] private Clipboard clipboard = default!;
    /// <summary>
    /// Only CopyLink sets this, and nothing in this class sets it back, so the button keeps its
    /// copied label for the rest of the component's life.
    /// </summary>
    private bool isLinkCopied;

    /// <summary>
    /// The flag is set only after the write completes, so if WriteText throws, the button keeps its
    /// copy label.
    /// </summary>
    private async Task CopyLink()
    {
        await clipboard.WriteText(Answers.ShareLink);
        isLinkCopied = true;
    }

    /// <summary>
    /// Recomputed on every read, so the mail text always matches the current display name, share
    /// link and culture.
    /// </summary>
    private string MailLink
    {
        get
        {
            var a = Answers;
            var subject = Localizer["NewProjectMailSubject", a.DisplayName].Value;
            var body = Localizer["NewProjectMailBody", a.DisplayName, a.ShareLink].Value;
            // The mailto has no recipient, so the mail client asks for one; EscapeDataString keeps
            // spaces, "&" and "=" in the text from breaking the query, turning "a & b" into
            // "a%20%26%20b".
            return $"mailto:?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
        }
    }

    /// <summary>
    /// Any Computer value other than Windows or MacOs falls back to the Linux text; the cast turns
    /// the chosen localized entry into a plain string.
    /// </summary>
    private string ComputerNeed(NewProjectAnswers answers) => (string)(answers.Computer switch
    {
        NewProjectComputer.Windows => Localizer["NewProjectNeedWindows", answers.MemoryGb, answers.DiskGb],
        NewProjectComputer.MacOs => Localizer["NewProjectNeedMac", answers.MemoryGb, answers.DiskGb],
        _ => Localizer["NewProjectNeedLinux", answers.MemoryGb, answers.DiskGb],
    });

    /// <summary>
    /// A lazy iterator that yields 6 to 9 steps in a fixed order, and it is evaluated again each
    /// time it is enumerated.
    /// </summary>
    private IEnumerable<string> PlanSteps(NewProjectAnswers answers)
    {
        yield return Localizer["NewProjectPlanSdk"];
        yield return Localizer["NewProjectPlanTools"];
        if (answers.NeedsContainers)
        {
            // Picks the container tool by system: Podman on Windows, Colima on macOS, and Docker
            // for every other value.
            yield return answers.Computer switch
            {
                NewProjectComputer.Windows => Localizer["NewProjectPlanPodman"],
                NewProjectComputer.MacOs => Localizer["NewProjectPlanColima"],
                _ => Localizer["NewProjectPlanDocker"],
            };
        }
        yield return Localizer["NewProjectPlanCreate", answers.CodeName];
        if (answers.HasGitHubRepo) yield return Localizer["NewProjectPlanGitHub"];
        yield return Localizer["NewProjectPlanStart"];
        // Skipped when no devices are chosen, so no step names an empty list.
        if (answers.Devices.Count > 0) yield return Localizer["NewProjectPlanDevices", ListOf(answers.Devices.Select(DeviceName))];
        yield return Localizer["NewProjectPlanVsCode"];
        yield return Localizer["NewProjectPlanFailure"];
    }

    /// <summary>
    /// Sequence numbers are fixed literals, and each conditional branch uses its own numbers so the
    /// renderer's diff can match elements across renders when answers change.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var answers = Answers;
        // Only the upper bound of the minutes range is used, in the look-around text.
        var (_, to) = answers.Minutes;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "np-getit");
        builder.AddAttribute(2, "id", "np-get");
        // Points at the id given to the title text below, so assistive tools read the title as the
        // section's name.
        builder.AddAttribute(3, "aria-labelledby", "np-get-title");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "np-getit-head");
        builder.OpenComponent<BitText>(8);
        builder.AddComponentParameter(9, "Typography", (BitTypography?)BitTypography.H5);
        builder.AddComponentParameter(10, "Element", HeadingElement);
        builder.AddComponentParameter(11, "Id", "np-get-title");
        builder.AddComponentParameter(12, "Class", "np-getit-title");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(child =>
            child.AddContent(14, Localizer["NewProjectGetItTitle", answers.DisplayName].Value)));
        builder.CloseComponent();
        builder.OpenComponent<BitText>(16);
        builder.AddComponentParameter(17, "Typography", (BitTypography?)BitTypography.Body2);
        builder.AddComponentParameter(18, "Foreground", (BitColorKind?)BitColorKind.Secondary);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(child =>
            child.AddContent(20, Localizer["NewProjectGetItLead"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "np-phone-note");
        builder.OpenComponent<BitIcon>(25);
        builder.AddComponentParameter(26, "IconName", "CellPhone");
        builder.AddComponentParameter(27, "Class", "np-phone-note-icon");
        builder.CloseComponent();
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "np-phone-note-text");
        builder.OpenElement(32, "b");
        builder.AddContent(34, Localizer["NewProjectOnPhone"].Value);
        builder.CloseElement();
        builder.OpenElement(36, "span");
        builder.AddContent(38, Localizer["NewProjectOnPhoneText"].Value);
        builder.CloseElement();
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "np-phone-actions");
        builder.OpenComponent<BitButton>(43);
        builder.AddComponentParameter(44, "Size", (BitSize?)BitSize.Small);
        builder.AddComponentParameter(45, "IconName", "Mail");
        // Built from the current answers on each render.
        builder.AddComponentParameter(46, "Href", MailLink);
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(child =>
            child.AddContent(48, Localizer["NewProjectEmailIt"].Value)));
        builder.CloseComponent();
        builder.OpenComponent<BitButton>(50);
        builder.AddComponentParameter(51, "Size", (BitSize?)BitSize.Small);
        builder.AddComponentParameter(52, "Variant", (BitVariant?)BitVariant.Outline);
        builder.AddComponentParameter(53, "IconName", "Link");
        // Passing this as the receiver makes the component re-render after CopyLink finishes,
        // which is what switches the button label.
        builder.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<bool>(this, CopyLink));
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(child =>
            child.AddContent(56, isLinkCopied ? Localizer["NewProjectLinkCopied"].Value : Localizer["NewProjectCopyLink"].Value)));
        builder.CloseComponent();
        // Closes the actions row, the note text and the phone note, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<NewProjectLineSteps>(58);
        builder.AddComponentParameter(59, "Arguments", answers.BitNewArguments);
        builder.AddComponentParameter(60, "Name", answers.DisplayName);
        // The sequence is passed unevaluated, so the steps are produced only when the child
        // enumerates them.
        builder.AddComponentParameter(61, "PlanSteps", PlanSteps(answers));
        // The device sentence is appended after a single space only when at least one device is
        // chosen; otherwise only the time text appears.
        builder.AddAttribute(62, "LookAround", (RenderFragment)(child =>
        {
            child.AddContent(63, Localizer["NewProjectLookAroundText", to].Value);
            if (answers.Devices.Count > 0)
            {
                child.AddContent(64, " ");
                child.AddContent(65, Localizer["NewProjectToolsInBackground", ListOf(answers.Devices.Select(DeviceName))].Value);
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "np-needs");
        builder.OpenComponent<BitText>(70);
        builder.AddComponentParameter(71, "Typography", (BitTypography?)BitTypography.Subtitle2);
        builder.AddComponentParameter(72, "Element", SubheadingElement);
        builder.AddAttribute(73, "ChildContent", (RenderFragment)(child =>
            child.AddContent(74, Localizer["NewProjectNeedsTitle"].Value)));
        builder.CloseComponent();
        builder.OpenElement(76, "ul");
        builder.OpenElement(78, "li");
        // The computer line is always first, whatever else the answers add.
        builder.AddContent(80, ComputerNeed(answers));
        builder.CloseElement();
        if (answers.HasGitHubRepo)
        {
            builder.OpenElement(81, "li");
            builder.AddContent(83, Localizer["NewProjectNeedGitHub"].Value);
            builder.CloseElement();
        }
        // Only Sentry and AppInsights add a line; any other Errors value adds nothing.
        if (answers.Errors == NewProjectErrors.Sentry)
        {
            builder.OpenElement(84, "li");
            builder.AddContent(86, Localizer["NewProjectNeedSentry"].Value);
            builder.CloseElement();
        }
        else if (answers.Errors == NewProjectErrors.AppInsights)
        {
            builder.OpenElement(87, "li");
            builder.AddContent(89, Localizer["NewProjectNeedAppInsights"].Value);
            builder.CloseElement();
        }
        if (answers.NeedsXcode)
        {
            builder.OpenElement(90, "li");
            builder.AddContent(92, Localizer["NewProjectNeedXcode"].Value);
            builder.CloseElement();
        }
        if (answers.NeedsMacForIos)
        {
            builder.OpenElement(93, "li");
            builder.AddContent(95, Localizer["NewProjectNeedMacForIos"].Value);
            builder.CloseElement();
        }
        // The agent line is always last.
        builder.OpenElement(96, "li");
        builder.AddContent(98, Localizer["NewProjectNeedAgent"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(100, "p");
        builder.AddAttribute(101, "class", "np-elsewhere");
        builder.OpenComponent<BitIcon>(103);
        builder.AddComponentParameter(104, "IconName", "People");
        builder.AddComponentParameter(105, "Class", "np-elsewhere-icon");
        builder.CloseComponent();
        builder.OpenElement(107, "span");
        builder.OpenElement(109, "b");
        builder.AddContent(111, Localizer["NewProjectElsewhereTitle"].Value);
        builder.CloseElement();
        builder.AddContent(113, Localizer["NewProjectElsewhereText"].Value);
        builder.OpenComponent<BitLink>(115);
        // The setup link keeps the current culture in its URL.
        builder.AddComponentParameter(116, "Href", CultureInfoManager.GetCurrentCultureUrl("/setup"));
        builder.AddAttribute(117, "ChildContent", (RenderFragment)(child =>
            child.AddContent(118, Localizer["NewProjectElsewhereLink"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(120, "p");
        builder.AddAttribute(121, "class", "np-privacy");
        builder.OpenComponent<BitIcon>(123);
        builder.AddComponentParameter(124, "IconName", "Lock");
        builder.AddComponentParameter(125, "Class", "np-privacy-icon");
        builder.CloseComponent();
        builder.OpenElement(127, "span");
        builder.AddContent(129, Localizer["NewProjectPrivacy"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Closes the section opened at the start of the render.
        builder.CloseElement();
    }
}
