/*
 * Renders the technical part of the new-project form: a database choice, a files storage option,
 * offline support, a GitHub repository toggle and serving through Cloudflare. Each control reads
 * its current value from Answers and sends changes to Store, so the component keeps no answer
 * state of its own and shows whatever the answers hold on the next render. BuildRenderTree lays
 * out five question components and hands four of them a content fragment built by one of the
 * private Build methods. The database question shows only a note in try mode, and otherwise may
 * add a message for MySQL or SQL Server.
 */
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public class NewProjectTechnicalQuestion : NewProjectPartBase
{
    /// <summary>
    /// Passed unchanged to every question so the parent picks the heading level for all of them at
    /// once; defaults to "h3".
    /// </summary>
    [Parameter] public string HeadingElement { get; set; } = "h3";

    /// <summary>
    /// Looked up by key on every read of the property, not cached in a field.
    /// </summary>
    private static NewProjectTemplateOption FilesStorage => NewProjectTemplateOption.Find("filesStorage");

    /// <summary>
    /// Template options are held as strings, so Cloudflare counts as on only when the stored value
    /// is exactly "true"; any other value reads as off.
    /// </summary>
    private bool IsCloudflareOn => Answers.Option("cloudflare") == "true";

    /// <summary>
    /// Writes the same "true"/"false" strings that IsCloudflareOn compares against, keeping the two
    /// in step.
    /// </summary>
    private void SwitchCloudflare(bool isOn) => Store.SetTemplateOption("cloudflare", isOn ? "true" : "false");

    /// <summary>
    /// Every value not matched above, MySql included, falls to the last arm, so an enum member
    /// added later would show the MySQL text until it gets its own arm.
    /// </summary>
    private string DatabaseDescription(NewProjectDatabase database)
        => database switch
        {
            NewProjectDatabase.PostgreSql => Localizer["NewProjectPostgreSqlText"],
            NewProjectDatabase.Sqlite => Localizer["NewProjectSqliteText"],
            NewProjectDatabase.SqlServer => Localizer["NewProjectSqlServerText"],
            _ => Localizer["NewProjectMySqlText"],
        };

    /// <summary>
    /// Sequence numbers are fixed literals shared with the fragment methods below, which use the
    /// gaps between these numbers. The render diff matches frames by these numbers, so a new frame
    /// needs an unused number rather than a renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NewProjectQuestion>(0);
        builder.AddComponentParameter(1, "Title", (string)Localizer["NewProjectDatabaseTitle"]);
        builder.AddComponentParameter(2, "Topic", "database");
        builder.AddComponentParameter(3, "HeadingElement", HeadingElement);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildDatabaseContent);
        builder.CloseComponent();
        // Jumps to 51 because 5 to 50 belong to the database fragment and its options.
        builder.AddMarkupContent(51, "\n\n");

        builder.OpenComponent<NewProjectOptionQuestion>(52);
        builder.AddComponentParameter(53, "Option", FilesStorage);
        builder.AddComponentParameter(54, "DefaultBadge", Localizer["NewProjectRecommended"].Value);
        builder.AddComponentParameter(55, "HeadingElement", HeadingElement);
        builder.CloseComponent();
        builder.AddMarkupContent(56, "\n\n");

        builder.OpenComponent<NewProjectQuestion>(57);
        builder.AddComponentParameter(58, "Title", (string)Localizer["NewProjectOfflineTitle"]);
        builder.AddComponentParameter(59, "Topic", "offline");
        builder.AddComponentParameter(60, "HeadingElement", HeadingElement);
        builder.AddAttribute(61, "ChildContent", (RenderFragment)BuildOfflineContent);
        builder.CloseComponent();
        builder.AddMarkupContent(76, "\n\n");

        builder.OpenComponent<NewProjectQuestion>(77);
        builder.AddComponentParameter(78, "Title", (string)Localizer["NewProjectGitHubTitle"]);
        builder.AddComponentParameter(79, "Topic", "github");
        builder.AddComponentParameter(80, "HeadingElement", HeadingElement);
        builder.AddAttribute(81, "ChildContent", (RenderFragment)BuildGitHubContent);
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\n\n");

        builder.OpenComponent<NewProjectQuestion>(90);
        // Unlike the other questions, this one takes its title from NewProjectOptionTexts and sets
        // no Topic.
        builder.AddComponentParameter(91, "Title", NewProjectOptionTexts.Title(Localizer, "cloudflare"));
        builder.AddComponentParameter(92, "HeadingElement", HeadingElement);
        builder.AddAttribute(93, "ChildContent", (RenderFragment)BuildCloudflareContent);
        builder.CloseComponent();
    }

    private void BuildDatabaseContent(RenderTreeBuilder builder)
    {
        // In try mode only a note is shown, and the early return skips both the picker and the
        // database messages.
        if (Answers.IsTry)
        {
            builder.OpenComponent<BitText>(5);
            builder.AddComponentParameter(6, "Typography", (BitTypography?)BitTypography.Body2);
            builder.AddComponentParameter(7, "Foreground", (BitColorKind?)BitColorKind.Secondary);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, (string)Localizer["NewProjectDatabaseTryNote"])));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<BitChoiceGroup<BitChoiceGroupOption<NewProjectDatabase>, NewProjectDatabase>>(10);
        builder.AddComponentParameter(11, "AriaLabel", (string)Localizer["NewProjectDatabaseTitle"]);
        builder.AddComponentParameter(12, "Variant", (BitVariant?)BitVariant.Outline);
        builder.AddComponentParameter(13, "FullWidth", true);
        builder.AddComponentParameter(14, "Value", Answers.Database);
        // The lambda hands the picked value to Store. The shown selection comes from
        // Answers.Database, so it changes only after the stored answer changes and the component
        // renders again.
        builder.AddComponentParameter(15, "OnChange", EventCallback.Factory.Create<NewProjectDatabase>(this, database => Store.PickDatabase(database)));
        builder.AddAttribute(16, "ItemLabelTemplate", (RenderFragment<BitChoiceGroupOption<NewProjectDatabase>>)(option => label =>
        {
            label.OpenComponent<NewProjectChoiceLabel>(17);
            label.AddComponentParameter(18, "Text", option.Text);
            // The badge goes to whichever member equals the enum's default value, not to the first
            // option in the list, so reordering the options below does not move it.
            label.AddComponentParameter(19, "Badge", option.Value == default ? Localizer["NewProjectRecommended"].Value : null);
            label.AddComponentParameter(20, "Description", DatabaseDescription(option.Value));
            label.CloseComponent();
        }));
        // The options are given as child content, and the choice group builds its items from those
        // option components.
        builder.AddAttribute(21, "Options", (RenderFragment)BuildDatabaseOptions);
        builder.CloseComponent();

        // MySQL and SQL Server are mutually exclusive, so at most one of these messages is
        // rendered.
        if (Answers.Database == NewProjectDatabase.MySql)
        {
            builder.OpenComponent<BitMessage>(37);
            builder.AddComponentParameter(38, "Color", (BitColor?)BitColor.Warning);
            builder.AddComponentParameter(39, "Variant", (BitVariant?)BitVariant.Outline);
            builder.AddComponentParameter(40, "Tinted", true);
            builder.AddComponentParameter(41, "Multiline", true);
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(content => content.AddContent(43, (string)Localizer["NewProjectMySqlLicense"])));
            builder.CloseComponent();
            return;
        }

        if (Answers.Database == NewProjectDatabase.SqlServer)
        {
            builder.OpenComponent<BitMessage>(44);
            builder.AddComponentParameter(45, "Color", (BitColor?)BitColor.Info);
            builder.AddComponentParameter(46, "Variant", (BitVariant?)BitVariant.Outline);
            builder.AddComponentParameter(47, "Tinted", true);
            builder.AddComponentParameter(48, "Multiline", true);
            builder.AddAttribute(49, "ChildContent", (RenderFragment)(content => content.AddContent(50, (string)Localizer["NewProjectSqlServerWarning"])));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Each option takes three sequence numbers and each separator one more. For example,
    /// PostgreSQL uses 22 to open, 23 for Value and 24 for Text, so its separator takes 25 and
    /// SQLite starts at 26.
    /// </summary>
    private static void BuildDatabaseOptions(RenderTreeBuilder builder)
    {
        AddDatabaseOption(builder, 22, NewProjectDatabase.PostgreSql, "PostgreSQL");
        builder.AddMarkupContent(25, "\n                ");
        AddDatabaseOption(builder, 26, NewProjectDatabase.Sqlite, "SQLite");
        builder.AddMarkupContent(29, "\n                ");
        AddDatabaseOption(builder, 30, NewProjectDatabase.SqlServer, "SQL Server");
        builder.AddMarkupContent(33, "\n                ");
        AddDatabaseOption(builder, 34, NewProjectDatabase.MySql, "MySQL");
    }

    /// <summary>
    /// Uses sequence, sequence + 1 and sequence + 2, so a caller must leave at least three free
    /// numbers from the one it passes.
    /// </summary>
    private static void AddDatabaseOption(RenderTreeBuilder builder, int sequence, NewProjectDatabase value, string text)
    {
        builder.OpenComponent<BitChoiceGroupOption<NewProjectDatabase>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "Text", text);
        builder.CloseComponent();
    }

    private void BuildOfflineContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BitToggle>(62);
        builder.AddComponentParameter(63, "Inline", true);
        builder.AddComponentParameter(64, "FullWidth", true);
        builder.AddComponentParameter(65, "Label", (string)Localizer["NewProjectOfflineLabel"]);
        builder.AddComponentParameter(66, "Description", (string)Localizer["NewProjectOfflineText"]);
        // Bound to the stored offline answer; the toggle's OnChange forwards the new state to
        // Store instead of setting it here.
        builder.AddComponentParameter(67, "Value", Answers.IsOffline);
        builder.AddComponentParameter(68, "OnChange", EventCallback.Factory.Create<bool>(this, isOn => Store.SwitchOffline(isOn)));
        builder.CloseComponent();

        // The offline warning is tied to the stored answer, so it appears only after Store has
        // recorded the toggle as on and the component has rendered again.
        if (Answers.IsOffline)
        {
            builder.OpenComponent<BitMessage>(69);
            builder.AddComponentParameter(70, "Color", (BitColor?)BitColor.Warning);
            builder.AddComponentParameter(71, "Variant", (BitVariant?)BitVariant.Outline);
            builder.AddComponentParameter(72, "Tinted", true);
            builder.AddComponentParameter(73, "Multiline", true);
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(content => content.AddContent(75, (string)Localizer["NewProjectOfflineWarning"])));
            builder.CloseComponent();
        }
    }

    private void BuildGitHubContent(RenderTreeBuilder builder)
    {
        // Same pattern as the offline toggle, bound to the stored GitHub repository answer, with
        // no extra message.
        builder.OpenComponent<BitToggle>(82);
        builder.AddComponentParameter(83, "Inline", true);
        builder.AddComponentParameter(84, "FullWidth", true);
        builder.AddComponentParameter(85, "Label", (string)Localizer["NewProjectGitHubLabel"]);
        builder.AddComponentParameter(86, "Description", (string)Localizer["NewProjectGitHubText"]);
        builder.AddComponentParameter(87, "Value", Answers.HasGitHubRepo);
        builder.AddComponentParameter(88, "OnChange", EventCallback.Factory.Create<bool>(this, isOn => Store.SwitchGitHubRepo(isOn)));
        builder.CloseComponent();
    }

    private void BuildCloudflareContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BitToggle>(94);
        builder.AddComponentParameter(95, "Inline", true);
        builder.AddComponentParameter(96, "FullWidth", true);
        builder.AddComponentParameter(97, "Label", (string)Localizer["NewProjectServeThroughCloudflare"]);
        builder.AddComponentParameter(98, "Description", (string)Localizer["NewProjectServeThroughCloudflareText"]);
        // Reads the string-derived flag, and OnChange goes through SwitchCloudflare so only "true"
        // or "false" is ever written back.
        builder.AddComponentParameter(99, "Value", IsCloudflareOn);
        builder.AddComponentParameter(100, "OnChange", EventCallback.Factory.Create<bool>(this, isOn => SwitchCloudflare(isOn)));
        builder.CloseComponent();
    }
}
