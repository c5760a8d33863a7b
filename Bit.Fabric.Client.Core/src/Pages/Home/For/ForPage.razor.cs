/*
 * Renders a hub page at /for and one page per agent or model route, all from a single Blazor
 * component whose render tree is built by hand in C#. Build chooses the AgentPage for the current
 * URL: it strips a leading culture segment from the path and looks the path up among ForHub's
 * agent and model pages, falling back to ForHub.Build. It caches the result under the UI culture
 * name plus path, so the properties Page, Agents and ModelPages rebuild only when either changes.
 * BuildRenderTree branches on IsHub: the hub shows a comparison matrix and card grids, while other
 * pages show lines, models, skills, setup steps, cost and links to the rest. Both kinds end with
 * questions, a final call to action and a sources band, and one list of source ids feeds the
 * inline references, that band and the JSON-LD citations.
 */
using Bit.BlazorUI;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;
using Bit.Fabric.Client.Core.Components.Pages.Home.For.Data;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Pages.Home.For;

// /for hub and its agent and model pages. Content is C# (For/Data), built once per page and culture.
[AppResponseCache(SharedMaxAge = 86_400, MaxAge = 300)]
[Route("/for")]
[Route("{culture:nonfile?}/for")]
[Route("/for/github-copilot")]
[Route("{culture:nonfile?}/for/github-copilot")]
[Route("/for/claude-code")]
[Route("{culture:nonfile?}/for/claude-code")]
[Route("/for/codex")]
[Route("{culture:nonfile?}/for/codex")]
[Route("/for/cursor")]
[Route("{culture:nonfile?}/for/cursor")]
[Route("/for/antigravity")]
[Route("{culture:nonfile?}/for/antigravity")]
[Route("/for/gemini-cli")]
[Route("{culture:nonfile?}/for/gemini-cli")]
[Route("/for/junie")]
[Route("{culture:nonfile?}/for/junie")]
[Route("/for/windsurf")]
[Route("{culture:nonfile?}/for/windsurf")]
[Route("/for/local-models")]
[Route("{culture:nonfile?}/for/local-models")]
[Route("/for/chinese-models")]
[Route("{culture:nonfile?}/for/chinese-models")]
public class ForPage : AppPageBase
{
    /// <summary>
    /// Filled by Build together with models; these stay empty arrays until the first read of Page,
    /// Agents or ModelPages triggers it.
    /// </summary>
    AgentPage[] agents = Array.Empty<AgentPage>();
    AgentPage[] models = Array.Empty<AgentPage>();
    /// <summary>
    /// Key of the last Build, the culture name followed by the path. It starts null, and a built
    /// key is never null, so the first call always builds.
    /// </summary>
    string? builtFor;
    /// <summary>
    /// Set by Build from the matched page or from ForHub.Build; Page reads it with a null-forgiving
    /// operator on that basis.
    /// </summary>
    AgentPage? current;

    // What this request renders. Route is fixed, so Page is stable.
    AgentPage Page
    {
        get
        {
            // Build runs before every read, and its key check makes repeated reads cheap after the
            // first.
            Build();
            return current!;
        }
    }

    // The descriptive order.
    AgentPage[] Agents
    {
        get
        {
            Build();
            return agents;
        }
    }

    /// <summary>
    /// The model pages in ForHub's order, rebuilt together with the agents under the same cache
    /// key.
    /// </summary>
    AgentPage[] ModelPages
    {
        get
        {
            Build();
            return models;
        }
    }

    // Every page but the hub, agents before models.
    AgentPage[] Pages => [.. Agents, .. ModelPages];

    /// <summary>
    /// The hub is recognized only by its Url being exactly "/for"; that choice switches the
    /// rendered sections, the breadcrumb nav and the JSON-LD breadcrumb depth.
    /// </summary>
    static bool IsHub(AgentPage page)
        => page.Url == "/for";

    /// <summary>
    /// Every internal link target in this component passes through here, except the in-page jump to
    /// the sources band.
    /// </summary>
    static string UrlOf(string page)
        => CultureInfoManager.GetCurrentCultureUrl(page);

    // Jump within the current document, not /for#skills.
    string InPage(string anchor)
        => new Uri(NavigationManager.Uri).AbsolutePath + "#" + anchor;

    /// <summary>
    /// Instructions, Skills and Tools get their own icons; Agent and any other kind fall through to
    /// "Robot".
    /// </summary>
    static string IconOf(AgentLineKind kind) => kind switch
    {
        AgentLineKind.Instructions => "ReportDocument",
        AgentLineKind.Skills => "TaskList",
        AgentLineKind.Tools => "PlugConnected",
        _ => "Robot"
    };

    /// <summary>
    /// Tile footer for a model: the maker's name followed by reference markers. refs is passed in
    /// because it captures the current render's page source ids.
    /// </summary>
    static RenderFragment ModelMore(AgentModel model, RenderFragment<string[]> refs)
        => builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "for-maker");
            builder.AddContent(2, model.Maker);
            // The references are added inside the span, so they sit next to the maker name.
            builder.AddContent(3, refs(model.Sources));
            builder.CloseElement();
        };

    // The agent's own cost beside Fabric's and a server's.
    AppHomeTile[] CostTiles(AgentPage page, RenderFragment<string[]> refs) => [
        new(Icon: page.CardIcon, Title: page.Name, Text: page.Cost.Text, Value: page.Cost.Value,
            More: page.Cost.Sources.Length > 0 ? refs(page.Cost.Sources) : null),
        new(Icon: "Savings", Title: "bit Fabric", Text: Localizer["ForCostFabricText"]),
        new(Icon: "Server", Title: Localizer["ForCostServerTitle"], Text: Localizer["ForCostServerText"],
            Value: Localizer["ForCostServerValue"])
    ];

    // Runs at most once per page and culture.
    void Build()
    {
        // The culture segment is stripped first, so "/de/for/codex" and "/for/codex" match the
        // same page when "de" is a known culture.
        var path = PathOf(new Uri(NavigationManager.Uri));

        // Example: culture "de-DE" and path "/for/codex" give "de-DE/for/codex". A change of
        // either culture or route forces a rebuild, because the localized texts depend on both.
        var key = System.Globalization.CultureInfo.CurrentUICulture.Name + path;
        if (key == builtFor)
            return;

        // Both lists are rebuilt with the current Localizer so their text matches the culture in
        // the key.
        agents = ForHub.Agents(Localizer);
        models = ForHub.Models(Localizer);
        // Matching is by exact Url against the stripped path. When no agent or model page has that
        // Url, the page from ForHub.Build is used instead.
        current = agents.Concat(models).FirstOrDefault(page => page.Url == path) ?? ForHub.Build(Localizer);
        // The key is stored only after all three fields are assigned.
        builtFor = key;
    }

    static string PathOf(Uri uri)
    {
        // RemoveEmptyEntries drops empty segments, so "/for/codex/" becomes ["for", "codex"]. The
        // site root "/" yields no parts at all.
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The first segment is dropped only when GetCultureInfo recognizes it: "/fr/for" becomes
        // "/for". Otherwise all segments are kept.
        var path = parts.Length > 0 && CultureInfoManager.GetCultureInfo(parts[0]) is not null
            ? parts[1..]
            : parts;
        // Rejoined with a single leading slash. With no segments left, the result is "/".
        return "/" + string.Join('/', path);
    }

    /// <summary>
    /// Builds the JSON-LD for the page: a WebPage node plus a breadcrumb list. The citation order
    /// follows ids, the same order the sources band uses.
    /// </summary>
    string BuildJsonLd(AgentPage page, string[] ids)
    {
        var siteUrl = AppHomeJsonLd.SiteUrlOf(NavigationManager);
        var softwareId = AppHomeJsonLd.SoftwareId(siteUrl);

        var webPage = AppHomeJsonLd.WebPage(CanonicalUrl, siteUrl, page.PageTitle, page.Description, softwareId);
        // "about" is added only for pages with a ProductUrl. It lists the site's software node by
        // reference and the product as a SoftwareApplication.
        if (page.ProductUrl is { } productUrl)
        {
            webPage["about"] = new JsonArray(AppHomeJsonLd.Ref(softwareId), new JsonObject
            {
                ["@type"] = "SoftwareApplication", ["name"] = page.Name, ["url"] = productUrl
            });
        }
        // Formatted as yyyy-MM-dd with the invariant culture, so the date is the same in every UI
        // culture.
        webPage["dateModified"] = ForShared.CheckedOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Each id is looked up in ForSources.All, and only the first entry of the source's Urls is
        // cited.
        webPage["citation"] = new JsonArray([.. ids.Select(id => ForSources.All[id]).Select(source => (JsonNode)new JsonObject
        {
            ["@type"] = "CreativeWork", ["name"] = source.Name, ["url"] = source.Urls[0]
        })]);

        var home = Localizer["Home"].Value;
        // The hub gets a two-level trail, Home then hub. Other pages get three levels, with the
        // hub name linking "/for" in between.
        var breadcrumb = IsHub(page)
            ? AppHomeJsonLd.Breadcrumb(CanonicalUrl, siteUrl, home, page.Name)
            : AppHomeJsonLd.Breadcrumb(CanonicalUrl, siteUrl, home, page.Name, Localizer["ForHubName"], "/for");

        return AppHomeJsonLd.Document(webPage, breadcrumb);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reading Page here triggers Build before anything else needs the lists.
        var page = Page;
        var isHub = IsHub(page);
        // The matrix is computed only on the hub; other pages get an empty row array.
        ForHub.MatrixRow[] rows = isHub ? ForHub.Matrix(Localizer, Agents) : Array.Empty<ForHub.MatrixRow>();
        // This single id list drives the reference markers, the JSON-LD citations and the sources
        // band. The hub derives it from its matrix rows, and other pages carry their own.
        string[] ids = isHub ? ForHub.SourceIds(page, rows) : page.SourceIds;
        // The localized check date is formatted into the eyebrow, the matrix source line and the
        // sources intro.
        var checkedOn = Localizer["ForCheckedOnDate"].Value;

        // Numbered references into this page's source list.
        RenderFragment<string[]> refs = sources => b =>
        {
            b.OpenComponent<AppHomeSourceRefs>(0);
            // The full page list goes with the cited subset, so the component sees each cited id
            // alongside the list the sources band renders.
            b.AddComponentParameter(1, "PageIds", ids);
            b.AddComponentParameter(2, "Ids", sources);
            b.CloseComponent();
        };

        // File names and commands always read left to right.
        RenderFragment<string> chip = text => b =>
        {
            // bdi isolates the chip from the surrounding text direction, and dir="ltr" fixes its
            // own direction.
            b.OpenElement(0, "bdi");
            b.AddAttribute(1, "dir", "ltr");
            b.OpenElement(2, "code");
            b.AddAttribute(3, "class", "for-code");
            b.AddContent(4, text);
            b.CloseElement();
            b.CloseElement();
        };

        // Shared body of every card link: the localized label, a newline as whitespace, then a
        // forward icon.
        RenderFragment seePage = b =>
        {
            b.AddContent(0, Localizer["ForSeePage"].Value);
            b.AddMarkupContent(1, "\n");
            AddIcon(b, 2, "Forward", "for-forward-icon");
        };

        // Card footer that links to the target page in the current culture.
        RenderFragment<AgentPage> cardLink = target => b =>
        {
            b.OpenComponent<BitLink>(0);
            b.AddComponentParameter(1, "Href", UrlOf(target.Url));
            b.AddComponentParameter(2, "Class", "for-card-link");
            b.AddComponentParameter(3, "ChildContent", seePage);
            b.CloseComponent();
        };

        // Matrix cell: a code chip per file, the optional text, then references for the cell's
        // sources.
        RenderFragment<ForHub.MatrixCell> cell = value => b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "for-cell");
            foreach (var file in value.Files)
            {
                b.OpenElement(2, "span");
                // Chips are keyed by file name, so names must be distinct within one cell, because
                // Blazor rejects duplicate sibling keys.
                b.SetKey(file);
                b.AddContent(3, chip(file));
                b.CloseElement();
            }
            if (value.Text is not null)
            {
                b.OpenElement(4, "span");
                b.AddContent(5, value.Text);
                b.CloseElement();
            }
            b.AddContent(6, refs(value.Sources));
            b.CloseElement();
        };

        // Text followed by its reference markers; a null text adds nothing before the markers.
        RenderFragment Cited(string? text, string[] sources) => b =>
        {
            b.AddContent(0, text);
            b.AddContent(1, refs(sources));
        };

        // AppPageData receives the title, the description and a head fragment carrying the JSON-LD
        // script. It uses sequence numbers 0 to 3, and the page body continues from 4.
        builder.OpenComponent<AppPageData>(0);
        builder.AddComponentParameter(1, "PageTitle", page.PageTitle);
        builder.AddComponentParameter(2, "Description", page.Description);
        builder.AddComponentParameter(3, "Head", (RenderFragment)(b =>
        {
            b.OpenElement(0, "script");
            b.AddAttribute(1, "type", "application/ld+json");
            // Wrapped in MarkupString so the JSON is emitted as is, not HTML-encoded, inside the
            // script element.
            b.AddContent(2, new MarkupString(BuildJsonLd(page, ids)));
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ah-page for app-latin-digits");

        // Only non-hub pages get the back link to the hub, labelled for assistive technology with
        // the hub's name.
        if (!isHub)
        {
            builder.OpenElement(6, "nav");
            builder.AddAttribute(7, "class", "for-crumbs");
            builder.AddAttribute(8, "aria-label", Localizer["ForHubName"].Value);
            builder.OpenComponent<BitLink>(9);
            builder.AddComponentParameter(10, "Href", UrlOf("/for"));
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(b =>
            {
                AddIcon(b, 0, "Back", "for-back-icon");
                b.AddMarkupContent(1, "\n");
                b.AddContent(2, Localizer["ForAllAgents"].Value);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "ah-hero");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "ah-eyebrow");
        // The eyebrow shows the localized check date.
        builder.AddContent(16, Localizer["CompareCheckedOn", checkedOn].Value);
        builder.CloseElement();
        // The title uses H2 typography but renders as the page's h1 element.
        AddText(builder, 17, BitTypography.H2, TextOf(page.Title), foreground: null, element: "h1", cssClass: "ah-hero-title");
        AddText(builder, 18, BitTypography.Body1, TextOf(page.Lead), cssClass: "ah-hero-lead");
        // Only non-hub pages state what the agent does well, with its references.
        if (!isHub)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "for-good");
            AddIcon(builder, 21, "CheckMark", "for-good-icon", BitColor.Success);
            builder.OpenElement(22, "span");
            builder.AddContent(23, Cited(page.DoesWell.Text, page.DoesWell.Sources));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "ah-actions");
        AddButton(builder, 26, UrlOf("/new"), "Rocket", TextOf(Localizer["AppHomeGetStarted"].Value));
        // Jumps to the sources band within the current document through InPage.
        AddButton(builder, 27, InPage("sources"), "ReportDocument", TextOf(Localizer["CompareWhereFrom"].Value), BitVariant.Text);
        builder.CloseElement();
        builder.CloseElement();

        // Hub sections: the matrix, the agent cards and the model cards.
        if (isHub)
        {
            AddBand(builder, 28, "matrix", Localizer["ForMatrixTitle"].Value, TextOf(Localizer["ForMatrixIntro"].Value), b =>
            {
                // The localized column headers, reused below as the data-label of each cell in the
                // same position.
                string[] columns =
                [
                    Localizer["ForColumnInstructions"].Value,
                    Localizer["ForColumnSkills"].Value,
                    Localizer["ForColumnCall"].Value,
                    Localizer["ForColumnTools"].Value
                ];

                b.OpenElement(0, "table");
                b.AddAttribute(1, "class", "for-matrix");
                b.AddAttribute(2, "aria-labelledby", "ah-matrix-title");
                b.AddAttribute(3, "role", "table");
                b.OpenElement(4, "thead");
                b.AddAttribute(5, "role", "rowgroup");
                b.OpenElement(6, "tr");
                b.AddAttribute(7, "role", "row");
                b.OpenElement(8, "th");
                b.AddAttribute(9, "scope", "col");
                b.AddAttribute(10, "role", "columnheader");
                b.AddContent(11, Localizer["ForColumnAgent"].Value);
                b.CloseElement();
                foreach (var column in columns)
                {
                    b.OpenElement(12, "th");
                    b.AddAttribute(13, "scope", "col");
                    b.AddAttribute(14, "role", "columnheader");
                    // Headers are keyed by their localized text, so the four column labels must
                    // differ in every culture.
                    b.SetKey(column);
                    b.AddContent(15, column);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(16, "tbody");
                b.AddAttribute(17, "role", "rowgroup");
                foreach (var row in rows)
                {
                    b.OpenElement(18, "tr");
                    b.AddAttribute(19, "role", "row");
                    // Rows are keyed by agent Url, which the matrix expects to be unique per row.
                    b.SetKey(row.Agent.Url);
                    b.OpenElement(20, "th");
                    b.AddAttribute(21, "scope", "row");
                    b.AddAttribute(22, "role", "rowheader");
                    b.OpenComponent<BitLink>(23);
                    b.AddComponentParameter(24, "Href", UrlOf(row.Agent.Url));
                    b.AddComponentParameter(25, "Class", "for-matrix-agent");
                    b.AddComponentParameter(26, "ChildContent", TextOf(row.Agent.Name));
                    b.CloseComponent();
                    b.CloseElement();

                    // Same order as the column headers.
                    ForHub.MatrixCell[] cells = [row.Instructions, row.Skills, row.Call, row.Tools];
                    // i indexes cells and columns in parallel; both hold four entries in the same
                    // order.
                    for (var i = 0; i < cells.Length; i++)
                    {
                        b.OpenElement(27, "td");
                        b.AddAttribute(28, "role", "cell");
                        b.AddAttribute(29, "data-label", columns[i]);
                        b.AddContent(30, cell(cells[i]));
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();

                // Source note under the table, stating the check date.
                AddText(b, 31, BitTypography.Body2, TextOf(Localizer["ForMatrixSourceLine", checkedOn].Value),
                    element: "p", cssClass: "for-source-line");
            });

            // Agent cards use a 15rem minimum tile width, and model cards below use 18rem.
            AddBand(builder, 29, "agents", Localizer["ForAgentsTitle"].Value, TextOf(Localizer["ForAgentsIntro"].Value), b =>
                AddTiles(b, 0, [.. Agents.Select(agent => new AppHomeTile(Icon: agent.CardIcon, Title: agent.Name,
                    Text: agent.CardLine, More: cardLink(agent)))], "15rem"));

            AddBand(builder, 30, "models", Localizer["ForModelsTitle"].Value, TextOf(Localizer["ForModelsIntro"].Value), b =>
                AddTiles(b, 0, [.. ModelPages.Select(model => new AppHomeTile(Icon: model.CardIcon, Title: model.Name,
                    Text: model.CardLine, More: cardLink(model)))], "18rem"));
        }
        else
        {
            // Non-hub sections begin with the page's lines: instruction files, skills, tools or
            // the agent itself.
            AddBand(builder, 31, "reads", page.LinesTitle, TextOf(page.LinesIntro), b =>
            {
                b.OpenElement(0, "ul");
                b.AddAttribute(1, "class", "for-lines");
                foreach (var line in page.Lines)
                {
                    b.OpenElement(2, "li");
                    b.AddAttribute(3, "class", "for-line");
                    // Lines are keyed by label, so labels must be unique within a page.
                    b.SetKey(line.Label);
                    AddIcon(b, 4, IconOf(line.Kind), "for-line-icon");
                    b.OpenElement(5, "div");
                    b.AddAttribute(6, "class", "for-line-words");
                    // An Agent line gets an h3 heading; every other kind shows its label as a code
                    // chip.
                    if (line.Kind == AgentLineKind.Agent)
                    {
                        AddText(b, 7, BitTypography.Subtitle1, TextOf(line.Label), foreground: null, element: "h3", cssClass: "for-line-label");
                    }
                    else
                    {
                        b.OpenElement(8, "span");
                        b.AddAttribute(9, "class", "for-line-label");
                        b.AddContent(10, chip(line.Label));
                        b.CloseElement();
                    }
                    AddText(b, 11, BitTypography.Body2, Cited(line.Text, line.Sources));
                    b.CloseElement();
                    // The optional command or snippet follows the words as its own chip.
                    if (line.Code is not null)
                    {
                        b.OpenElement(12, "span");
                        b.AddAttribute(13, "class", "for-line-code");
                        b.AddContent(14, chip(line.Code));
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();

                // The tools note is rendered only when the page defines one.
                if (page.ToolsNote is { } toolsNote)
                {
                    b.OpenElement(15, "div");
                    b.AddAttribute(16, "class", "for-note");
                    AddIcon(b, 17, "PlugConnected", "for-note-icon", BitColor.Primary);
                    AddText(b, 18, BitTypography.Body2, Cited(toolsNote.Text, toolsNote.Sources));
                    b.CloseElement();
                }
            });

            // The model band appears only when the page defines it. Item1 is the title, Item2 the
            // intro and Item3 the model tiles.
            if (page.Models is { } modelBand)
            {
                AddBand(builder, 32, "models", modelBand.Item1, TextOf(modelBand.Item2), b =>
                    AddTiles(b, 0, [.. modelBand.Item3.Select(model => new AppHomeTile(Icon: "Globe", Title: model.Name,
                        Text: model.Text, Value: model.Value, More: ModelMore(model, refs)))], "11rem"));
            }

            // The shared skills from ForShared are shown on every non-hub page. A call chip is
            // built from page.SkillCall and the skill's Item1, and no chip appears when SkillCall
            // is null.
            AddBand(builder, 33, "skills", Localizer["ForSkillsTitle"].Value, Cited(page.SkillLine.Text, page.SkillLine.Sources), b =>
                AddTiles(b, 0, [.. ForShared.Skills(Localizer).Select(skill => new AppHomeTile(Icon: skill.Item2, Title: skill.Item3,
                    Text: skill.Item4, More: page.SkillCall is { } call ? chip(ForShared.Call(call, skill.Item1)) : null))], "19rem"));

            AddBand(builder, 34, "setup", Localizer["ForSetupTitle"].Value, null, b =>
            {
                b.OpenElement(0, "ol");
                b.AddAttribute(1, "class", "for-steps");
                // The shared first steps come before the page's own steps. They are keyed by
                // title, so titles must be unique across the combined list.
                foreach (var step in ForShared.FirstSteps(Localizer).Concat(page.Steps))
                {
                    b.OpenElement(2, "li");
                    b.AddAttribute(3, "class", "for-step");
                    b.SetKey(step.Title);
                    AddText(b, 4, BitTypography.H6, TextOf(step.Title), foreground: null, element: "h3");
                    AddText(b, 5, BitTypography.Body2, Cited(step.Text, step.Sources));
                    if (step.Code is not null)
                    {
                        b.OpenElement(6, "span");
                        b.AddAttribute(7, "class", "for-step-code");
                        b.AddContent(8, chip(step.Code));
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
            });

            // Three cost tiles, followed by links to the pricing and cost pages.
            AddBand(builder, 35, "cost", Localizer["ForCostTitle"].Value, null, b =>
            {
                AddTiles(b, 0, CostTiles(page, refs), "15rem");
                b.OpenElement(1, "div");
                b.AddAttribute(2, "class", "ah-band-links");
                AddButton(b, 3, UrlOf("/pricing"), "Savings", TextOf(Localizer["CompareCostLink"].Value), BitVariant.Outline);
                AddButton(b, 4, UrlOf("/cost"), "Lightbulb", TextOf(Localizer["CostLink"].Value), BitVariant.Outline);
                b.CloseElement();
            });

            // Links to every agent and model page except the current one, agents first.
            AddBand(builder, 36, "others", Localizer["ForOthersTitle"].Value, null, b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "ah-band-links");
                // The current page is excluded by comparing Urls.
                foreach (var other in Pages.Where(candidate => candidate.Url != page.Url))
                {
                    b.OpenComponent<BitButton>(2);
                    b.SetKey(other.Url);
                    b.AddComponentParameter(3, "Variant", BitVariant.Outline);
                    b.AddComponentParameter(4, "Size", BitSize.Small);
                    b.AddComponentParameter(5, "Href", UrlOf(other.Url));
                    b.AddComponentParameter(6, "IconName", other.CardIcon);
                    b.AddComponentParameter(7, "ChildContent", TextOf(other.Name));
                    b.CloseComponent();
                }
                b.CloseElement();
            });
        }

        // Questions render on every page, including the hub, each as an accordion keyed by its
        // question text.
        AddBand(builder, 37, "questions", Localizer["CompareQuestionsTitle"].Value, null, b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "ah-faq");
            foreach (var question in page.Questions)
            {
                b.OpenComponent<BitAccordion>(2);
                b.SetKey(question.Question);
                b.AddComponentParameter(3, "Title", question.Question);
                b.AddComponentParameter(4, "HeadingLevel", 3);
                b.AddComponentParameter(5, "HiddenUntilFound", true);
                b.AddComponentParameter(6, "Class", "ah-faq-item");
                b.AddComponentParameter(7, "ChildContent", (RenderFragment)(answer =>
                    AddText(answer, 0, BitTypography.Body1, Cited(question.Answer, question.Sources))));
                b.CloseComponent();
            }
            b.CloseElement();
        });

        // Closing call to action, with the same start link as the hero.
        builder.OpenElement(38, "section");
        builder.AddAttribute(39, "class", "ah-final");
        AddText(builder, 40, BitTypography.H3, TextOf(Localizer["AppHomeFinalTitle"].Value), foreground: null, element: "h2");
        AddText(builder, 41, BitTypography.Body1, TextOf(Localizer["AppHomeFinalText"].Value));
        AddButton(builder, 42, UrlOf("/new"), "Rocket", TextOf(Localizer["AppHomeGetStarted"].Value));
        builder.CloseElement();

        // The sources band lists ids in the same order the reference markers and JSON-LD citations
        // use.
        AddBand(builder, 43, "sources", Localizer["CompareSourcesTitle"].Value, TextOf(Localizer["ForSourcesIntro", checkedOn].Value), b =>
        {
            b.OpenComponent<AppHomeSourceList>(0);
            // Ids are resolved through ForSources.All, as in BuildJsonLd.
            b.AddComponentParameter(1, "Sources", ids.Select(id => ForSources.All[id]).ToArray());
            b.AddComponentParameter(2, "ReadOn", checkedOn);
            b.CloseComponent();
        });

        // Closes the root div opened at sequence 4.
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a plain string as a fragment; a null string adds nothing.
    /// </summary>
    static RenderFragment TextOf(string? text)
        => builder => builder.AddContent(0, text);

    // A titled band: the header with its optional intro, then the band's own content.
    static void AddBand(RenderTreeBuilder builder, int sequence, string anchor, string title, RenderFragment? intro, RenderFragment content)
    {
        // The outer region makes the band's own sequence numbers start at zero, whatever sequence
        // the caller passes. The section id is "ah-" plus the anchor.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ah-band");
        builder.AddAttribute(2, "id", "ah-" + anchor);
        // The heading is expected to carry the id "ah-{anchor}-title", the same id the matrix
        // table references.
        builder.AddAttribute(3, "aria-labelledby", "ah-" + anchor + "-title");
        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "ah-band-head");
        builder.OpenComponent<AppHomeBandTitle>(6);
        builder.AddComponentParameter(7, "Anchor", anchor);
        builder.AddComponentParameter(8, "Element", "h2");
        builder.AddComponentParameter(9, "Text", title);
        builder.CloseComponent();
        if (intro is not null)
            AddText(builder, 10, BitTypography.Body1, intro);
        builder.CloseElement();
        // The caller's content gets its own region, so its sequence numbers, starting at zero,
        // cannot collide with the header's 0 to 10.
        builder.OpenRegion(11);
        content(builder);
        builder.CloseRegion();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// foreground defaults to Secondary; passing null omits the parameter so BitText uses its own
    /// default. element and cssClass are likewise sent only when given.
    /// </summary>
    static void AddText(RenderTreeBuilder builder, int sequence, BitTypography typography, RenderFragment content,
        BitColorKind? foreground = BitColorKind.Secondary, string? element = null, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BitText>(0);
        builder.AddComponentParameter(1, "Typography", typography);
        if (foreground is not null)
            builder.AddComponentParameter(2, "Foreground", foreground);
        if (element is not null)
            builder.AddComponentParameter(3, "Element", element);
        if (cssClass is not null)
            builder.AddComponentParameter(4, "Class", cssClass);
        builder.AddComponentParameter(5, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Color is sent only when given, leaving BitIcon's default otherwise.
    /// </summary>
    static void AddIcon(RenderTreeBuilder builder, int sequence, string name, string cssClass, BitColor? color = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BitIcon>(0);
        builder.AddComponentParameter(1, "IconName", name);
        if (color is not null)
            builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Without a variant, BitButton keeps its default look, as used for the primary start buttons.
    /// </summary>
    static void AddButton(RenderTreeBuilder builder, int sequence, string href, string icon, RenderFragment content, BitVariant? variant = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BitButton>(0);
        if (variant is not null)
            builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Href", href);
        builder.AddComponentParameter(3, "IconName", icon);
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Tile headings render as h3, one level below the band's h2. minWidth sets the tile minimum
    /// width per band.
    /// </summary>
    static void AddTiles(RenderTreeBuilder builder, int sequence, AppHomeTile[] tiles, string minWidth)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<AppHomeTiles>(0);
        builder.AddComponentParameter(1, "Tiles", tiles);
        builder.AddComponentParameter(2, "HeadingElement", "h3");
        builder.AddComponentParameter(3, "MinWidth", minWidth);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
