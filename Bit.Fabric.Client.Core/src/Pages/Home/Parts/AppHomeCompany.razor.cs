/*
 * Renders a two-card trust block: a company facts card and a team card. The first card's
 * definition list takes its rows from the Company tuples, showing each detail as a link when the
 * tuple has an Href and as plain text otherwise. The second card lists number and label pairs from
 * AppHomeNumbers.Of and ends with an external link. HeadingElement sets the HTML element of both
 * card headings.
 */
using Bit.BlazorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.Parts;

public class AppHomeCompany : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> Localizer { get; set; } = default!;

    [Parameter] public string HeadingElement { get; set; } = "h3";

    /// <summary>
    /// Built anew on each access, so labels follow the current localizer culture. A null Href means
    /// the detail is shown as plain text.
    /// </summary>
    private (string Label, string Detail, string? Href)[] Company =>
    [
        (Localizer["TrustCompanyName"], "Example Company", null),
        (Localizer["TrustCompanyAddress"], "Example Street 1, 0000 AA Example City, Example Country", null),
        (Localizer["TrustCompanyKvk"], "00000000", null),
        (Localizer["TrustCompanyVat"], "XX000000000B00", null),
        (Localizer["TrustCompanyContact"], "info@company.example", "mailto:info@company.example")
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ahco");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ahco-card");
        builder.OpenComponent<BitText>(4);
        builder.AddComponentParameter(5, "Typography", (BitTypography?)BitTypography.H6);
        builder.AddComponentParameter(6, "Element", HeadingElement);
        // This id is what the facts list below names as its accessible label, so the two values
        // must match.
        builder.AddComponentParameter(7, "Id", "ahco-company-title");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, (string)Localizer["TrustCompany"])));
        builder.CloseComponent();
        builder.AddMarkupContent(10, " ");

        builder.OpenElement(11, "dl");
        builder.AddAttribute(12, "class", "ahco-facts");
        builder.AddAttribute(13, "aria-labelledby", "ahco-company-title");
        foreach (var (label, detail, href) in Company)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "ahco-fact");
            // Rows are keyed by their localized label. Two rows with the same label would be
            // duplicate sibling keys, which the renderer rejects.
            builder.SetKey(label);
            builder.OpenElement(16, "dt");
            builder.AddContent(17, label);
            builder.CloseElement();
            builder.AddMarkupContent(18, " ");
            builder.OpenElement(19, "dd");
            if (href is null)
            {
                // The bdi isolates the detail's text direction, so an address or code keeps its
                // own order inside right-to-left text.
                builder.OpenElement(20, "bdi");
                builder.AddContent(21, detail);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<BitLink>(22);
                builder.AddComponentParameter(23, "Href", href);
                builder.AddAttribute(24, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenElement(25, "bdi");
                    b.AddContent(26, detail);
                    b.CloseElement();
                }));
                builder.CloseComponent();
            }
            // Closes the dd, then the row's div.
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the dl, then the company card.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "ahco-card");
        builder.OpenComponent<BitText>(30);
        builder.AddComponentParameter(31, "Typography", (BitTypography?)BitTypography.H6);
        builder.AddComponentParameter(32, "Element", HeadingElement);
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(b => b.AddContent(34, (string)Localizer["TrustTeam"])));
        builder.CloseComponent();
        builder.AddMarkupContent(35, " ");

        builder.OpenElement(36, "ul");
        builder.AddAttribute(37, "class", "ahco-numbers");
        builder.AddAttribute(38, "aria-label", (string)Localizer["AppHomeNumbersLabel"]);
        // Each entry is a value with its label, and the label again serves as the row key, so
        // labels here must also be distinct.
        foreach (var (value, label) in AppHomeNumbers.Of(Localizer))
        {
            builder.OpenElement(39, "li");
            builder.SetKey(label);
            builder.OpenElement(40, "strong");
            builder.OpenElement(41, "bdi");
            // Forces left-to-right order for the value so digits and symbols are not reordered in
            // a right-to-left page.
            builder.AddAttribute(42, "dir", "ltr");
            builder.AddContent(43, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddContent(44, " ");
            builder.AddContent(45, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(46, " ");

        // The external link opens in a new tab and sits as the last item inside the team card.
        builder.OpenComponent<BitLink>(47);
        builder.AddComponentParameter(48, "Href", "https://github.com/example-org/example-repo");
        builder.AddComponentParameter(49, "Target", "_blank");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(b => b.AddContent(51, (string)Localizer["AppHomeSelvaVexIsBuiltOnNorleTecOpenOn"])));
        builder.CloseComponent();
        // Closes the team card.
        builder.CloseElement();

        // Closes the outer ahco wrapper.
        builder.CloseElement();
    }
}
