using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BlazorUI;

/// <summary>
/// An artifact: a titled, typed piece of assistant output, shown inline in the conversation and
/// fullscreen over everything when expanded. Paint with <see cref="Classes"/> and <see cref="Styles"/>.
/// A matching <see cref="BitAiArtifactRenderer"/> takes over the body; otherwise a built-in view
/// for the artifact's kind is rendered.
/// </summary>
public partial class BitAiArtifactView : BitAiComponentBase
{
    private bool _expanded;

    private bool _focusToggle;

    private bool _focusImage;

    private bool _holdsKeyboard;

    private ElementReference _image;

    private ElementReference _panel;

    private BitButton? _expandButton;

    private DotNetObjectReference<BitAiArtifactView>? _dotnetObj;

    private (string Page, string Doc)? _frameDocument;

    private (string Content, JsonElement? Value)? _parsedJson;

    private int? _selectedVersion;

    private BitAiArtifact? _subscribed;

    private bool _watchingEscape;

    private (int Count, int Version, BitAiStrings Strings)? _versionsKey;

    private List<BitDropdownItem<int>> _versionItems = [];

    private BitAiIconClassesCache<BitButtonClassStyles> _downloadButtonClasses;

    private BitAiIconClassesCache<BitButtonClassStyles> _expandButtonClasses;

    private BitAiIconClassesCache<BitActionButtonClassStyles> _imagePlaceholderClasses;

    private string? _loadedImage;

    private BitEscapeClaimWatch<BitAiArtifactView>? _escapeWatch;

    /// <summary>
    /// Injected into every framed page: Escape pressed inside the sandboxed frame never reaches the
    /// panel's keydown, so the frame posts a message upward instead. The target origin is '*'
    /// because a frame without same-origin has an opaque origin. Composing, keyCode 229 and any
    /// modifier are skipped so only a bare Escape collapses.
    /// </summary>
    private const string FrameEscapeScript = "<script>addEventListener('keydown',function(e){if(e.key==='Escape'&&!e.defaultPrevented&&!e.isComposing&&e.keyCode!==229&&!e.altKey&&!e.ctrlKey&&!e.metaKey&&!e.shiftKey)parent.postMessage({bitAiArtifactView:'escape'},'*')})</script>";

    [Inject]
    private IJSRuntime _js { get; set; } = default!;

    /// <summary>
    /// Controls the <see cref="BitAiArtifactView"/>'s parameters collectively from the parent component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiArtifactView")]
    public BitAiArtifactViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// The artifact to display.
    /// </summary>
    [Parameter, EditorRequired]
    public BitAiArtifact Artifact { get; set; } = default!;

    /// <summary>
    /// Custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiArtifactViewClassStyles? Classes { get; set; }

    /// <summary>
    /// Inline artifact starting version.
    /// </summary>
    [Parameter]
    public int? InitialVersion { get; set; }

    /// <summary>
    /// Custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiArtifactViewClassStyles? Styles { get; set; }

    /// <inheritdoc />
    [JSInvokable("OnEscapeVerdict")]
    public void _OnEscapeVerdict(bool foreign)
    {
        // A verdict may arrive from script after disposal has begun; the watch is not touched
        // then.
        if (IsDisposing) return;

        _escapeWatch?.SetVerdict(foreign);
    }

    /// <inheritdoc />
    [JSInvokable("OnFrameEscape")]
    public async Task _OnFrameEscape()
    {
        // Script can report a frame Escape after the view already collapsed or is being torn down;
        // both are ignored.
        if (IsDisposing == false && _expanded)
        {
            Collapse();
            // Arrives from script outside the renderer's context, so the render is marshalled
            // through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <inheritdoc />
    protected override string RootElementClass => "bit-aiatv";

    /// <inheritdoc />
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
        ClassBuilder.Register(() => _expanded ? "bit-aiatv-exp" : string.Empty);
    }

    /// <inheritdoc />
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // The old artifact must drop this handler before the new one is taken, or it keeps
        // re-rendering a view that no longer shows it.
        if (_subscribed is not null && ReferenceEquals(_subscribed, Artifact) is false)
        {
            _subscribed.Changed -= HandleOnArtifactChanged;
        }

        if (ReferenceEquals(_subscribed, Artifact) is false)
        {
            _subscribed = Artifact;
            _subscribed.Changed += HandleOnArtifactChanged;
            // A pinned version belonged to the previous artifact; the new one starts from
            // InitialVersion or live, and the version-list cache is cleared.
            _selectedVersion = null;
            _versionsKey = null;
        }

        base.OnParametersSet();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // The watch is started once per component; _watchingEscape is never set back, so
        // collapsing and expanding again reuses the first watch.
        if (_expanded && _watchingEscape is false)
        {
            _watchingEscape = true;
            _escapeWatch ??= new BitEscapeClaimWatch<BitAiArtifactView>(_js, this);

            // Needs the panel to be rendered, which is why this waits for after-render rather than
            // the toggle itself.
            await _escapeWatch.WatchAsync(_panel);
        }

        // Keeps the script side in step with _expanded whichever way it changed, so toggling twice
        // between renders costs no call.
        if (_expanded != _holdsKeyboard)
        {
            await HoldKeyboardAsync(_expanded);
        }

        // Focus is moved after render because the button being focused may only now have its new
        // state; the flag is cleared first so a failing call isn't retried every render.
        if (_focusToggle)
        {
            _focusToggle = false;
            await FocusToggleAsync();
        }

        if (_focusImage)
        {
            _focusImage = false;
            await FocusImageAsync();
        }
    }

    /// <inheritdoc />
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Runs once, and only for the explicit dispose path.
        if (IsDisposed || disposing is false) return;

        if (_subscribed is not null)
        {
            _subscribed.Changed -= HandleOnArtifactChanged;
            _subscribed = null;
        }

        if (_escapeWatch is not null)
        {
            await _escapeWatch.DisposeAsync();
        }

        // Releases the script-side hold before the object reference it was given is disposed
        // below.
        if (_holdsKeyboard) await HoldKeyboardAsync(false);

        // Script holding this reference can no longer call back once it is disposed.
        _dotnetObj?.Dispose();
        _dotnetObj = null;

        await base.DisposeAsync(disposing);
    }

    #region Properties

    /// <summary>
    /// The generation on screen: the pinned choice, else the live one.
    /// </summary>
    private int ViewedVersion
        => (_selectedVersion ?? InitialVersion) is int chosen && chosen != Artifact.Version
            && Snapshot(chosen) is not null
            ? chosen
            : Artifact.Version;

    /// <summary>
    /// Whether the viewed generation is the live, in-flight one.
    /// </summary>
    private bool IsLive => ViewedVersion == Artifact.Version;

    /// <summary>
    /// Whether the viewed artifact is still being produced.
    /// </summary>
    private bool IsStreaming => IsLive && Artifact.IsStreaming;

    /// <summary>
    /// Content of the viewed generation.
    /// </summary>
    private string? ViewedContent => IsLive ? Artifact.Content : Snapshot(ViewedVersion)?.Content;

    /// <summary>
    /// Content the user can keep or pass on: having any is what makes the view savable.
    /// </summary>
    private string? _SavableContent => ViewedContent is { Length: > 0 } content ? content : null;

    /// <summary>
    /// Whether the Download action is unavailable.
    /// </summary>
    private bool _DownloadDisabled => Disabled || _SavableContent is null;

    /// <summary>
    /// The expand toggle's label for the current state.
    /// </summary>
    private string _ExpandLabel => _expanded ? Strings.Collapse : Strings.Expand;

    /// <summary>
    /// Keeps Escape from also dismissing an open dialog above - the view is one
    /// or the other, never both.
    /// </summary>
    private string? _EscapeClaim => _expanded ? "claim" : null;

    /// <summary>
    /// Id of the expanded panel: it is <c>aria-controls</c>'s target, and the
    /// node Escape is read off.
    /// </summary>
    private string _PanelId => $"{_Id}-pnl";

    /// <summary>
    /// The frame's document, built once per snapshot rather than on every render:
    /// a string that changes with each delta would rewrite <c>srcdoc</c> and
    /// reload the page.
    /// </summary>
    private string FrameDocument(string page)
    {
        // Compares the whole page string, so a page that is only re-rendered returns the same
        // document and srcdoc stays untouched; any real change rebuilds and reloads the frame.
        if (_frameDocument is (var cached, var document) && cached == page)
        {
            return document;
        }

        document = page + FrameEscapeScript;
        _frameDocument = (page, document);
        return document;
    }

    /// <summary>
    /// The snapshot's parse, memoised for the same reason: a Json artifact re-renders
    /// on every streamed token.
    /// </summary>
    private JsonElement? ParsedJson(string content)
    {
        // One entry only: switching back and forth between two versions re-parses each time, and
        // content that differs by a single streamed token misses the cache.
        if (_parsedJson is (var cached, var value) && cached == content)
        {
            return value;
        }

        // The result may be null for content that doesn't parse yet; that null is cached too, so
        // the same broken text isn't retried every render.
        value = BitAiPartialJson.TryParse(content);
        _parsedJson = (content, value);
        return value;
    }

    /// <summary>
    /// An icon for the artifact's kind.
    /// </summary>
    private string _KindIcon => Artifact.Kind.Value.ToLowerInvariant() switch {
        "code" or "html" or "json" => "bit-icon-ai bit-icon-ai--Code",
        "image" or "chart" or "svg" or "diagram" => "bit-icon-ai bit-icon-ai--Photo2",
        "document" => "bit-icon-ai bit-icon-ai--Page",
        _ => "bit-icon-ai bit-icon-ai--MapLayers",
    };

    /// <summary>
    /// OS-themed font icon CSS for the download button, created once per combined user class.
    /// </summary>
    private BitButtonClassStyles _DownloadButtonClasses
        => _downloadButtonClasses.Get("bit-icon-ai bit-icon-ai--Download", Classes?.DownloadButton, BitAiIconClasses.With);

    /// <summary>
    /// OS-themed font icon CSS for the expand button, created once per combined user class.
    /// </summary>
    private BitButtonClassStyles _ExpandButtonClasses
        => _expandButtonClasses.Get(_expanded ? "bit-icon-ai bit-icon-ai--BackToWindow" : "bit-icon-ai bit-icon-ai--FullScreen", Classes?.ExpandButton, BitAiIconClasses.With);

    /// <summary>
    /// OS-themed font icon CSS for the image placeholder, created once per combined user class.
    /// </summary>
    private BitActionButtonClassStyles _ImagePlaceholderClasses
        => _imagePlaceholderClasses.Get("bit-icon-ai bit-icon-ai--Photo2", Classes?.ImagePlaceholder, BitAiIconClasses.With);

    #endregion

    #region Event Handlers

    /// <summary>
    /// The artifact changed: the statuses and controls bind straight to it.
    /// </summary>
    private void HandleOnArtifactChanged(BitAiArtifact artifact)
    {
        RequestRender();
    }

    /// <summary>
    /// Shows another generation of the artifact.
    /// </summary>
    private void HandleOnVersionChange(int version)
    {
        if (Disabled) return;

        _selectedVersion = version;
    }

    /// <summary>
    /// Toggles between inline and expanded.
    /// </summary>
    private void ToggleExpanded()
    {
        // Collapsing is always allowed, so a view disabled while expanded can still be closed.
        if (_expanded is false && Disabled) return;

        _expanded = _expanded is false;
        _focusToggle = true;

        // The root's expanded class is cached by the builder and only recomputed after a reset.
        ClassBuilder.Reset();
    }

    /// <summary>
    /// Catches Escape on the panel and collapses the expanded view.
    /// </summary>
    private void HandleOnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key != "Escape") return;

        // Skip if another listener already took Escape.
        if (_escapeWatch?.TakeForeign() is true) return;

        if (e.IsPlainEscape() is false) return;

        if (_expanded is false) return;

        Collapse();
    }

    /// <summary>
    /// Collapses the fullscreen view back inline.
    /// </summary>
    private void Collapse()
    {
        _expanded = false;
        _focusToggle = true;

        ClassBuilder.Reset();
    }

    /// <summary>
    /// Tells the page, and a frame inside it, that the view is holding Escape.
    /// The page listens in the capture phase, so an open dialog above has already
    /// had its chance; without this a frame swallows the key and nothing collapses.
    /// </summary>
    private async Task HoldKeyboardAsync(bool hold)
    {
        // Only taking the hold is refused while disposing; releasing still goes through so script
        // isn't left holding a dead panel.
        if (hold && IsDisposing) return;

        // Set before the call so a failed or disconnected call isn't retried on every render.
        _holdsKeyboard = hold;

        try
        {
            if (hold)
            {
                _dotnetObj ??= DotNetObjectReference.Create(this);

                await _js.BitAiArtifactViewExpand(_PanelId, _dotnetObj);
            }
            else
            {
                await _js.BitAiArtifactViewCollapse(_PanelId);
            }
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Swaps the placeholder for the image, once its host is vetted.
    /// </summary>
    private void LoadImage(string source)
    {
        _loadedImage = source;
        _focusImage = true;
    }

    /// <summary>
    /// Hands the keyboard to the revealed image, so Escape collapses the view
    /// rather than the button the placeholder came from.
    /// </summary>
    private async Task FocusImageAsync()
    {
        // An empty Id means the image element hasn't been captured yet, for example when the
        // placeholder was still shown.
        if (string.IsNullOrEmpty(_image.Id) || IsDisposing) return;

        try
        {
            await _image.FocusAsync();
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Hands the keyboard back to the toggle, which was focused when the view closed.
    /// </summary>
    private async Task FocusToggleAsync()
    {
        if (_expandButton is null || IsDisposing) return;

        try
        {
            await _expandButton.FocusAsync();
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Saves the artifact's content to the device.
    /// </summary>
    private async Task DownloadAsync()
    {
        if (Disabled || _SavableContent is not string content) return;

        // Captured before the first await, so the name and content saved stay consistent even if
        // the artifact changes during the call.
        var artifact = Artifact;
        var text = content;
        // Only a pinned older version gets a number in its name; the live one saves plain.
        var (name, mime) = DownloadInfo(artifact, text, IsLive ? null : ViewedVersion);

        try
        {
            await _js.BitAiArtifactViewDownloadText(name, text, mime);
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Built-in dropdown items, rebuilt from the artifact's versions only when one
    /// is added or the UI text changes - a streaming artifact re-renders per token.
    /// </summary>
    private List<BitDropdownItem<int>> _VersionItems
    {
        get
        {
            // Strings is part of the key by reference, so swapping in another strings object
            // rebuilds the labels; Count alone would miss a new live version that has no snapshot
            // yet, hence Version too.
            var key = (Artifact.Versions.Count, Artifact.Version, Strings);

            if (_versionsKey == key)
            {
                return _versionItems;
            }

            _versionsKey = key;

            _versionItems = [.. AvailableVersions().Select(v => new BitDropdownItem<int>
            {
                Text = Strings.VersionNumber(v),
                Value = v,
            })];

            return _versionItems;
        }
    }

    #endregion

    #region Built-in Handlers

    /// <summary>
    /// Every generation to offer: each snapshot, plus the live one until its own
    /// snapshot catches up.
    /// </summary>
    private List<int> AvailableVersions()
    {
        // One extra slot for the live generation when no snapshot of it exists yet.
        var versions = new List<int>(Artifact.Versions.Count + 1);

        foreach (var snapshot in Artifact.Versions)
        {
            // Duplicate snapshot numbers are offered once, so the dropdown never shows the same
            // version twice.
            if (versions.Contains(snapshot.Version) is false) versions.Add(snapshot.Version);
        }

        if (versions.Contains(Artifact.Version) is false)
        {
            versions.Add(Artifact.Version);
        }

        // Ascending order, whatever order the snapshots were recorded in: snapshots 3, 1 and live
        // 4 list as 1, 3, 4.
        versions.Sort();

        return versions;
    }

    /// <summary>
    /// The recorded snapshot of a generation, or <c>null</c> if it isn't there.
    /// </summary>
    private BitAiArtifactVersion? Snapshot(int version)
    {
        var versions = Artifact.Versions;

        // Searches from the end, so when two snapshots share a number the later one wins.
        for (var i = versions.Count - 1; i >= 0; i--)
        {
            if (versions[i].Version == version)
            {
                return versions[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Renders the markup itself when it is SVG, else the <c>data:</c> URL given.
    /// </summary>
    private static string? SvgSource(string? markup, string? url)
        => markup is { Length: > 0 }
            ? "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(markup))
            : url;

    /// <summary>
    /// Whether the content reads as JSON - sniffed, not inferred from its language,
    /// because the event stream types every table Json and most are delimited rows.
    /// </summary>
    private static bool LooksLikeJson(string content)
    {
        var trimmed = content.AsSpan().TrimStart();

        return trimmed.Length > 0 && (trimmed[0] is '[' or '{');
    }

    /// <summary>
    /// The file extension code in a language saves with: the usual one for a known language, the
    /// language name itself when it is a plain short word, else "txt".
    /// </summary>
    private static string ExtensionFor(string? language)
    {
        var id = BitAiLanguageRegistry.Find(language?.Trim() ?? string.Empty)?.Id ?? language?.Trim().ToLowerInvariant();
        return id switch
        {
            null or "" => "txt",
            "csharp" => "cs",
            "javascript" => "js",
            "typescript" => "ts",
            "python" => "py",
            "bash" => "sh",
            "powershell" => "ps1",
            "markdown" => "md",
            "yaml" => "yml",
            "rust" => "rs",
            _ when id.Length <= 10 && id.All(char.IsAsciiLetterOrDigit) => id,
            _ => "txt",
        };
    }

    /// <summary>
    /// Whether the artifact is a delimited table's TSV form.
    /// </summary>
    private static bool IsTabSeparated(string? language)
        => string.Equals(language, "tsv", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The dialect of an artifact whose event omitted its language.
    /// </summary>
    private static string? DefaultLanguage(BitAiArtifactKind kind) => kind switch {
        _ when kind == BitAiArtifactKind.Html => "html",
        _ when kind == BitAiArtifactKind.Json => "json",
        _ when kind == BitAiArtifactKind.Svg => "xml",
        _ => null,
    };

    /// <summary>
    /// A raw CSV/TSV body split into rows of cells, honouring RFC 4180 quoting -
    /// delimiters, quotes and line breaks stay inside a quoted cell, and a doubled
    /// quote is a literal one. A body still streaming, or only partly sent, splits
    /// from whatever has arrived.
    /// </summary>
    internal static List<List<string>> ParseDelimited(string text, char delimiter = ',')
    {
        var rows = new List<List<string>>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        var pending = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];

            if (quoted)
            {
                if (ch is not '"')
                {
                    cell.Append(ch);
                }
                else if (i + 1 < text.Length && text[i + 1] is '"')
                {
                    cell.Append('"');
                    i++;
                }
                else
                {
                    // A lone quote closes quoting; anything after it up to the delimiter is
                    // appended unquoted, so "a"b reads as ab.
                    quoted = false;
                }

                continue;
            }

            // A quote opens a quoted cell only as the cell's first character; a quote in mid-cell
            // is kept as text, so 5"x is one cell with a literal quote.
            if (ch is '"' && pending is false)
            {
                quoted = true;
                // Marks the cell as begun even if the quotes turn out empty, so "" alone still
                // yields one empty cell on the tail row.
                pending = true;
            }
            else if (ch == delimiter)
            {
                cells.Add(cell.ToString());
                cell.Clear();
                pending = false;
            }
            else if (ch is '\n')
            {
                cells.Add(cell.ToString());
                cell.Clear();
                pending = false;
                rows.Add(cells);
                cells = [];
            }
            else if (ch is not '\r')
            {
                cell.Append(ch);
                pending = true;
            }
        }

        // No line ends the body, so the tail is a row of its own.
        if (pending || cells.Count > 0)
        {
            cells.Add(cell.ToString());
            rows.Add(cells);
        }

        return rows;
    }

    #endregion

    #region Download

    /// <summary>
    /// The file name and content type an artifact's body saves as, from what it is.
    /// An older version is named with its number, so saving it beside the live one
    /// doesn't overwrite and pass that off as what was chosen.
    /// </summary>
    internal static (string Name, string Mime) DownloadInfo(BitAiArtifact artifact, string content, int? version = null)
    {
        // A table saves as JSON when its body starts with [ or {, else TSV when its language says
        // so, else CSV; other kinds use their language's extension as plain text.
        var (extension, mime) = artifact.Kind switch {
            var kind when kind == BitAiArtifactKind.Document => ("md", "text/markdown"),
            var kind when kind == BitAiArtifactKind.Html => ("html", "text/html"),
            var kind when kind == BitAiArtifactKind.Json => ("json", "application/json"),
            var kind when kind == BitAiArtifactKind.Svg => ("svg", "image/svg+xml"),
            var kind when kind == BitAiArtifactKind.Table => LooksLikeJson(content)
                ? ("json", "application/json")
                : IsTabSeparated(artifact.Language)
                    ? ("tsv", "text/tab-separated-values")
                    : ("csv", "text/csv"),
            _ => (ExtensionFor(artifact.Language), "text/plain"),
        };

        var stem = Slug(artifact.Title);
        // Invariant culture keeps the number in ASCII digits whatever the current culture, so
        // "Sales Q1" at version 3 saves as sales-q1-v3.csv.
        if (version is int number) stem += $"-v{number.ToString(CultureInfo.InvariantCulture)}";

        return ($"{stem}.{extension}", mime);
    }

    /// <summary>
    /// A lowercase, file-safe name for a title, keeping letters and digits of any
    /// script. Falls back to "artifact" when nothing of the title is kept.
    /// </summary>
    private static string Slug(string title)
    {
        var slug = new StringBuilder(title.Length);
        var separated = false;

        // Trimmed first so leading spaces add no separator; "  Hello, World!  " gives hello-world.
        foreach (var c in title.Trim().ToLowerInvariant())
        {
            if (IsWordChar(c))
            {
                slug.Append(c);
                separated = false;
            }
            else if (separated is false && slug.Length > 0)
            {
                // A run of separators is one break, and its edges drop.
                slug.Append('-');
                separated = true;
            }
        }

        // A title ending in a separator still leaves one trailing dash, dropped here.
        var name = slug.ToString().Trim('-');

        // A title of punctuation only, such as "!!!", keeps nothing and saves as "artifact".
        return name.Length > 0 ? name : "artifact";
    }

    /// <summary>
    /// Combining marks count as word characters so accented and Indic letters written with marks
    /// are not split apart.
    /// </summary>
    private static bool IsWordChar(char c)
        => char.IsLetterOrDigit(c)
            || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;

    #endregion

    #region Rendering

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, HtmlAttributes);
        __builder.AddAttribute(2, "id", _Id);
        __builder.AddAttribute(3, "style", StyleBuilder.Value);
        __builder.AddAttribute(4, "class", ClassBuilder.Value);
        __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(6, value => RootElement = value);

        if (_expanded)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "style", Styles?.Overlay);
            __builder.AddAttribute(9, "class", $"bit-aiatv-ovl {Classes?.Overlay}");
            __builder.AddAttribute(10, "aria-hidden", "true");
            __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
            __builder.CloseElement();
        }

        __builder.OpenElement(12, "section");
        __builder.AddAttribute(13, "id", _PanelId);
        __builder.AddAttribute(14, "style", Styles?.Panel);
        __builder.AddAttribute(15, "class", $"bit-aiatv-pnl {Classes?.Panel}");
        // Dialog semantics apply only when expanded; inline the panel is a plain section.
        __builder.AddAttribute(16, "role", _expanded ? "dialog" : null);
        __builder.AddAttribute(17, "aria-modal", _expanded ? "true" : null);
        __builder.AddAttribute(18, "aria-label", AriaLabel ?? Artifact.Title);
        __builder.AddAttribute(19, "data-artifact-id", Artifact.ArtifactId);
        // Present only while expanded, so the page leaves Escape to other listeners when the view
        // is inline.
        __builder.AddAttribute(20, "data-bit-esc", _EscapeClaim);
        __builder.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
        __builder.AddElementReferenceCapture(22, value => _panel = value);

        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "style", Styles?.Header);
        __builder.AddAttribute(25, "class", $"bit-aiatv-hdr {Classes?.Header}");

        __builder.OpenElement(26, "i");
        __builder.AddAttribute(27, "aria-hidden", "true");
        __builder.AddAttribute(28, "style", Styles?.Icon);
        __builder.AddAttribute(29, "class", $"bit-aiatv-ico {_KindIcon} {Classes?.Icon}");
        __builder.CloseElement();

        __builder.OpenElement(31, "span");
        __builder.AddAttribute(32, "style", Styles?.Title);
        __builder.AddAttribute(33, "class", $"bit-aiatv-ttl {Classes?.Title}");
        __builder.AddAttribute(34, "title", Artifact.Title);
        __builder.AddContent(35, Artifact.Title);
        __builder.CloseElement();

        if (IsStreaming)
        {
            __builder.OpenComponent<BitEllipsisLoading>(36);
            __builder.AddComponentParameter(37, "Inline", true);
            __builder.AddComponentParameter(38, "aria-hidden", "true");
            __builder.AddComponentParameter(39, "Class", "bit-aiatv-ldg");
            __builder.AddComponentParameter(40, "Classes", Classes?.Loading);
            __builder.AddComponentParameter(41, "Styles", Styles?.Loading);
            __builder.CloseComponent();
        }

        // Shown only when there is more than one generation to choose from.
        if (_VersionItems.Count > 1)
        {
            __builder.OpenComponent<BitDropdown<BitDropdownItem<int>, int>>(42);
            __builder.AddComponentParameter(43, "Items", _VersionItems);
            __builder.AddComponentParameter(44, "Value", ViewedVersion);
            __builder.AddComponentParameter(45, "OnChange", EventCallback.Factory.Create<int>(this, HandleOnVersionChange));
            __builder.AddComponentParameter(46, "AriaLabel", Strings.Version);
            __builder.AddComponentParameter(47, "Disabled", Disabled);
            __builder.AddComponentParameter(48, "FitWidth", true);
            __builder.AddComponentParameter(49, "Class", "bit-aiatv-ver");
            __builder.AddComponentParameter(50, "Classes", Classes?.VersionDropdown);
            __builder.AddComponentParameter(51, "Styles", Styles?.VersionDropdown);
            __builder.CloseComponent();
        }

        __builder.OpenComponent<BitAiCopyButton>(52);
        __builder.AddComponentParameter(53, "Content", _SavableContent);
        __builder.AddComponentParameter(54, "Disabled", Disabled);
        __builder.AddComponentParameter(55, "Classes", Classes?.CopyButton);
        __builder.AddComponentParameter(56, "Styles", Styles?.CopyButton);
        __builder.CloseComponent();

        __builder.OpenComponent<BitButton>(58);
        __builder.AddComponentParameter(59, "IconName", "Download");
        __builder.AddComponentParameter(60, "Variant", (BitVariant?)BitVariant.Text);
        __builder.AddComponentParameter(61, "Title", Strings.Download);
        __builder.AddComponentParameter(62, "AriaLabel", Strings.Download);
        __builder.AddComponentParameter(63, "Disabled", _DownloadDisabled);
        __builder.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<bool>(this, DownloadAsync));
        __builder.AddComponentParameter(65, "Class", "bit-aiatv-dlb bit-btn-dft-ter");
        __builder.AddComponentParameter(66, "Classes", _DownloadButtonClasses);
        __builder.AddComponentParameter(67, "Styles", Styles?.DownloadButton);
        __builder.CloseComponent();

        __builder.OpenComponent<BitButton>(69);
        __builder.AddComponentParameter(70, "IconName", _expanded ? "BackToWindow" : "FullScreen");
        __builder.AddComponentParameter(71, "Variant", (BitVariant?)BitVariant.Text);
        __builder.AddComponentParameter(72, "Title", _ExpandLabel);
        __builder.AddComponentParameter(73, "AriaLabel", _ExpandLabel);
        __builder.AddComponentParameter(74, "aria-pressed", _expanded ? "true" : "false");
        __builder.AddComponentParameter(75, "Disabled", Disabled);
        __builder.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<bool>(this, ToggleExpanded));
        __builder.AddComponentParameter(77, "Class", "bit-aiatv-exb bit-btn-dft-ter");
        __builder.AddComponentParameter(78, "Classes", _ExpandButtonClasses);
        __builder.AddComponentParameter(79, "Styles", Styles?.ExpandButton);
        __builder.AddComponentReferenceCapture(80, value => _expandButton = (BitButton)value);
        __builder.CloseComponent();

        __builder.CloseElement();

        __builder.OpenElement(82, "div");
        __builder.AddAttribute(83, "style", Styles?.Body);
        __builder.AddAttribute(84, "class", $"bit-aiatv-bdy {Classes?.Body}");
        __builder.AddAttribute(85, "aria-busy", IsStreaming ? "true" : null);

        // A registered renderer for the kind replaces every built-in view below, streaming
        // included.
        var renderer = Renderers.FindArtifact(Artifact.Kind);

        if (renderer is not null)
        {
            __builder.OpenComponent<BitAiRendererBoundary>(86);
            // A renderer that throws is contained here, so a failing custom view doesn't take down
            // the conversation.
            __builder.AddComponentParameter(87, "Label", Strings.RendererFailed(Artifact.Kind.ToString()));
            __builder.AddComponentParameter(88, "ChildContent", (RenderFragment)(child =>
            {
                child.AddContent(89, renderer.Invoke(new BitAiArtifactContext(Artifact, _expanded)
                {
                    Version = ViewedVersion,
                    Content = ViewedContent,
                }));
            }));
            __builder.CloseComponent();
        }
        else
        {
            __builder.AddContent(90, RenderBuiltIn());
        }

        __builder.CloseElement();

        __builder.CloseElement();

        __builder.CloseElement();
    }

    #endregion

    #region Built-in Rendering

    /// <summary>
    /// Renders the artifact when no <see cref="BitAiArtifactRenderer"/> matches.
    /// </summary>
    private RenderFragment RenderBuiltIn() => __builder =>
    {
        var content = ViewedContent;
        var kind = Artifact.Kind;
        var streaming = IsStreaming;

        if (kind == BitAiArtifactKind.Image)
        {
            // The URL first, else the content itself.

            var source = Artifact.Url ?? content;

            if (source is { Length: > 0 })
            {
                __builder.AddContent(91, RenderImage(BitAiSafeUrls.Image(source)));
            }

            return;
        }

        // A streaming SVG is incomplete markup, so it falls through to the code view until it
        // finishes.
        if (kind == BitAiArtifactKind.Svg && streaming is false)
        {
            // Loaded whole: an <img> only draws the legal image subset, never script.

            var source = SvgSource(content, Artifact.Url);

            if (source is { Length: > 0 })
            {
                __builder.AddContent(92, RenderImage(BitAiSafeUrls.Image(source)));
                return;
            }
        }

        // No content yet.
        if (content is null) return;

        if (kind == BitAiArtifactKind.Document)
        {
            __builder.OpenElement(93, "div");
            __builder.AddAttribute(94, "style", Styles?.Content);
            __builder.AddAttribute(95, "class", $"bit-aiatv-doc {Classes?.Content}");
            __builder.OpenComponent<BitAiStreamingMarkdown>(96);
            __builder.AddComponentParameter(97, "Text", content);
            __builder.AddComponentParameter(98, "Streaming", streaming);
            __builder.CloseComponent();
            __builder.CloseElement();
            return;
        }

        // Without allow-same-origin the frame's script runs in an opaque origin. The frame also
        // gets FrameDocument, which appends the Escape script.
        if (kind == BitAiArtifactKind.Html && streaming is false)
        {
            // Sandboxed without same-origin access, so a page can't reach ours; complete
            // before rendering, as a document for half a form has no one to see
            // the rest. Streaming falls to the code view below.
            __builder.OpenElement(99, "iframe");
            __builder.AddAttribute(100, "sandbox", "allow-scripts allow-forms allow-popups");
            __builder.AddAttribute(101, "srcdoc", FrameDocument(content));
            __builder.AddAttribute(102, "title", Artifact.Title);
            __builder.AddAttribute(103, "style", Styles?.Frame);
            __builder.AddAttribute(104, "class", $"bit-aiatv-frm {Classes?.Frame}");
            __builder.CloseElement();
            return;
        }

        // A Json artifact that doesn't parse yet falls through to the code view.
        if (kind == BitAiArtifactKind.Json && ParsedJson(content) is JsonElement value)
        {
            __builder.OpenElement(105, "div");
            __builder.AddAttribute(106, "style", Styles?.Content);
            __builder.AddAttribute(107, "class", $"bit-aiatv-jsn {Classes?.Content}");
            __builder.OpenComponent<BitAiJsonView>(108);
            __builder.AddComponentParameter(109, "Value", (JsonElement?)value);
            __builder.CloseComponent();
            __builder.CloseElement();
            return;
        }

        // Sniffed first so a delimited table is never handed to the JSON parser; JSON tables that
        // don't parse fall to the code view, not the delimited one.
        if (kind == BitAiArtifactKind.Table && LooksLikeJson(content) && ParsedJson(content) is JsonElement rows)
        {
            // Only an array becomes rows; an object or scalar is shown as a JSON tree.
            if (rows.ValueKind == JsonValueKind.Array)
            {
                __builder.OpenComponent<BitAiDataTable>(110);
                __builder.AddComponentParameter(111, "Rows", rows);
                __builder.CloseComponent();
                return;
            }

            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "style", Styles?.Content);
            __builder.AddAttribute(114, "class", $"bit-aiatv-jsn {Classes?.Content}");
            __builder.OpenComponent<BitAiJsonView>(115);
            __builder.AddComponentParameter(116, "Value", (JsonElement?)rows);
            __builder.CloseComponent();
            __builder.CloseElement();
            return;
        }

        if (kind == BitAiArtifactKind.Table)
        {
            // Tab only when the language is tsv; everything else splits on commas.
            __builder.AddContent(117, RenderDelimited(ParseDelimited(content, IsTabSeparated(Artifact.Language) ? '\t' : ',')));
            return;
        }

        // Anything else is shown as its source.
        __builder.OpenComponent<BitAiCodeBlockView>(118);
        __builder.AddComponentParameter(119, "Code", content);
        __builder.AddComponentParameter(120, "Language", Artifact.Language ?? DefaultLanguage(kind));
        __builder.AddComponentParameter(121, "Streaming", streaming);
        __builder.AddComponentParameter(122, "ShowHeader", false);
        __builder.CloseComponent();
    };

    /// <summary>
    /// Renders parsed delimited rows as a table, the first as its header.
    /// </summary>
    private RenderFragment RenderDelimited(List<List<string>> rows) => __builder =>
    {
        if (rows.Count == 0) return;

        // The first row is the header even if it is short; body rows are not padded to its width.
        var columns = rows[0];

        __builder.OpenElement(123, "div");
        __builder.AddAttribute(124, "style", Styles?.Table);
        __builder.AddAttribute(125, "class", $"bit-aiatv-tbw {Classes?.Table}");

        __builder.OpenElement(126, "table");
        __builder.AddAttribute(127, "class", "bit-aiatv-tbl");

        __builder.OpenElement(128, "thead");
        __builder.OpenElement(129, "tr");
        foreach (var cell in columns)
        {
            __builder.OpenElement(130, "th");
            __builder.AddAttribute(131, "scope", "col");
            __builder.AddAttribute(132, "style", Styles?.HeaderCell);
            __builder.AddAttribute(133, "class", $"bit-aiatv-thc {Classes?.HeaderCell}");
            __builder.AddContent(134, cell);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(136, "tbody");
        for (var r = 1; r < rows.Count; r++)
        {
            __builder.OpenElement(137, "tr");
            __builder.AddAttribute(138, "class", "bit-aiatv-trw");
            foreach (var cell in rows[r])
            {
                __builder.OpenElement(139, "td");
                __builder.AddAttribute(140, "style", Styles?.Cell);
                __builder.AddAttribute(141, "class", $"bit-aiatv-tdc {Classes?.Cell}");
                __builder.AddContent(142, cell);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.CloseElement();

        __builder.CloseElement();
    };

    /// <summary>
    /// Renders an image, deferring the request until the host has been vetted.
    /// </summary>
    private RenderFragment RenderImage(string source) => __builder =>
    {
        // Set this circuit, not because a published flag is missing: those are
        // static, so a host vetted once would skip the placeholder everywhere.
        var loaded = _loadedImage == source;

        switch (DecideImage(source, loaded))
        {
            case BitAiImageDecision.Show:
                __builder.OpenElement(143, "img");
                __builder.AddAttribute(144, "src", source);
                __builder.AddAttribute(145, "alt", Artifact.Title);
                // A revealed image is made focusable from script only, so it can take focus from
                // the button that disappeared without joining the tab order.
                __builder.AddAttribute(146, "tabindex", loaded ? "-1" : null);
                __builder.AddAttribute(147, "style", Styles?.Image);
                __builder.AddAttribute(148, "class", $"bit-aiatv-img {Classes?.Image}");
                __builder.AddElementReferenceCapture(149, value => _image = value);
                __builder.CloseElement();
                break;

            case BitAiImageDecision.AskFirst:
                __builder.OpenElement(150, "div");
                __builder.AddAttribute(151, "class", "bit-aiatv-imh");
                __builder.OpenComponent<BitActionButton>(152);
                __builder.AddComponentParameter(153, "IconName", "Photo2");
                __builder.AddComponentParameter(154, "Title", source);
                __builder.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadImage(source)));
                __builder.AddComponentParameter(156, "Classes", _ImagePlaceholderClasses);
                __builder.AddComponentParameter(157, "Styles", Styles?.ImagePlaceholder);
                __builder.AddComponentParameter(158, "ChildContent", (RenderFragment)(child =>
                {
                    // With no usable title the placeholder names the host instead, so the user
                    // sees where the request would go.
                    child.AddContent(159, Strings.LoadImage(string.IsNullOrWhiteSpace(Artifact.Title) ? ImageHostOf(source) : Artifact.Title));
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
                break;

            default:
                // No image at all - never fetched, no placeholder to click.
                __builder.OpenElement(160, "div");
                __builder.AddAttribute(161, "class", "bit-aiatv-imh");
                __builder.OpenElement(162, "span");
                __builder.AddAttribute(163, "style", Styles?.BlockedImage);
                __builder.AddAttribute(164, "class", $"bit-aiatv-imb {Classes?.BlockedImage}");
                __builder.AddContent(165, Artifact.Title);
                __builder.CloseElement();
                __builder.CloseElement();
                break;
        }
    };

    #endregion
}
