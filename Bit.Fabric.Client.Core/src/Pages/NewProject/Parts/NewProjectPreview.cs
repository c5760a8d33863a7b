/*
 * Builds a decorative mockup of the new project as a hand-written render tree: a browser frame and
 * a phone frame, each with an app header and a body picked by the Start answer (Admin gets tiles
 * and a chart, Store gets a product grid, and anything else gets a welcome card). Optional pieces
 * (tenant picker, bell, live badge, sample note, assistant chip) appear only when the matching
 * answer flag is set. The helpers each use a fixed block of sequence numbers from the base they
 * are given, and callers space the bases so the blocks never overlap. Every element and raw markup
 * fragment carries the Scope attribute so the isolated stylesheet applies to it.
 */
using System.Collections.Generic;
using System.Linq;
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

/// <summary>
/// A simulated preview to suit the chosen <see cref="NewProjectStart">start point</see>, on a
/// browser chrome with a simulated phone alongside. Only the <em>structure</em> comes from the
/// chosen features (dashboard bars, storefront products, welcome card); every visible string in
/// the preview is itself a sample, so all of it is localized.
/// </summary>
public partial class NewProjectPreview : NewProjectPartBase
{
    // Scope attribute of the component's isolated stylesheet.
    private const string Scope = "b-wwvij6pgcv";

    // Mockup bar heights of the sample revenue dashboard (CSS style order).
    private static readonly int[] barHeights = [42, 58, 50, 72, 64, 86, 78];

    /// <summary>
    /// Takes the first character of DisplayName and upper-cases it with invariant culture, e.g.
    /// "shop" gives "S"; an empty DisplayName makes the range throw, so a non-empty name is a
    /// precondition.
    /// </summary>
    private static string Initial(NewProjectAnswers answers) => answers.DisplayName[..1].ToUpperInvariant();

    /// <summary>
    /// The localizer's indexer returns a LocalizedString, which converts implicitly to its text
    /// here.
    /// </summary>
    private string Text(string key) => Localizer[key];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var a = Answers;

        // The figure root is closed by the last CloseElement of the method, and the stage opened
        // next is closed by the one before it.
        Open(builder, 0, "figure", "np-preview");
        Open(builder, 3, "div", "np-preview-stage");
        // Marks the whole mockup as hidden from assistive technology, since its content is only
        // sample text.
        builder.AddAttribute(6, "aria-hidden", "true");

        // Browser with the desktop app.
        Open(builder, 10, "div", "np-browser");
        // Raw markup bypasses the scoping that builder attributes get, so Scope is written into
        // each tag by hand as a bare attribute.
        builder.AddMarkupContent(13,
            $"<div class=\"np-browser-bar\" {Scope}><span class=\"np-dot\" {Scope}></span><span class=\"np-dot\" {Scope}></span><span class=\"np-dot\" {Scope}></span> <span class=\"np-browser-address\" {Scope}></span></div>");
        Open(builder, 20, "div", "np-app");

        // AppIdentity takes 30..38, so the tenant picker can start at 40 without a clash.
        Open(builder, 23, "div", "np-app-top");
        AppIdentity(builder, 30, a);
        if (a.IsMultiTenant)
        {
            Open(builder, 40, "span", "np-app-tenant");
            builder.AddContent(43, Text("NewProjectSampleCompany"));
            builder.AddContent(44, " ");
            Icon(builder, 45, "ChevronDown");
            builder.CloseElement();
        }
        builder.AddMarkupContent(50, $"<span class=\"np-app-gap\" {Scope}></span>");
        if (a.HasPush)
        {
            Open(builder, 51, "span", "np-app-bell");
            Icon(builder, 54, "Ringer");
            builder.CloseElement();
        }
        // The avatar initials are a fixed literal and are not localized.
        builder.AddMarkupContent(60, $"<span class=\"np-app-avatar\" {Scope}>SA</span>");
        builder.CloseElement();

        Open(builder, 70, "div", "np-app-body");
        // Only Admin and Store have their own cases; every other start value falls through to the
        // welcome card.
        switch (a.Start)
        {
            case NewProjectStart.Admin:
                Open(builder, 80, "div", "np-tiles");
                // Each Tile uses seven numbers, so the bases 83, 90 and 97 give the blocks 83..89,
                // 90..96 and 97..103.
                Tile(builder, 83, "NewProjectSampleRevenue", "€12,480");
                Tile(builder, 90, "NewProjectSampleOrders", "318");
                Tile(builder, 97, "NewProjectSampleCustomers", "1,204");
                builder.CloseElement();

                Open(builder, 110, "div", "np-chart");
                // All seven bars share the sequence numbers 113..115, which is the expected
                // pattern for elements emitted inside a loop.
                Bars(builder, 113, barHeights);
                if (a.HasLiveDashboard)
                {
                    // The live badge sits inside the chart element, after the bars.
                    Open(builder, 120, "span", "np-live");
                    builder.AddMarkupContent(123, $"<span class=\"np-live-dot\" {Scope}></span>");
                    builder.AddContent(124, Text("NewProjectSampleLive"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;

            case NewProjectStart.Store:
                Open(builder, 130, "div", "np-products");
                // Six identical placeholder cards, all sharing sequence number 133.
                for (var i = 0; i < 6; i++)
                {
                    builder.AddMarkupContent(133,
                        $"<div class=\"np-product\" {Scope}><span class=\"np-product-photo\" {Scope}></span><span class=\"np-line\" {Scope}></span><span class=\"np-line is-short\" {Scope}></span></div>");
                }
                builder.CloseElement();
                break;

            default:
                Open(builder, 140, "div", "np-welcome");
                // This bold element gets only the scope attribute and no class.
                builder.OpenElement(143, "b");
                builder.AddAttribute(144, Scope);
                builder.AddContent(145, Text("NewProjectSampleWelcome"));
                builder.CloseElement();
                Row(builder, 150, "Contact", "NewProjectSampleProfile");
                Row(builder, 160, "Lock", "NewProjectSamplePasskeys");
                Row(builder, 170, "Globe", "NewProjectSampleLanguages");
                builder.CloseElement();
                break;
        }
        // The sample note is placed inside the app body, after whichever body variant was
        // rendered.
        if (a.IsTry)
        {
            Open(builder, 180, "span", "np-sample");
            builder.AddContent(183, Text("NewProjectSampleTodo"));
            builder.CloseElement();
        }
        // Closes the app body; the assistant chip below goes into the app itself, and the two
        // closes after it end the app and the browser.
        builder.CloseElement();

        if (a.HasAssistant)
        {
            Open(builder, 190, "span", "np-chat");
            Icon(builder, 193, "ChatBot");
            builder.AddContent(196, Text("NewProjectSampleAsk"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Phone with the mobile app.
        Open(builder, 200, "div", "np-phone");
        builder.AddMarkupContent(203, $"<span class=\"np-phone-notch\" {Scope}></span>");
        Open(builder, 204, "div", "np-app-top is-phone");
        AppIdentity(builder, 207, a);
        builder.CloseElement();

        // The phone shows a smaller version of the same three-way choice.
        Open(builder, 220, "div", "np-phone-body");
        if (a.Start == NewProjectStart.Admin)
        {
            Tile(builder, 223, "NewProjectSampleRevenue", "€12,480");
            Open(builder, 230, "div", "np-chart is-phone");
            // Take(5) keeps the first five heights: 42, 58, 50, 72 and 64.
            Bars(builder, 233, barHeights.Take(5));
            builder.CloseElement();
        }
        else if (a.Start == NewProjectStart.Store)
        {
            // Two product cards, each without the short second line that the desktop cards have.
            builder.AddMarkupContent(240,
                $"<div class=\"np-product\" {Scope}><span class=\"np-product-photo\" {Scope}></span><span class=\"np-line\" {Scope}></span></div> " +
                $"<div class=\"np-product\" {Scope}><span class=\"np-product-photo\" {Scope}></span><span class=\"np-line\" {Scope}></span></div>");
        }
        else
        {
            Open(builder, 250, "b", "np-phone-hello");
            builder.AddContent(253, Text("NewProjectSampleWelcome"));
            builder.CloseElement();
            // The placeholder lines come after the greeting and are separated from it by spaces.
            builder.AddMarkupContent(254,
                $" <span class=\"np-line\" {Scope}></span> <span class=\"np-line is-short\" {Scope}></span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // Opens a scoped element with a class; uses sequence numbers seq..seq+2.
    private static void Open(RenderTreeBuilder builder, int seq, string element, string cssClass)
    {
        // The element stays open, so every Open call must be matched by a CloseElement from the
        // caller.
        builder.OpenElement(seq, element);
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, Scope);
    }

    // A small icon; uses sequence numbers seq..seq+2.
    private static void Icon(RenderTreeBuilder builder, int seq, string iconName)
    {
        // A component, not an element, so no scope attribute is added; styling relies on the
        // surrounding scoped element.
        builder.OpenComponent<BitIcon>(seq);
        builder.AddComponentParameter(seq + 1, "IconName", iconName);
        builder.AddComponentParameter(seq + 2, "Size", BitSize.Small);
        builder.CloseComponent();
    }

    // The app's logo letter and name; uses sequence numbers seq..seq+8.
    private static void AppIdentity(RenderTreeBuilder builder, int seq, NewProjectAnswers answers)
    {
        Open(builder, seq, "span", "np-app-logo");
        // Logo letter at seq+3, after the three numbers used by Open; the name span starts at
        // seq+5 and its text is at seq+8.
        builder.AddContent(seq + 3, Initial(answers));
        builder.CloseElement();
        builder.AddContent(seq + 4, " ");
        Open(builder, seq + 5, "span", "np-app-name");
        builder.AddContent(seq + 8, answers.DisplayName);
        builder.CloseElement();
    }

    // A dashboard tile with a localized label and a sample figure; uses sequence numbers seq..seq+6.
    private void Tile(RenderTreeBuilder builder, int seq, string labelKey, string value)
    {
        Open(builder, seq, "div", "np-tile");
        builder.OpenElement(seq + 3, "span");
        builder.AddAttribute(seq + 4, Scope);
        builder.AddContent(seq + 5, Text(labelKey));
        builder.CloseElement();
        // The sample figure is inserted into raw markup as given, so its text appears exactly as
        // written, e.g. "€12,480".
        builder.AddMarkupContent(seq + 6, $"<b {Scope}>{value}</b>");
        builder.CloseElement();
    }

    // The chart bars; uses sequence numbers seq..seq+2.
    private static void Bars(RenderTreeBuilder builder, int seq, IEnumerable<int> heights)
    {
        foreach (var height in heights)
        {
            builder.OpenElement(seq, "span");
            // Each height becomes a percentage custom property, e.g. 42 becomes "--bar:42%".
            builder.AddAttribute(seq + 1, "style", $"--bar:{height}%");
            builder.AddAttribute(seq + 2, Scope);
            builder.CloseElement();
        }
    }

    // A welcome-card row with an icon and a localized label; uses sequence numbers seq..seq+7.
    private void Row(RenderTreeBuilder builder, int seq, string iconName, string labelKey)
    {
        // The leading space separates this row from whatever came before it in the card.
        builder.AddContent(seq, " ");
        Open(builder, seq + 1, "span", "np-row");
        // The icon takes seq+4..seq+6, so the label follows at seq+7 and the block ends there.
        Icon(builder, seq + 4, iconName);
        builder.AddContent(seq + 7, Text(labelKey));
        builder.CloseElement();
    }
}
