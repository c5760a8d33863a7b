/*
 * Renders a bottom sheet of beginner help for the new-project flow, chosen by the store's current
 * help topic. BuildRenderTree looks the topic up in Content, which maps each known topic string to
 * a HelpContent record of localized title, optional lead, advice and later texts, demo links and
 * question-answer pairs, and returns null for anything else. The panel is open exactly when that
 * lookup yields content, so the store's topic is the only open/close state the panel follows.
 * Closing the panel calls Close, which hands a null topic back to the store. RenderBody then emits
 * only the sections whose fields are filled, and RenderFaq fills the accordion with one option per
 * pair.
 */
using System.Collections.Generic;
using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

/// <summary>
/// The part reads Store and Localizer from NewProjectPartBase and keeps no fields of its own, so
/// every render recomputes the help content from the current topic.
/// </summary>
public class NewProjectHelp : NewProjectPartBase
{
    /// <summary>
    /// Wired as the panel's IsOpenChanged callback. Only a report of false acts, passing a null
    /// topic to Store.OpenHelp; a true value is ignored because openness is derived from the topic
    /// here, not stored.
    /// </summary>
    private void Close(bool isOpen)
    {
        // The next render recomputes IsOpen from Store.HelpTopic, so the panel stays shut only if
        // the store's topic then maps to no content.
        if (!isOpen)
            Store.OpenHelp(topic: null);
    }

    // Everything a beginner needs, per topic: a plain-English explanation,
    // where to look (the demos), and ready-made questions with real answers.
    private HelpContent? Content(string topic) => topic switch
    {
        "name" => new HelpContent(
            Localizer["NewProjectHelpNameTitle"], Localizer["NewProjectHelpNameLead"],
            Localizer["NewProjectHelpNameAdvice"], Localizer["NewProjectHelpNameLater"],
            Demos: [], Faq: [
                (Localizer["NewProjectFaqRename"], Localizer["NewProjectFaqRenameAnswer"]),
                (Localizer["NewProjectFaqEnglishLetters"], Localizer["NewProjectFaqEnglishLettersAnswer"]),
                (Localizer["NewProjectFaqKeepName"], Localizer["NewProjectFaqKeepNameAnswer"])]),

        "goal" => new HelpContent(
            Localizer["NewProjectHelpGoalTitle"], Localizer["NewProjectHelpGoalLead"],
            Localizer["NewProjectHelpGoalAdvice"], Localizer["NewProjectHelpGoalLater"],
            Demos: [(Localizer["NewProjectDemoSamplePages"], "https://todo.demo.example/todo")],
            Faq: [
                (Localizer["NewProjectFaqTryToReal"], Localizer["NewProjectFaqTryToRealAnswer"]),
                (Localizer["NewProjectFaqRealInstallsMore"], Localizer["NewProjectFaqRealInstallsMoreAnswer"]),
                (Localizer["NewProjectFaqGoalCost"], Localizer["NewProjectFaqGoalCostAnswer"])]),

        "start" => new HelpContent(
            Localizer["NewProjectHelpStartTitle"], Localizer["NewProjectHelpStartLead"],
            Localizer["NewProjectHelpStartAdvice"], Localizer["NewProjectHelpStartLater"],
            Demos:
            [
                (Localizer["NewProjectDemoAdminPanel"], "https://adminpanel.demo.example"),
                (Localizer["NewProjectDemoStore"], "https://sales.demo.example"),
            ],
            Faq: [
                (Localizer["NewProjectFaqAdminPanel"], Localizer["NewProjectFaqAdminPanelAnswer"]),
                (Localizer["NewProjectFaqStore"], Localizer["NewProjectStartStoreText"]),
                (Localizer["NewProjectFaqBoth"], Localizer["NewProjectFaqBothAnswer"]),
                (Localizer["NewProjectFaqCodeMine"], Localizer["NewProjectFaqCodeMineAnswer"])]),

        "customers" => new HelpContent(
            Localizer["NewProjectCustomersMany"], Localizer["NewProjectHelpCustomersLead"],
            Localizer["NewProjectHelpCustomersAdvice"], Localizer["NewProjectHelpCustomersLater"],
            Demos: [(Localizer["NewProjectDemoTenants"], "https://adminpanel.demo.example")],
            Faq: [
                (Localizer["NewProjectFaqTryDemo"], Localizer["NewProjectFaqTryDemoAnswer"]),
                (Localizer["NewProjectFaqDataApart"], Localizer["NewProjectFaqDataApartAnswer"]),
                (Localizer["NewProjectFaqCustomersLater"], Localizer["NewProjectFaqCustomersLaterAnswer"])]),

        "features" => new HelpContent(
            Localizer["NewProjectHelpFeaturesTitle"], Localizer["NewProjectHelpFeaturesLead"],
            Localizer["NewProjectHelpFeaturesAdvice"], Localizer["NewProjectHelpFeaturesLater"],
            Demos: [],
            Faq: [
                (Localizer["NewProjectFaqAssistantCost"], Localizer["NewProjectFaqAssistantCostAnswer"]),
                (Localizer["NewProjectFaqAssistantNotBuilder"], Localizer["NewProjectFaqAssistantNotBuilderAnswer"]),
                (Localizer["NewProjectFaqPushCost"], Localizer["NewProjectFaqPushCostAnswer"])]),

        "errors" => new HelpContent(
            Localizer["NewProjectHelpErrorsTitle"], Localizer["NewProjectHelpErrorsLead"],
            Localizer["NewProjectHelpErrorsAdvice"], Localizer["NewProjectHelpErrorsLater"],
            Demos: [],
            Faq: [
                (Localizer["NewProjectFaqErrorsCost"], Localizer["NewProjectFaqErrorsCostAnswer"]),
                (Localizer["NewProjectFaqErrorsAccount"], Localizer["NewProjectFaqErrorsAccountAnswer"]),
                (Localizer["NewProjectFaqErrorsSeen"], Localizer["NewProjectFaqErrorsSeenAnswer"]),
                (Localizer["NewProjectFaqErrorsLater"], Localizer["NewProjectFaqErrorsLaterAnswer"])]),

        "devices" => new HelpContent(
            Localizer["NewProjectHelpDevicesTitle"], Localizer["NewProjectHelpDevicesLead"],
            Localizer["NewProjectHelpDevicesAdvice"], Localizer["NewProjectHelpDevicesLater"],
            Demos: [],
            Faq: [
                (Localizer["NewProjectFaqPhone"], Localizer["NewProjectFaqPhoneAnswer"]),
                (Localizer["NewProjectFaqLoseApps"], Localizer["NewProjectFaqLoseAppsAnswer"]),
                (Localizer["NewProjectFaqIphoneOnWindows"], Localizer["NewProjectFaqIphoneOnWindowsAnswer"]),
                (Localizer["NewProjectFaqAndroidNeeds"], Localizer["NewProjectFaqAndroidNeedsAnswer"])]),

        "database" => new HelpContent(
            Localizer["NewProjectHelpDatabaseTitle"], Localizer["NewProjectHelpDatabaseLead"],
            Localizer["NewProjectHelpDatabaseAdvice"], Localizer["NewProjectHelpDatabaseLater"],
            Demos: [],
            Faq: [
                (Localizer["NewProjectFaqInstallDatabase"], Localizer["NewProjectFaqInstallDatabaseAnswer"]),
                (Localizer["NewProjectFaqSqlServer"], Localizer["NewProjectFaqSqlServerAnswer"]),
                (Localizer["NewProjectFaqMySql"], Localizer["NewProjectMySqlLicense"])]),

        "github" => new HelpContent(
            Localizer["NewProjectHelpGitHubTitle"], Localizer["NewProjectHelpGitHubLead"],
            Localizer["NewProjectHelpGitHubAdvice"], Localizer["NewProjectHelpGitHubLater"],
            Demos: [],
            Faq: [
                (Localizer["NewProjectFaqWhoSeesCode"], Localizer["NewProjectFaqWhoSeesCodeAnswer"]),
                (Localizer["NewProjectFaqGitLab"], Localizer["NewProjectFaqGitLabAnswer"])]),

        "offline" => new HelpContent(
            Localizer["NewProjectHelpOfflineTitle"], Localizer["NewProjectHelpOfflineLead"],
            Localizer["NewProjectHelpOfflineAdvice"], Localizer["NewProjectHelpOfflineLater"],
            Demos: [(Localizer["NewProjectDemoOffline"], "https://todo-offline.demo.example")],
            Faq: [
                (Localizer["NewProjectFaqOfflineSync"], Localizer["NewProjectFaqOfflineSyncAnswer"]),
                (Localizer["NewProjectFaqOfflineSize"], Localizer["NewProjectFaqOfflineSizeAnswer"]),
                (Localizer["NewProjectFaqOfflineLater"], Localizer["NewProjectFaqOfflineLaterAnswer"])]),

        "line" => new HelpContent(
            Localizer["NewProjectHelpLineTitle"], Localizer["NewProjectHelpLineLead"],
            Advice: null, Later: null, Demos: [],
            Faq: [
                (Localizer["NewProjectFaqLineSafe"], Localizer["NewProjectFaqLineSafeAnswer"]),
                (Localizer["NewProjectFaqLineChanges"], Localizer["NewProjectFaqLineChangesAnswer"]),
                (Localizer["NewProjectFaqLineAdmin"], Localizer["NewProjectFaqLineAdminAnswer"]),
                (Localizer["NewProjectFaqLineFails"], Localizer["NewProjectFaqLineFailsAnswer"])]),

        "general" => new HelpContent(
            Localizer["NewProjectHelpGeneralTitle"], Lead: null, Advice: null, Later: null, Demos: [],
            Faq: [
                (Localizer["NewProjectFaqCode"], Localizer["NewProjectFaqCodeAnswer"]),
                (Localizer["NewProjectFaqAccount"], Localizer["NewProjectFaqAccountAnswer"]),
                (Localizer["NewProjectFaqCost"], Localizer["NewProjectFaqCostAnswer"]),
                (Localizer["NewProjectFaqReady"], Localizer["NewProjectFaqReadyAnswer"]),
                (Localizer["NewProjectFaqWhatWeSee"], Localizer["NewProjectFaqWhatWeSeeAnswer"]),
                (Localizer["NewProjectFaqDisappears"], Localizer["NewProjectFaqDisappearsAnswer"]),
                (Localizer["NewProjectFaqComputer"], Localizer["NewProjectFaqComputerAnswer"]),
                (Localizer["NewProjectFaqOnPhone"], Localizer["NewProjectFaqOnPhoneAnswer"])]),

        _ => null
    };

    /// <summary>
    /// Builds one BitPanel whose parameters are all derived from the looked-up content on each
    /// render. Sequence numbers 0 to 9 are fixed literals so the renderer can match frames across
    /// renders; the body fragment continues from 10.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null or unrecognised topic falls to the discard arm of the switch and gives null; for
        // example a topic of "faq" yields no content and therefore a closed panel.
        var content = Content(Store.HelpTopic);

        // The body is a lambda capturing this render's content, so the panel runs it with its own
        // builder when it draws its child content; RenderBody still checks for null itself.
        RenderFragment body = panel => RenderBody(panel, content);

        builder.OpenComponent<BitPanel>(0);
        // True exactly when the topic matched an arm of Content, which ties the panel's visibility
        // to the store's topic.
        builder.AddComponentParameter(1, "IsOpen", content is not null);
        // Creating the callback with this as receiver makes the component re-render after Close
        // runs, so the new topic is read at once.
        builder.AddComponentParameter(2, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, Close));
        builder.AddComponentParameter(3, "Placement", (BitPlacement?)BitPlacement.Bottom);
        builder.AddComponentParameter(4, "Size", (double?)440);
        builder.AddComponentParameter(5, "ModeFull", true);
        builder.AddComponentParameter(6, "ShowCloseButton", true);
        builder.AddComponentParameter(7, "CloseButtonTitle", (string)Localizer["Close"]);
        // The null-conditional keeps HeaderText null when no topic matches, the same case in which
        // IsOpen is false.
        builder.AddComponentParameter(8, "HeaderText", content?.Title);
        builder.AddComponentParameter(9, "ChildContent", body);
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the body wrapper and, inside it, each section only when its field carries data, in a
    /// fixed order: lead, advice card, later card, demo buttons, FAQ heading and accordion, then
    /// the contact line that every non-null content gets. For example "general" has only a title
    /// and eight questions, so its body is the FAQ block plus the contact line; "line" adds the
    /// lead paragraph before its four questions.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder, HelpContent? content)
    {
        // Guard for the closed state, since the fragment is passed to the panel even when IsOpen
        // is false.
        if (content is null)
            return;

        // Every section below is nested in this np-help div, which is closed only after the
        // contact paragraph.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "np-help");

        // Lead is null for "general", so that topic opens straight on its questions.
        if (content.Lead is not null)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "np-help-lead");
            builder.AddContent(14, content.Lead);
            builder.CloseElement();
        }

        // The advice card pairs a lightbulb icon with a localized bold label and the topic's own
        // advice text; "line" and "general" pass null and get no card.
        if (content.Advice is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "np-help-card");
            builder.OpenComponent<BitIcon>(17);
            builder.AddComponentParameter(18, "IconName", "Lightbulb");
            builder.AddComponentParameter(19, "Class", "np-help-card-icon");
            builder.CloseComponent();
            builder.OpenElement(20, "div");
            builder.OpenElement(21, "b");
            builder.AddContent(22, (string)Localizer["NewProjectHelpAdvice"]);
            builder.CloseElement();
            builder.OpenElement(23, "span");
            builder.AddContent(24, content.Advice);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The later card shows fixed localized explanation text and then the topic's Later string
        // inside a q element styled as a prompt, so only the topic-specific part appears quoted.
        if (content.Later is not null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "np-help-card");
            builder.OpenComponent<BitIcon>(27);
            builder.AddComponentParameter(28, "IconName", "History");
            builder.AddComponentParameter(29, "Class", "np-help-card-icon");
            builder.CloseComponent();
            builder.OpenElement(30, "div");
            builder.OpenElement(31, "b");
            builder.AddContent(32, (string)Localizer["NewProjectHelpLater"]);
            builder.CloseElement();
            builder.OpenElement(33, "span");
            builder.AddContent(34, (string)Localizer["NewProjectHelpLaterText"]);
            builder.CloseElement();
            builder.OpenElement(35, "q");
            builder.AddAttribute(36, "class", "np-help-prompt");
            builder.AddContent(37, content.Later);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Every arm of Content passes a list, empty when a topic has no demos, so Count is read
        // without a null check.
        if (content.Demos.Count > 0)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "np-help-demos");
            // Each (text, url) pair becomes a small outline button opening its link in a new tab;
            // "start" yields two buttons, "goal", "customers" and "offline" one each.
            foreach (var (text, url) in content.Demos)
            {
                // The label fragment captures this iteration's text; a foreach variable is fresh
                // per iteration, so each button shows its own label rather than the last one.
                RenderFragment label = b => b.AddContent(0, text);

                builder.OpenComponent<BitButton>(40);
                builder.AddComponentParameter(41, "Variant", (BitVariant?)BitVariant.Outline);
                builder.AddComponentParameter(42, "Size", (BitSize?)BitSize.Small);
                builder.AddComponentParameter(43, "IconName", "OpenInNewWindow");
                builder.AddComponentParameter(44, "Href", url);
                builder.AddComponentParameter(45, "Target", "_blank");
                builder.AddComponentParameter(46, "ChildContent", label);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // Heading and accordion appear together or not at all; every topic in Content has at least
        // two questions, so for the listed topics both are always rendered.
        if (content.Faq.Count > 0)
        {
            RenderFragment faqTitle = b => b.AddContent(0, (string)Localizer["NewProjectHelpFaq"]);
            // The items are built by RenderFaq inside the accordion's child content, with their
            // own sequence numbers starting again at 0.
            RenderFragment faqItems = b => RenderFaq(b, content);

            builder.OpenComponent<BitText>(47);
            builder.AddComponentParameter(48, "Typography", (BitTypography?)BitTypography.Subtitle1);
            builder.AddComponentParameter(49, "Element", "h3");
            builder.AddComponentParameter(50, "Class", "np-help-faq-title");
            builder.AddComponentParameter(51, "ChildContent", faqTitle);
            builder.CloseComponent();

            // Heading level 4 sits the questions one level under the h3 FAQ title above.
            builder.OpenComponent<BitAccordionList<BitAccordionListOption>>(52);
            builder.AddComponentParameter(53, "HeadingLevel", (int?)4);
            builder.AddComponentParameter(54, "Size", (BitSize?)BitSize.Small);
            builder.AddComponentParameter(55, "Joined", true);
            // Only the item title class is set, so questions get the np-help-faq-question style
            // while other accordion parts are left unset.
            builder.AddComponentParameter(56, "Classes", new BitAccordionListClassStyles { ItemTitle = "np-help-faq-question" });
            builder.AddComponentParameter(57, "ChildContent", faqItems);
            builder.CloseComponent();
        }

        // The contact line sits outside every conditional, so it ends the body of every topic; a
        // plain space separates the localized lead-in from the link.
        RenderFragment writeToUs = b => b.AddContent(0, (string)Localizer["NewProjectHelpWriteToUs"]);

        builder.OpenElement(58, "p");
        builder.AddAttribute(59, "class", "np-help-contact");
        builder.AddContent(60, (string)Localizer["NewProjectHelpStillNotSure"]);
        builder.AddContent(61, " ");
        builder.OpenComponent<BitLink>(62);
        builder.AddComponentParameter(63, "Href", "mailto:info@demo.example");
        builder.AddComponentParameter(64, "ChildContent", writeToUs);
        builder.CloseComponent();
        builder.AddContent(65, (string)Localizer["NewProjectHelpPersonAnswers"]);
        builder.CloseElement();

        // Closes the np-help div; each section above closes every element and component it opens,
        // so the frames stay balanced whichever sections were skipped.
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one accordion option per question-answer pair in list order. Sequence numbers 0 to 3
    /// repeat on each loop pass, since they mark the same source position every time.
    /// </summary>
    private void RenderFaq(RenderTreeBuilder builder, HelpContent content)
    {
        // An index loop is used because the index feeds each option's Key.
        for (var index = 0; index < content.Faq.Count; index++)
        {
            var (question, answer) = content.Faq[index];

            // The answer fragment wraps the text in a paragraph with the answer class; the
            // deconstructed locals are fresh each iteration, so every fragment keeps its own
            // answer.
            RenderFragment answerFragment = b =>
            {
                b.OpenElement(0, "p");
                b.AddAttribute(1, "class", "np-help-answer");
                b.AddContent(2, answer);
                b.CloseElement();
            };

            builder.OpenComponent<BitAccordionListOption>(0);
            // The key combines topic and position, e.g. the third "devices" question gets
            // "devices-2", so options from different topics never share a key at equal index.
            builder.AddComponentParameter(1, "Key", $"{Store.HelpTopic}-{index}");
            builder.AddComponentParameter(2, "Title", question);
            builder.AddComponentParameter(3, "ChildContent", answerFragment);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Immutable record built per render by Content. Title is always set; Lead, Advice and Later
    /// are null when a topic has none, which RenderBody uses to skip sections. Demos holds link
    /// label and address pairs, and Faq holds question and answer pairs in display order.
    /// </summary>
    private sealed record HelpContent(
        string Title,
        string? Lead,
        string? Advice,
        string? Later,
        IReadOnlyList<(string Text, string Url)> Demos,
        IReadOnlyList<(string Question, string Answer)> Faq);
}
