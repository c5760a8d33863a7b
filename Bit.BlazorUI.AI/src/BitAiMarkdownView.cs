/*
 * Renders a parsed Markdown document as Blazor markup, including its footnotes, a streaming caret,
 * user-gated images and optional pluggable renderers for code, math and citations. BuildRenderTree
 * emits a root div and hands each block to RenderBlock, which dispatches by block type to
 * RenderHeading, RenderList, RenderTable or inline rendering. Inline rendering recurses through
 * RenderInlines and RenderInline down to text, links, images and citations. The per-render fields
 * _caretHost and _taskItemCount are reset at the start of BuildRenderTree and then read by the
 * nested fragments. Image loading works across renders: a click records the source, the next
 * render captures the new img element, and OnAfterRenderAsync moves focus to it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

public partial class BitAiMarkdownView : BitAiComponentBase
{
    /// <summary>
    /// Used only in the failure label of the renderer boundary that wraps a custom math renderer.
    /// </summary>
    private const string MathRendererName = "math";
    private const string CitationRendererName = "citation";
    /// <summary>
    /// Indexed by (clamped level - 2), so Markdown levels 1 to 5 map to h2 to h6 and the page's own
    /// h1 is never emitted.
    /// </summary>
    private static readonly string[] HeadingTags = ["h2", "h3", "h4", "h5", "h6"];

    /// <summary>
    /// Sources the user has chosen to load, compared ordinally; membership makes later renders show
    /// the image directly instead of asking again.
    /// </summary>
    private readonly HashSet<string> _loadedImages = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by LoadImage and cleared in OnAfterRenderAsync; a non-null value means the next render
    /// should end with focus moved to that image.
    /// </summary>
    private string? _focusImageSource;
    /// <summary>
    /// Holds the first img element captured for _focusImageSource during a render; an empty Id
    /// means nothing has been captured yet.
    /// </summary>
    private ElementReference _imageToFocus;
    /// <summary>
    /// The node after which the streaming caret is drawn, found again on every render; it is
    /// compared by reference, so only that exact node instance gets the caret.
    /// </summary>
    private BitAiMarkdownNode? _caretHost;

    [Inject] private IJSRuntime _js { get; set; } = default!;

    [Parameter] public IReadOnlyList<BitAiCitation>? Citations { get; set; }

    [Parameter]
    [ResetClassBuilder]
    public BitAiMarkdownViewClassStyles? Classes { get; set; }

    [Parameter] public BitAiMarkdownDocument? Document { get; set; }

    [Parameter] public EventCallback<BitAiCitation> OnCitationClick { get; set; }

    [Parameter] public bool ShowCaret { get; set; }

    [Parameter]
    [ResetStyleBuilder]
    public BitAiMarkdownViewClassStyles? Styles { get; set; }

    /// <summary>
    /// Counter for task-item label ids, restarted at zero on each render so the same items get the
    /// same ids every time.
    /// </summary>
    private int _taskItemCount;
    private BitAiIconClassesCache<BitActionButtonClassStyles> _imagePlaceholderClasses;

    /// <summary>
    /// A named cascading parameter set that can supply values to this component, applied in
    /// OnParametersSet.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiMarkdownView")] public BitAiMarkdownViewParams? CascadingParameters { get; set; }

    protected override string RootElementClass => "bit-aimdv";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        // Applies the cascaded parameter set before base processing, so the base class works with
        // the values it has written.
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // Clears the pending source before awaiting, so a render triggered during the focus call
        // does not try to focus again.
        if (_focusImageSource is not null)
        {
            _focusImageSource = null;
            await FocusImageAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no document nothing is rendered at all, not even the root div.
        if (Document is not { } document)
        {
            return;
        }

        // The caret needs all four conditions: the parameter on, the document still open, at least
        // one block, and the streaming caret enabled in Options; otherwise no node matches the
        // reference checks below.
        _caretHost = ShowCaret && document.IsOpen && document.Blocks.Count > 0 && Options.ShowStreamingCaret ? CaretHost(document) : null;
        // Restarting the counter here is what keeps task-item ids stable between renders.
        _taskItemCount = 0;

        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, HtmlAttributes);
        __builder.AddAttribute(2, "id", _Id);
        __builder.AddAttribute(3, "style", StyleBuilder.Value);
        __builder.AddAttribute(4, "class", ClassBuilder.Value);
        __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(6, element => RootElement = element);

        foreach (var block in document.Blocks)
        {
            __builder.AddContent(7, RenderBlock(block));
        }

        // CaretHost returns the document itself when no open paragraph, heading or list item is
        // found, and the caret then goes after all blocks.
        if (ReferenceEquals(_caretHost, document))
        {
            __builder.AddContent(8, RenderCaret());
        }

        // Footnotes go in one endnotes section after the body; a document with none gets no
        // section.
        if (document.Footnotes.Count > 0)
        {
            __builder.OpenElement(9, "section");
            __builder.AddAttribute(10, "role", "doc-endnotes");
            __builder.AddAttribute(11, "style", Styles?.Footnotes);
            __builder.AddAttribute(12, "class", "bit-aimdv-fns " + Classes?.Footnotes);
            __builder.OpenElement(13, "ol");
            __builder.AddAttribute(14, "class", "bit-aimdv-fnl");

            foreach (var note in document.Footnotes)
            {
                __builder.OpenElement(15, "li");
                __builder.AddAttribute(16, "id", FootnoteId(note.Number));
                __builder.AddAttribute(17, "class", "bit-aimdv-fni");

                foreach (var block in note.Blocks)
                {
                    __builder.AddContent(18, RenderBlock(block));
                }

                // One back link per reference to this note; a note referenced twice at number 3
                // gets links to "-fnref-3-1" and "-fnref-3-2", and a note with zero references
                // gets none.
                for (var ordinal = 1; ordinal <= note.ReferenceCount; ordinal++)
                {
                    var referenceId = FootnoteReferenceId(note.Number, ordinal);
                    __builder.OpenElement(19, "a");
                    __builder.AddAttribute(20, "href", $"#{referenceId}");
                    // The click goes to FollowAsync through JS while the default anchor navigation
                    // is prevented; the href is still rendered as the link target.
                    __builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FollowAsync(referenceId)));
                    __builder.AddEventPreventDefaultAttribute(22, "onclick", true);
                    __builder.AddAttribute(23, "role", "doc-backlink");
                    __builder.AddAttribute(24, "aria-label", Strings.BackToReference(note.Number, ordinal));
                    __builder.AddAttribute(25, "class", "bit-aimdv-fnb");
                    __builder.AddContent(26, "↩");
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Ids are prefixed with the component's _Id, so two views on one page produce distinct
    /// footnote and heading ids, e.g. "{_Id}-fn-2".
    /// </summary>
    private string FootnoteId(int number) => $"{_Id}-fn-{number}";
    private string FootnoteReferenceId(int number, int ordinal) => $"{_Id}-fnref-{number}-{ordinal}";
    private string HeadingId(string id) => _Id + "-" + id;

    /// <summary>
    /// Passes the target element id to the JS interop helper that moves to it.
    /// </summary>
    private async Task FollowAsync(string targetId) => await _js.BitAiMarkdownViewFollow(targetId);

    /// <summary>
    /// Classes from the consumer are appended rather than replacing the
    /// component's own.
    /// </summary>
    private static string Join(string ownClass, string? classes)
        => classes.HasValue(true) ? $"{ownClass} {classes}" : ownClass;

    /// <summary>
    /// Walks down the last block of each container: an open paragraph or heading is returned at
    /// once, an open quote or list descends into its last child, and anything else falls back to
    /// the document.
    /// </summary>
    private static BitAiMarkdownNode CaretHost(BitAiMarkdownDocument document)
    {
        // The walk starts at the document's top-level blocks and reassigns container as it
        // descends into quotes and list items.
        var container = (IList<BitAiMarkdownBlock>)document.Blocks;
        while (container.Count > 0)
        {
            // Only the last block can still be receiving streamed text, so earlier siblings are
            // never inspected.
            switch (container[^1])
            {
                case BitAiParagraphBlock { IsOpen: true } paragraph:
                    return paragraph;

                case BitAiHeadingBlock { IsOpen: true } heading:
                    return heading;

                case BitAiQuoteBlock { IsOpen: true } quote:
                    container = quote.Blocks;
                    break;

                // An open list only counts when it has items; its last item becomes the host if it
                // has no blocks yet, otherwise the search continues into that item's blocks.
                case BitAiListBlock { IsOpen: true, Items: { Count: > 0 } items }:
                    var last = items[^1];
                    if (last.Blocks.Count == 0)
                    {
                        return last;
                    }
                    container = last.Blocks;
                    break;

                // A closed last block or any other block type (code, table, and so on) sends the
                // caret to the end of the document.
                default:
                    return document;
            }
        }
        // Reached when the walk ends in an empty container, such as an open quote with no blocks
        // yet.
        return document;
    }

    /// <summary>
    /// Called when the placeholder button is clicked; resetting _imageToFocus lets the next render
    /// capture the new img element for this source.
    /// </summary>
    private void LoadImage(string source)
    {
        _loadedImages.Add(source);
        _focusImageSource = source;
        _imageToFocus = default;
    }

    /// <summary>
    /// Invoked by the element reference capture on a loaded image; only the first element rendered
    /// for the pending source is kept, so the same URL appearing twice focuses the first one.
    /// </summary>
    private void CaptureLoadedImage(string source, ElementReference image)
    {
        if (source == _focusImageSource && string.IsNullOrEmpty(_imageToFocus.Id))
        {
            _imageToFocus = image;
        }
    }

    /// <summary>
    /// Focus is best-effort: it returns early when nothing was captured or the component is
    /// disposing.
    /// </summary>
    private async Task FocusImageAsync()
    {
        if (string.IsNullOrEmpty(_imageToFocus.Id) || IsDisposing)
        {
            return;
        }

        // A disconnected circuit, a cancelled call or a JS error while focusing is swallowed, so a
        // failed focus never breaks rendering.
        try
        {
            await _imageToFocus.FocusAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// Button class set that combines the Photo2 icon classes with the consumer's ImagePlaceholder
    /// class through BitAiIconClasses.With, obtained from the cache field.
    /// </summary>
    private BitActionButtonClassStyles ImagePlaceholderClasses => _imagePlaceholderClasses
        .Get("bit-icon-ai bit-icon-ai--Photo2", Classes?.ImagePlaceholder, BitAiIconClasses.With);

    /// <summary>
    /// GFM column alignment becomes a class, not an inline style.
    /// </summary>
    private static string? AlignmentClass(BitAiTableBlock table, int column)
    {
        // Columns beyond the alignment list, such as extra cells in a ragged row, get no alignment
        // class.
        if (column >= table.Alignments.Count)
        {
            return null;
        }

        // Only center and right produce a class; every other alignment value yields null and keeps
        // the default styling.
        return table.Alignments[column] switch
        {
            BitAiColumnAlignment.Center => "bit-aimdv-alc",
            BitAiColumnAlignment.Right => "bit-aimdv-alr",
            _ => null,
        };
    }

    /// <summary>
    /// Dispatches one block to its markup by type test; a block type that matches none of the
    /// branches renders nothing.
    /// </summary>
    private RenderFragment RenderBlock(BitAiMarkdownBlock block) => __builder =>
    {
        if (block is BitAiParagraphBlock paragraph)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "style", Styles?.Paragraph);
            __builder.AddAttribute(2, "class", $"bit-aimdv-par {Classes?.Paragraph}");
            __builder.AddContent(3, RenderInlines(paragraph.Inlines));
            // The caret goes inside the paragraph after its inlines, so it trails the last
            // streamed text.
            if (ReferenceEquals(_caretHost, paragraph))
            {
                __builder.AddContent(4, RenderCaret());
            }
            __builder.CloseElement();
            return;
        }

        if (block is BitAiHeadingBlock heading)
        {
            __builder.AddContent(5, RenderHeading(heading));
            return;
        }

        if (block is BitAiCodeBlock code)
        {
            // A renderer registered for the fence language takes over the whole block; it runs
            // inside BitAiRendererBoundary, whose label names the trimmed language.
            var codeRenderer = Renderers.FindCodeLanguage(code.Language);
            if (codeRenderer is not null)
            {
                // The context passes the code, language, meta string and the open flag, so a
                // custom renderer can tell when the block is still streaming.
                __builder.OpenComponent<BitAiRendererBoundary>(6);
                __builder.AddComponentParameter(7, "Label", Strings.RendererFailed(code.Language.Trim()));
                __builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, codeRenderer(new BitAiCodeBlockContext(code.Code, code.Language, code.Meta, code.IsOpen)))));
                __builder.CloseComponent();
                return;
            }

            // Without a matching renderer the built-in code view is used, with Streaming set while
            // the block is still open.
            __builder.OpenComponent<BitAiCodeBlockView>(9);
            __builder.AddComponentParameter(10, "Code", code.Code);
            __builder.AddComponentParameter(11, "Language", code.Language);
            __builder.AddComponentParameter(12, "Streaming", code.IsOpen);
            __builder.CloseComponent();
            return;
        }

        if (block is BitAiListBlock list)
        {
            __builder.AddContent(13, RenderList(list));
            return;
        }

        if (block is BitAiQuoteBlock quote)
        {
            __builder.OpenElement(14, "blockquote");
            __builder.AddAttribute(15, "style", Styles?.Quote);
            __builder.AddAttribute(16, "class", $"bit-aimdv-quo {Classes?.Quote}");
            foreach (var child in quote.Blocks)
            {
                __builder.AddContent(17, RenderBlock(child));
            }
            __builder.CloseElement();
            return;
        }

        if (block is BitAiTableBlock table)
        {
            __builder.AddContent(18, RenderTable(table));
            return;
        }

        if (block is BitAiThematicBreakBlock)
        {
            __builder.OpenElement(19, "hr");
            __builder.AddAttribute(20, "style", Styles?.Separator);
            __builder.AddAttribute(21, "class", $"bit-aimdv-sep {Classes?.Separator}");
            __builder.CloseElement();
            return;
        }

        if (block is BitAiMathBlock math)
        {
            // Block math passes true as the second context argument, inline math passes false.
            var mathRenderer = Renderers.MathRenderer;
            if (mathRenderer is not null)
            {
                __builder.OpenComponent<BitAiRendererBoundary>(22);
                __builder.AddComponentParameter(23, "Label", Strings.RendererFailed(MathRendererName));
                __builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, mathRenderer(new BitAiMathContext(math.Expression, true)))));
                __builder.CloseComponent();
                return;
            }

            // Fallback when no math renderer exists: the raw expression is shown as text and also
            // kept in data-math; the extra bit-aimdv-mtb class marks it as block math.
            __builder.OpenElement(25, "span");
            __builder.AddAttribute(26, "data-math", math.Expression);
            __builder.AddAttribute(27, "style", Styles?.Math);
            __builder.AddAttribute(28, "class", $"bit-aimdv-mth bit-aimdv-mtb {Classes?.Math}");
            __builder.AddContent(29, math.Expression);
            __builder.CloseElement();
            return;
        }

        if (block is BitAiHtmlBlock html)
        {
            // When raw HTML is allowed the string is inserted as markup; otherwise it is added as
            // text, which Blazor encodes, inside an ordinary paragraph.
            if (Options.Markdown.AllowRawHtml)
            {
                __builder.AddContent(30, (MarkupString)html.Html);
            }
            else
            {
                __builder.OpenElement(31, "p");
                __builder.AddAttribute(32, "style", Styles?.Paragraph);
                __builder.AddAttribute(33, "class", $"bit-aimdv-par {Classes?.Paragraph}");
                __builder.AddContent(34, html.Html);
                __builder.CloseElement();
            }
        }
    };

    private RenderFragment RenderHeading(BitAiHeadingBlock heading) => __builder =>
    {
        // Shifts levels down by one and clamps: level 1 becomes h2, level 5 becomes h6, and level
        // 6 or more also becomes h6.
        var level = Math.Clamp(heading.Level + 1, 2, 6);
        __builder.OpenElement(0, HeadingTags[level - 2]);
        if (heading.Id is not null)
        {
            __builder.AddAttribute(1, "id", HeadingId(heading.Id));
        }
        __builder.AddAttribute(2, "style", Styles?.Heading);
        __builder.AddAttribute(3, "class", Join("bit-aimdv-hdg", Classes?.Heading));
        __builder.AddContent(4, RenderInlines(heading.Inlines));
        if (ReferenceEquals(_caretHost, heading))
        {
            __builder.AddContent(5, RenderCaret());
        }
        __builder.CloseElement();
    };

    private RenderFragment RenderList(BitAiListBlock list) => __builder =>
    {
        // The class string has four forms depending on whether any item carries a checkbox state
        // and whether the list is loose, e.g. a loose task list gets "bit-aimdv-lst bit-aimdv-tsk
        // bit-aimdv-lse".
        var looseClass = list.IsLoose ? "bit-aimdv-lse" : null;
        var listClass = list.Items.Exists(item => item.IsChecked is not null)
            ? (looseClass is null ? "bit-aimdv-lst bit-aimdv-tsk" : "bit-aimdv-lst bit-aimdv-tsk bit-aimdv-lse")
            : looseClass is null ? "bit-aimdv-lst" : "bit-aimdv-lst bit-aimdv-lse";
        var key = 0;

        __builder.OpenElement(0, list.IsOrdered ? "ol" : "ul");
        __builder.AddAttribute(1, "style", Styles?.List);
        __builder.AddAttribute(2, "class", Join(listClass, Classes?.List));
        // start is only written for ordered lists not starting at 1, e.g. a list beginning "3."
        // gets start="3".
        if (list.IsOrdered && list.Start != 1)
        {
            __builder.AddAttribute(3, "start", list.Start);
        }

        foreach (var item in list.Items)
        {
            __builder.OpenElement(4, "li");
            // Items are keyed by their position, so the diff matches list items by index as
            // streamed items are appended.
            __builder.SetKey(key++);
            __builder.AddAttribute(5, "style", Styles?.ListItem);

            // A non-null IsChecked marks a task item, and its checked or unchecked state is
            // rendered as a disabled checkbox.
            if (item.IsChecked is { } checkedState)
            {
                // The label id comes from the per-render counter, so with two task lists the first
                // item of the second list continues the numbering rather than restarting at 0.
                var labelId = $"{_Id}-tk-{_taskItemCount++}";
                __builder.AddAttribute(6, "class", Join("bit-aimdv-itm bit-aimdv-tki", Classes?.ListItem));

                __builder.OpenElement(7, "input");
                __builder.AddAttribute(8, "type", "checkbox");
                __builder.AddAttribute(9, "class", "bit-aimdv-chk");
                __builder.AddAttribute(10, "checked", checkedState);
                // The checkbox is read-only; it is named by the div that wraps the item's content
                // through aria-labelledby.
                __builder.AddAttribute(11, "disabled", true);
                __builder.AddAttribute(12, "aria-disabled", "true");
                __builder.AddAttribute(13, "aria-labelledby", labelId);
                __builder.CloseElement();

                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "id", labelId);
                __builder.AddAttribute(16, "class", "bit-aimdv-tkb");
                foreach (var child in item.Blocks)
                {
                    __builder.AddContent(17, RenderBlock(child));
                }
                if (ReferenceEquals(_caretHost, item))
                {
                    __builder.AddContent(18, RenderCaret());
                }
                __builder.CloseElement();
            }
            else
            {
                __builder.AddAttribute(19, "class", Join("bit-aimdv-itm", Classes?.ListItem));
                foreach (var child in item.Blocks)
                {
                    __builder.AddContent(20, RenderBlock(child));
                }
                if (ReferenceEquals(_caretHost, item))
                {
                    __builder.AddContent(21, RenderCaret());
                }
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
    };

    /// <summary>
    /// The table sits in a labeled, scrollable group div; header and body cells take their
    /// alignment class per column index.
    /// </summary>
    private RenderFragment RenderTable(BitAiTableBlock table) => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "data-bit-ai-scroll");
        __builder.AddAttribute(2, "role", "group");
        __builder.AddAttribute(3, "aria-label", Strings.Table);
        __builder.AddAttribute(4, "style", Styles?.TableContainer);
        __builder.AddAttribute(5, "class", $"bit-aimdv-tbw {Classes?.TableContainer}");

        __builder.OpenElement(6, "table");
        __builder.AddAttribute(7, "style", Styles?.Table);
        __builder.AddAttribute(8, "class", $"bit-aimdv-tbl {Classes?.Table}");

        __builder.OpenElement(9, "thead");
        __builder.OpenElement(10, "tr");
        __builder.AddAttribute(11, "class", "bit-aimdv-hrw");
        // Header cells are emitted for each header entry, each with scope="col".
        for (var column = 0; column < table.Header.Count; column++)
        {
            __builder.OpenElement(12, "th");
            __builder.AddAttribute(13, "scope", "col");
            __builder.AddAttribute(14, "class", $"bit-aimdv-thc {AlignmentClass(table, column)}");
            __builder.AddContent(15, RenderInlines(table.Header[column]));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(16, "tbody");
        foreach (var row in table.Rows)
        {
            __builder.OpenElement(17, "tr");
            __builder.AddAttribute(18, "class", "bit-aimdv-row");
            // Each body row renders as many cells as it holds, so a short row simply has fewer
            // cells.
            for (var column = 0; column < row.Count; column++)
            {
                __builder.OpenElement(19, "td");
                __builder.AddAttribute(20, "class", $"bit-aimdv-tdc {AlignmentClass(table, column)}");
                __builder.AddContent(21, RenderInlines(row[column]));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders each inline in order; an empty list renders nothing.
    /// </summary>
    private RenderFragment RenderInlines(IReadOnlyList<BitAiMarkdownInline> inlines) => __builder =>
    {
        foreach (var inline in inlines)
        {
            __builder.AddContent(0, RenderInline(inline));
        }
    };

    /// <summary>
    /// Maps one inline node to markup; strong and plain emphasis share one type and are told apart
    /// by IsStrong, so the strong case must be checked first.
    /// </summary>
    private RenderFragment RenderInline(BitAiMarkdownInline inline) => __builder =>
    {
        switch (inline)
        {
            case BitAiTextInline text:
                __builder.AddContent(0, text.Text);
                break;

            case BitAiEmphasisInline { IsStrong: true } strong:
                __builder.OpenElement(1, "strong");
                __builder.AddContent(2, RenderInlines(strong.Inlines));
                __builder.CloseElement();
                break;

            case BitAiEmphasisInline emphasis:
                __builder.OpenElement(3, "em");
                __builder.AddContent(4, RenderInlines(emphasis.Inlines));
                __builder.CloseElement();
                break;

            case BitAiStrikethroughInline strikethrough:
                __builder.OpenElement(5, "del");
                __builder.AddContent(6, RenderInlines(strikethrough.Inlines));
                __builder.CloseElement();
                break;

            case BitAiCodeInline code:
                __builder.OpenElement(7, "code");
                __builder.AddAttribute(8, "style", Styles?.InlineCode);
                __builder.AddAttribute(9, "class", $"bit-aimdv-cod {Classes?.InlineCode}");
                __builder.AddContent(10, code.Code);
                __builder.CloseElement();
                break;

            case BitAiLinkInline link:
                // BitAiSafeUrls.Link returns "#" for a URL it will not pass through; such links
                // are rendered with no href, target or rel, since null attribute values are left
                // out.
                var safeUrl = BitAiSafeUrls.Link(link.Url);
                var unsafeLink = safeUrl == "#";
                __builder.OpenElement(11, "a");
                // Accepted links open in a new tab with noopener, noreferrer and nofollow.
                __builder.AddAttribute(12, "href", unsafeLink ? null : safeUrl);
                __builder.AddAttribute(13, "title", link.Title);
                __builder.AddAttribute(14, "target", unsafeLink ? null : "_blank");
                __builder.AddAttribute(15, "rel", unsafeLink ? null : "noopener noreferrer nofollow");
                __builder.AddAttribute(16, "style", Styles?.Link);
                __builder.AddAttribute(17, "class", $"bit-aimdv-lnk {Classes?.Link}");
                __builder.AddContent(18, RenderInlines(link.Inlines));
                __builder.CloseElement();
                break;

            case BitAiImageInline image:
                __builder.AddContent(19, RenderImage(image));
                break;

            // A hard break becomes a br element, a soft break becomes a single space.
            case BitAiLineBreakInline lineBreak:
                if (lineBreak.IsHard)
                {
                    __builder.AddMarkupContent(20, "<br>");
                }
                else
                {
                    __builder.AddContent(21, " ");
                }
                break;

            // Inline math is wrapped in a boundary with an inline class; without a renderer it
            // falls back to a span holding the raw expression.
            case BitAiMathInline math:
                var mathRenderer = Renderers.MathRenderer;
                if (mathRenderer is not null)
                {
                    __builder.OpenComponent<BitAiRendererBoundary>(22);
                    __builder.AddComponentParameter(23, "Label", Strings.RendererFailed(MathRendererName));
                    __builder.AddComponentParameter(24, "Class", "bit-aimdv-rbi");
                    __builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(0, mathRenderer(new BitAiMathContext(math.Expression, false)))));
                    __builder.CloseComponent();
                    break;
                }

                __builder.OpenElement(26, "span");
                __builder.AddAttribute(27, "data-math", math.Expression);
                __builder.AddAttribute(28, "style", Styles?.Math);
                __builder.AddAttribute(29, "class", $"bit-aimdv-mth {Classes?.Math}");
                __builder.AddContent(30, math.Expression);
                __builder.CloseElement();
                break;

            // The superscript gets this reference's own id, which the footnote back links point
            // to, and its link jumps to the note through FollowAsync.
            case BitAiFootnoteReferenceInline { Number: var footnoteNumber, Ordinal: var ordinal }:
                var noteId = FootnoteId(footnoteNumber);
                __builder.OpenElement(31, "sup");
                __builder.AddAttribute(32, "id", FootnoteReferenceId(footnoteNumber, ordinal));
                __builder.AddAttribute(33, "style", Styles?.FootnoteReference);
                __builder.AddAttribute(34, "class", $"bit-aimdv-fnr {Classes?.FootnoteReference}");
                __builder.OpenElement(35, "a");
                __builder.AddAttribute(36, "href", $"#{noteId}");
                __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FollowAsync(noteId)));
                __builder.AddEventPreventDefaultAttribute(38, "onclick", true);
                __builder.AddAttribute(39, "role", "doc-noteref");
                __builder.AddAttribute(40, "class", "bit-aimdv-fra");
                __builder.AddContent(41, footnoteNumber);
                __builder.CloseElement();
                __builder.CloseElement();
                break;

            // Citation markers are resolved against the Citations parameter in RenderCitation.
            case BitAiCitationMarkerInline marker:
                __builder.AddContent(42, RenderCitation(marker));
                break;

            // Same rule as block HTML: markup only when raw HTML is allowed, otherwise encoded
            // text, with no wrapping element.
            case BitAiRawHtmlInline html:
                if (Options.Markdown.AllowRawHtml)
                {
                    __builder.AddContent(43, (MarkupString)html.Html);
                }
                else
                {
                    __builder.AddContent(44, html.Html);
                }
                break;
        }
    };

    /// <summary>
    /// The URL is passed through BitAiSafeUrls.Image first, and that result is what is looked up in
    /// the loaded set and passed to DecideImage.
    /// </summary>
    private RenderFragment RenderImage(BitAiImageInline image) => __builder =>
    {
        var source = BitAiSafeUrls.Image(image.Url);
        // A source the user already loaded is shown directly and is marked focusable.
        var loaded = _loadedImages.Contains(source);

        switch (DecideImage(source, loaded))
        {
            case BitAiImageDecision.Show:
                __builder.AddContent(0, RenderShownImage(image, source, loaded));
                break;

            // Ask first: a button stands in for the image, and clicking it runs LoadImage, which
            // causes the image to be shown on the next render.
            case BitAiImageDecision.AskFirst:
                __builder.OpenComponent<BitActionButton>(1);
                __builder.AddComponentParameter(2, "IconName", "Photo2");
                __builder.AddComponentParameter(3, "Title", source);
                __builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadImage(source)));
                __builder.AddComponentParameter(5, "Classes", ImagePlaceholderClasses);
                __builder.AddComponentParameter(6, "Styles", Styles?.ImagePlaceholder);
                // The button text uses the alt text, or the host of the source when the alt text
                // is blank or whitespace.
                __builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(0, Strings.LoadImage(string.IsNullOrWhiteSpace(image.Alt) ? ImageHostOf(source) : image.Alt))));
                __builder.CloseComponent();
                break;

            // Any other decision blocks the image; only non-blank alt text is shown, and with
            // blank alt text nothing appears.
            default:
                if (!string.IsNullOrWhiteSpace(image.Alt))
                {
                    __builder.OpenElement(8, "span");
                    __builder.AddAttribute(9, "style", Styles?.BlockedImage);
                    __builder.AddAttribute(10, "class", $"bit-aimdv-imb {Classes?.BlockedImage}");
                    __builder.AddContent(11, image.Alt);
                    __builder.CloseElement();
                }
                break;
        }
    };

    /// <summary>
    /// Images load lazily; alt and title come from the Markdown, and the source is the value
    /// already processed by BitAiSafeUrls.Image.
    /// </summary>
    private RenderFragment RenderShownImage(BitAiImageInline image, string source, bool loaded) => __builder =>
    {
        __builder.OpenElement(0, "img");
        __builder.AddAttribute(1, "loading", "lazy");
        __builder.AddAttribute(2, "src", source);
        __builder.AddAttribute(3, "alt", image.Alt);
        __builder.AddAttribute(4, "title", image.Title);
        // tabindex -1 lets a loaded image receive focus from code without adding it to the tab
        // order.
        __builder.AddAttribute(5, "tabindex", loaded ? "-1" : null);
        __builder.AddAttribute(6, "style", Styles?.Image);
        __builder.AddAttribute(7, "class", Join("bit-aimdv-img", Classes?.Image));
        // Only loaded images register a reference capture, which is what gives FocusImageAsync an
        // element to focus.
        if (loaded)
        {
            __builder.AddElementReferenceCapture(8, element => CaptureLoadedImage(source, element));
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// An empty span hidden from assistive technology; its look comes from the caret class and
    /// style.
    /// </summary>
    private RenderFragment RenderCaret() => __builder =>
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "aria-hidden", "true");
        __builder.AddAttribute(2, "style", Styles?.Caret);
        __builder.AddAttribute(3, "class", $"bit-aimdv-crt {Classes?.Caret}");
        __builder.CloseElement();
    };

    /// <summary>
    /// Looks up the citation whose Number matches the marker; with duplicate numbers the first
    /// match wins.
    /// </summary>
    private RenderFragment RenderCitation(BitAiCitationMarkerInline marker) => __builder =>
    {
        // With inline citations turned off in Options the lookup is skipped and every marker falls
        // back to plain text.
        var citation = Options.InlineCitations
            ? Citations?.FirstOrDefault(c => c.Number == marker.Number)
            : null;

        // A marker with no matching citation renders as bracketed text, e.g. marker 2 becomes
        // "[2]".
        if (citation is null)
        {
            __builder.AddContent(0, $"[{marker.Number}]");
            return;
        }

        // A custom citation renderer gets the citation and the click callback, and runs inside a
        // boundary with the inline class.
        var citationRenderer = Renderers.CitationRenderer;
        if (citationRenderer is not null)
        {
            __builder.OpenComponent<BitAiRendererBoundary>(1);
            __builder.AddComponentParameter(2, "Label", Strings.RendererFailed(CitationRendererName));
            __builder.AddComponentParameter(3, "Class", "bit-aimdv-rbi");
            __builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
                content.AddContent(0, citationRenderer(new BitAiCitationContext(citation, null, OnCitationClick)))));
            __builder.CloseComponent();
            return;
        }

        // Default path: the built-in marker component, which raises OnCitationClick when
        // activated.
        __builder.OpenComponent<BitAiCitationMarker>(5);
        __builder.AddComponentParameter(6, "Citation", citation);
        __builder.AddComponentParameter(7, "OnActivate", OnCitationClick);
        __builder.CloseComponent();
    };
}
