/*
 * Renders a localized comparison table and two closing paragraphs under one wrapper div. Each
 * render reads Columns and Rows from the injected localizer. BuildRenderTree then writes a header
 * row with a blank corner cell, one body row per topic, and one cell per column, each showing an
 * icon and a sentence. IconOf and ColorOf turn each cell's mark into that icon. A cell's header
 * text and its "is-ours" class both come from the cell's position, so cell order in Rows must
 * match the order of Columns.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Bit.BlazorUI;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
#nullable enable

/// <summary>
/// Comparison table: a hosted builder and an empty project against bit Fabric,
/// topic by topic.
/// </summary>
public class AppHomeComparison : ComponentBase
{
    /// <summary>
    /// This is a valueless attribute added to every plain HTML element written below. The literal
    /// td markup repeats the same text, so both must change together.
    /// </summary>
    private const string ScopeId = "b-omxlj6df7p";

    #region Dependencies

    /// <summary>
    /// Columns and Rows read the localizer on every access, so each read builds new arrays and
    /// looks up every string again.
    /// </summary>
    [Inject]
    private IStringLocalizer<AppStrings> Localizer { get; set; } = default!;

    /// <summary>Id of the heading that labels the table (aria-labelledby).</summary>
    [Parameter]
    public string LabelledBy { get; set; } = "ah-compare-title";

    #endregion

    #region Properties

    /// <summary>Column headers; the topic column is left blank.</summary>
    private string[] Columns => [
        Localizer["AppHomeCompareHostedBuilder"],
        Localizer["AppHomeCompareEmptyProject"],
        "bit Fabric",
    ];

    /// <summary>Ordered rows; one icon tone + one sentence per column.</summary>
    private AppHomeComparisonRow[] Rows => [
        new(Topic: Localizer["AppHomeCompareOnDayOne"], Cells: [
            (AppHomeMark.Good, Localizer["AppHomeCompareHostedOnDayOne"]),
            (AppHomeMark.Bad, Localizer["AppHomeCompareEmptyOnDayOne"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareFabricOnDayOne"]),
        ]),
        new(Topic: Localizer["AppHomeCompareSecurity"], Cells: [
            (AppHomeMark.Bad, Localizer["AppHomeCompareHostedSecurity"]),
            (AppHomeMark.Bad, Localizer["AppHomeCompareEmptySecurity"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareFabricSecurity"]),
        ]),
        new(Topic: Localizer["AppHomeCompareYourCode"], Cells: [
            (AppHomeMark.Partly, Localizer["AppHomeCompareHostedCode"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareEmptyCode"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareFabricCode"]),
        ]),
        new(Topic: Localizer["AppHomeCompareYourPrompts"], Cells: [
            (AppHomeMark.Bad, Localizer["AppHomeCompareHostedPrompts"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareOnlyToYourAI"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareOnlyToYourAI"]),
        ]),
        new(Topic: Localizer["AppHomeCompareYourUsers"], Cells: [
            (AppHomeMark.Bad, Localizer["AppHomeCompareHostedUsers"]),
            (AppHomeMark.Partly, Localizer["AppHomeCompareEmptyUsers"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareFabricUsers"]),
        ]),
        new(Topic: Localizer["AppHomeCompareTraining"], Cells: [
            (AppHomeMark.Partly, Localizer["AppHomeCompareHostedTraining"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareEmptyTraining"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareFabricTraining"]),
        ]),
        new(Topic: Localizer["AppHomeCompareWhatYouPay"], Cells: [
            (AppHomeMark.Bad, Localizer["AppHomeCompareHostedPay"]),
            (AppHomeMark.Partly, Localizer["AppHomeCompareEmptyPay"]),
            (AppHomeMark.Good, Localizer["AppHomeCompareFabricPay"]),
        ]),
    ];

    #endregion

    #region Methods

    /// <summary>
    /// Bad, and any other mark that is neither Good nor Partly, falls to the discard arm and shows
    /// Cancel.
    /// </summary>
    private static string IconOf(AppHomeMark mark) => mark switch {
        AppHomeMark.Good => "CheckMark",
        AppHomeMark.Partly => "Warning",
        _ => "Cancel",
    };

    /// <summary>
    /// This pairs with IconOf for the same mark. For example, Partly gives the Warning icon in
    /// SevereWarning color, and unlisted marks give Error.
    /// </summary>
    private static BitColor ColorOf(AppHomeMark mark) => mark switch {
        AppHomeMark.Good => BitColor.Success,
        AppHomeMark.Partly => BitColor.SevereWarning,
        _ => BitColor.Error,
    };

    /// <summary>
    /// The sequence numbers are fixed per source position rather than per item, so every loop
    /// iteration reuses the same numbers for its elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ahx");
        builder.AddAttribute(2, ScopeId);

        // Columns is read once into a local because each cell indexes it for its data-label.
        // Reading the property each time would rebuild the array.
        var columns = Columns;

        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "ah-compare");
        builder.AddAttribute(5, "aria-labelledby", LabelledBy);
        builder.AddAttribute(6, "role", "table");
        builder.AddAttribute(7, ScopeId);

        // Header row: empty topic cell followed by one header per column.
        builder.OpenElement(8, "thead");
        builder.AddAttribute(9, "role", "rowgroup");
        builder.AddAttribute(10, ScopeId);
        builder.OpenElement(11, "tr");
        builder.AddAttribute(12, "role", "row");
        builder.AddAttribute(13, ScopeId);
        // AddMarkupContent takes raw HTML, so the scope attribute is written into the markup text
        // itself.
        builder.AddMarkupContent(14, "<td b-omxlj6df7p></td>");
        foreach (var column in columns)
        {
            builder.OpenElement(15, "th");
            builder.AddAttribute(16, "scope", "col");
            builder.AddAttribute(17, "role", "columnheader");
            builder.AddAttribute(18, ScopeId);
            builder.AddContent(19, column);
            builder.CloseElement();
        }
        // This closes the header tr, and the next line closes thead.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n        ");

        // Body: one row per topic, one cell per column.
        builder.OpenElement(21, "tbody");
        builder.AddAttribute(22, "role", "rowgroup");
        builder.AddAttribute(23, ScopeId);
        // Reading Rows here builds all seven topic rows once for this render.
        foreach (var row in Rows)
        {
            builder.OpenElement(24, "tr");
            builder.AddAttribute(25, "role", "row");
            builder.AddAttribute(26, ScopeId);

            builder.OpenElement(27, "th");
            builder.AddAttribute(28, "scope", "row");
            builder.AddAttribute(29, "role", "rowheader");
            builder.AddAttribute(30, ScopeId);
            builder.AddContent(31, row.Topic);
            builder.CloseElement();

            // Each cell looks up columns by the same index. This assumes no row has more cells
            // than there are columns; every row shown has three, matching three headers.
            for (var index = 0; index < row.Cells.Length; index++)
            {
                var (mark, text) = row.Cells[index];
                // Only the final cell counts as ours. With three cells, index 2 is ours, which
                // lines up with the "bit Fabric" header.
                var isOurs = index == row.Cells.Length - 1;

                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "role", "cell");
                // This repeats the column header on each cell. For example, index 0 carries the
                // hosted builder header text.
                builder.AddAttribute(34, "data-label", columns[index]);
                // When the value is null, Blazor omits the attribute, so only the last cell gets a
                // class attribute at all.
                builder.AddAttribute(35, "class", isOurs ? "is-ours" : null);
                builder.AddAttribute(36, ScopeId);

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "ah-compare-cell");
                builder.AddAttribute(39, ScopeId);

                // The icon gets no scope attribute; only plain elements carry it.
                builder.OpenComponent<BitIcon>(40);
                builder.AddComponentParameter(41, "IconName", IconOf(mark));
                builder.AddComponentParameter(42, "Color", (BitColor?)ColorOf(mark));
                builder.AddComponentParameter(43, "Class", "ah-compare-mark");
                builder.CloseComponent();

                builder.AddMarkupContent(44, "\n                                ");

                builder.OpenElement(45, "span");
                builder.AddAttribute(46, ScopeId);
                builder.AddContent(47, text);
                builder.CloseElement();

                // This closes the ah-compare-cell div, and the next line closes the td.
                builder.CloseElement();
                builder.CloseElement();
            }

            // This closes the topic row's tr after all of its cells.
            builder.CloseElement();
        }
        // This closes tbody, and the following close ends the table.
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(48, "\n    ");

        builder.OpenComponent<BitText>(49);
        builder.AddComponentParameter(50, "Typography", (BitTypography?)BitTypography.H4);
        builder.AddComponentParameter(51, "Element", "p");
        builder.AddComponentParameter(52, "Class", "ah-compare-promise");
        // Child content is passed as a RenderFragment that writes the localized promise text's
        // Value when BitText renders it.
        builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
            content.AddContent(54, Localizer["AppHomeComparePromise"].Value)));
        builder.CloseComponent();

        builder.AddMarkupContent(55, "\n    ");

        builder.OpenComponent<BitText>(56);
        builder.AddComponentParameter(57, "Typography", (BitTypography?)BitTypography.Body2);
        builder.AddComponentParameter(58, "Foreground", (BitColorKind?)BitColorKind.Secondary);
        builder.AddComponentParameter(59, "Class", "ah-compare-note");
        // Same pattern as the promise text, this time for the note shown in the secondary
        // foreground color.
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(content =>
            content.AddContent(61, Localizer["AppHomeCompareNote"].Value)));
        builder.CloseComponent();

        // This closes the wrapper div with class ahx, which holds the table and both paragraphs.
        builder.CloseElement();
    }

    #endregion
}
