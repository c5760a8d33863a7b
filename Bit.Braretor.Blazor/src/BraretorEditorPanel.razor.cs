/*
 * Turns what the user does in the editor's side panel (tab keys, sliders, selects, colour pickers
 * and file pickers) into calls on the shared editor context, which holds the document, selection,
 * history and export defaults. Adjustment setters pass their transient flag straight to
 * SetAdjustmentAsync and pass null instead of an operation when the values are back at neutral.
 * OnParametersSet and SyncTransformFields keep panel-local state in line with the context: the
 * active tab, the export choices and the resize and canvas fields. The histogram is sampled from
 * the session preview and cached until the preview instance changes. Arrow-key tab changes only
 * record which tab wants focus, and OnAfterRenderAsync moves the focus after the render that shows
 * it.
 */
using System.Drawing;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Braretor;

/// <summary>
/// The tabbed side panel of the editor: adjustment sliders, filters, annotation styling,
/// the layer list, the history list and the export controls.
/// Adjustment sliders preview the change as the thumb moves and record it in history
/// once, when the thumb is released.
/// </summary>
public partial class BraretorEditorPanel : ComponentBase
{
    /// <summary>
    /// Every handler reads and writes through this context without null checks, so it must be set
    /// before the panel first renders.
    /// </summary>
    [Parameter, EditorRequired]
    public BraretorEditorContext Context { get; set; } = default!;

    /// <summary>
    /// Name offered when downloading the image or saving the project.
    /// </summary>
    [Parameter]
    public string DownloadFileName { get; set; } = "image";

    /// <summary>
    /// Panel-local tab ids; IsShown maps each one to a BraretorEditorPanels flag, and Style maps to
    /// the Tools flag and label.
    /// </summary>
    private enum PanelTab
    {
        Adjust,
        Filters,
        Transform,
        Style,
        Layers,
        History,
        Export,
    }

    /// <summary>
    /// The N format gives 32 hex digits, so each panel instance gets its own prefix and slider
    /// input ids stay distinct across panels on one page.
    /// </summary>
    private readonly string _id = $"bmg-panel-{Guid.NewGuid():N}";
    /// <summary>
    /// Looked up by OnAfterRenderAsync when focus must move; a tab with no entry here is simply not
    /// focused.
    /// </summary>
    private readonly Dictionary<PanelTab, ElementReference> _tabElements = [];

    private PanelTab _activeTab;
    /// <summary>
    /// A tab waiting for keyboard focus after the next render; null when nothing is pending.
    /// </summary>
    private PanelTab? _focusTab;
    // The dark and light ends of the duotone preset.
    private static readonly (BraretorRgba32 Shadow, BraretorRgba32 Highlight) DuotoneColors = (
        new(24, 32, 88, 255), new(250, 214, 140, 255));
    /// <summary>
    /// These export fields are overwritten from Context.ExportOptions whenever those defaults
    /// change; see OnParametersSet.
    /// </summary>
    private BraretorImageFormat _exportFormat = BraretorImageFormat.Jpeg;
    private BraretorImageExportOptions? _exportDefaults;
    private double _exportQuality = 0.85;
    private BraretorMetadataPolicy _metadataPolicy;
    private BraretorHueBand _band;

    /// <summary>The preview buffer the cached histogram below was computed from.</summary>
    private BraretorImageBuffer? _histogramSource;

    /// <summary>
    /// SVG path data for the histogram curve, plus the fraction of sampled pixels in bin 0 (pure
    /// black) and bin 255 (pure white).
    /// </summary>
    private (string Path, double Shadows, double Highlights)? _histogram;

    /// <summary>
    /// The output size the resize and canvas fields were last filled from; SyncTransformFields
    /// compares against it.
    /// </summary>
    private Size _transformFieldsFor;
    private int _resizeWidth;
    private int _resizeHeight;
    private bool _keepProportions = true;
    private int _canvasWidth;
    private int _canvasHeight;
    private BraretorAnchor _canvasAnchor;
    private BraretorRgba32 _canvasColor = BraretorRgba32.White;
    private bool _canvasTransparent;
    /// <summary>
    /// The annotation selection OnParametersSet last reacted to, so a tab switch happens only when
    /// the selection changes.
    /// </summary>
    private Guid? _shownSelection;

    private string KindOf(BraretorAnnotation annotation) => Context.Strings.FormatKind(annotation.Kind);

    private string NameOf(BraretorLayer layer) => layer.Name ?? Context.Strings.FormatKind(layer.Kind);

    /// <summary>
    /// Rebuilt on each access and filtered by IsShown; the order here is the order arrow keys cycle
    /// through.
    /// </summary>
    private (PanelTab Tab, string Label)[] Tabs =>
        new (PanelTab Tab, string Label)[]
        {
            (PanelTab.Adjust, Context.Strings.Adjust),
            (PanelTab.Filters, Context.Strings.Filters),
            (PanelTab.Transform, Context.Strings.Transform),
            (PanelTab.Style, Context.Strings.Tools),
            (PanelTab.Layers, Context.Strings.Layers),
            (PanelTab.History, Context.Strings.History),
            (PanelTab.Export, Context.Strings.Export),
        }.Where(t => IsShown(t.Tab)).ToArray();

    /// <summary>
    /// Every PanelTab not listed above falls to the default arm, so only Export reaches it today.
    /// </summary>
    private bool IsShown(PanelTab tab) => Context.Panels.HasFlag(tab switch
    {
        PanelTab.Adjust => BraretorEditorPanels.Adjust,
        PanelTab.Filters => BraretorEditorPanels.Filters,
        PanelTab.Transform => BraretorEditorPanels.Transform,
        PanelTab.Style => BraretorEditorPanels.Tools,
        PanelTab.Layers => BraretorEditorPanels.Layers,
        PanelTab.History => BraretorEditorPanels.History,
        _ => BraretorEditorPanels.Export,
    });

    /// <summary>
    /// The keys must match the switches in IsFilterActive and ApplyFilterAsync; an unknown key
    /// counts as inactive and applies no filter.
    /// </summary>
    private (string Key, string Label)[] FilterPresets =>
    [
        ("none", Context.Strings.None),
        ("grayscale", Context.Strings.Grayscale),
        ("sepia", Context.Strings.Sepia),
        ("invert", Context.Strings.Invert),
        ("posterize", Context.Strings.Posterize),
        ("threshold", Context.Strings.Threshold),
        ("blackAndWhite", Context.Strings.BlackAndWhite),
        ("duotone", Context.Strings.Duotone),
        ("document", Context.Strings.Document),
    ];

    /// <summary>
    /// These operation types make up the single filter preset slot. A channel mixer counts only
    /// when monochrome, so a colour channel-mixer adjustment survives preset changes.
    /// </summary>
    private static bool IsPreset(IBraretorImageOperation operation) =>
        operation is BraretorGrayscaleFilter or BraretorSepiaFilter or BraretorInvertFilter or BraretorPosterizeFilter
            or BraretorThresholdFilter or BraretorAdaptiveThresholdFilter or BraretorGradientMapOperation
            or BraretorChannelMixerAdjustment { IsMonochrome: true };

    /// <summary>
    /// Falls back to the first encodable format. For example, the Jpeg default with only PNG
    /// available exports as Png.
    /// </summary>
    private BraretorImageFormat ExportFormat =>
        AvailableFormats.Contains(_exportFormat) ? _exportFormat : AvailableFormats.First();

    /// <summary>
    /// The formats the export can write here; PNG alone until the capabilities are known.
    /// </summary>
    private IReadOnlyList<BraretorImageFormat> AvailableFormats =>
        Context.Capabilities?.EncodableFormats is { Count: > 0 } formats ? formats : [BraretorImageFormat.Png];

    /// <summary>
    /// Wraps at both ends: with 7 tabs, ArrowLeft on index 0 gives (0 - 1 + 7) % 7 = 6. If the
    /// current tab is not in the list, index is -1 and ArrowRight lands on 0.
    /// </summary>
    private void OnTabKeyDown(KeyboardEventArgs e, PanelTab current)
    {
        var tabs = Tabs;
        var index = Array.FindIndex(tabs, t => t.Tab == current);
        var next = e.Key switch
        {
            "ArrowRight" or "ArrowDown" => (index + 1) % tabs.Length,
            "ArrowLeft" or "ArrowUp" => (index - 1 + tabs.Length) % tabs.Length,
            "Home" => 0,
            "End" => tabs.Length - 1,
            _ => -1,
        };
        // Any other key leaves the tab and the focus as they are.
        if (next < 0)
        {
            return;
        }

        _activeTab = tabs[next].Tab;
        _focusTab = _activeTab;
    }

    /// <summary>
    /// Focus can only move once the new tab's element has rendered, so it is deferred to here.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusTab is not { } tab)
        {
            return;
        }

        // Cleared before the attempt, so a failed focus is not retried on every later render.
        _focusTab = null;
        if (!_tabElements.TryGetValue(tab, out var element))
        {
            return;
        }

        try
        {
            await element.FocusAsync();
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            // Moving the focus is best effort.
        }
    }

    /// <summary>
    /// Returns 0 when the adjustment is absent, which is the neutral slider position.
    /// </summary>
    private float GetValue<TOperation>(Func<TOperation, float> read) where TOperation : class, IBraretorImageOperation =>
        Context.FindAdjustment<TOperation>() is { } operation ? read(operation) : 0f;

    private Task SetShadowsHighlights(float shadows, float highlights, bool transient)
    {
        // When both values are zero, null is passed instead of an operation; the history entry
        // uses the Shadows label for both values.
        var adjustment = shadows == 0f && highlights == 0f ? null : new BraretorShadowsHighlightsAdjustment(shadows, highlights);
        return Context.SetAdjustmentAsync<BraretorShadowsHighlightsAdjustment>(adjustment, Context.Strings.Shadows, transient);
    }

    /// <summary>
    /// A value that is not a parseable hex string is ignored.
    /// </summary>
    private void UpdateColor(ChangeEventArgs e, bool stroke)
    {
        BraretorRgba32 color = default;
        if (e.Value is not string hex || !BraretorRgba32.TryParseHex(hex, out color))
        {
            return;
        }

        // The stroke takes the parsed colour as it is, but the fill keeps its current alpha, so
        // picking a colour does not reset fill opacity.
        Context.UpdateSettings(s => stroke
            ? s with { StrokeColor = color }
            : s with { FillColor = color.WithAlpha(s.FillColor.A) });
    }

    private void OnRedactionModeChanged(ChangeEventArgs e)
    {
        if (e.Value is string value && Enum.TryParse<BraretorRedactionMode>(value, out var mode))
        {
            Context.UpdateSettings(s => s with { RedactionMode = mode });
        }
    }

    private void OnFormatChanged(ChangeEventArgs e)
    {
        if (e.Value is string value && Enum.TryParse<BraretorImageFormat>(value, out var format))
        {
            _exportFormat = format;
        }
    }

    private void OnMetadataChanged(ChangeEventArgs e)
    {
        if (e.Value is string value && Enum.TryParse<BraretorMetadataPolicy>(value, out var policy))
        {
            _metadataPolicy = policy;
        }
    }

    /// <summary>
    /// The none entry counts as active when there is no document or its pipeline holds no preset
    /// operation.
    /// </summary>
    private bool IsFilterActive(string key) => key switch
    {
        "grayscale" => Context.FindAdjustment<BraretorGrayscaleFilter>() is not null,
        "sepia" => Context.FindAdjustment<BraretorSepiaFilter>() is not null,
        "invert" => Context.FindAdjustment<BraretorInvertFilter>() is not null,
        "posterize" => Context.FindAdjustment<BraretorPosterizeFilter>() is not null,
        "threshold" => Context.FindAdjustment<BraretorThresholdFilter>() is not null,
        "blackAndWhite" => Context.FindAdjustment<BraretorChannelMixerAdjustment>() is { IsMonochrome: true },
        "duotone" => Context.FindAdjustment<BraretorGradientMapOperation>() is not null,
        "document" => Context.FindAdjustment<BraretorAdaptiveThresholdFilter>() is not null,
        "none" => Context.Document is not { } document || !document.Pipeline.Any(IsPreset),
        _ => false,
    };

    /// <summary>
    /// Builds the preset operation for the key; none and unknown keys give null, which only clears
    /// the slot.
    /// </summary>
    private Task ApplyFilterAsync(string key)
    {
        IBraretorImageOperation? filter = key switch
        {
            "grayscale" => new BraretorGrayscaleFilter(1f),
            "sepia" => new BraretorSepiaFilter(1f),
            "invert" => new BraretorInvertFilter(1f),
            "posterize" => new BraretorPosterizeFilter(6),
            "threshold" => new BraretorThresholdFilter(0.5f),
            "blackAndWhite" => BraretorChannelMixerAdjustment.Monochrome(0.3f, 0.59f, 0.11f, 0f),
            "duotone" => BraretorGradientMapOperation.Duotone(DuotoneColors.Shadow, DuotoneColors.Highlight, 1f),
            "document" => new BraretorAdaptiveThresholdFilter(
                Math.Clamp(Math.Max(Context.OutputSize.Width, Context.OutputSize.Height) / 60f, 8f, 500f),
                0.2f, BraretorAdaptiveThresholdMethod.Mean, null),
            _ => null,
        };
        var label = key switch
        {
            "grayscale" => Context.Strings.Grayscale,
            "sepia" => Context.Strings.Sepia,
            "invert" => Context.Strings.Invert,
            "posterize" => Context.Strings.Posterize,
            "threshold" => Context.Strings.Threshold,
            "blackAndWhite" => Context.Strings.BlackAndWhite,
            "duotone" => Context.Strings.Duotone,
            "document" => Context.Strings.Document,
            _ => Context.Strings.Filters,
        };

        // The result is committed as one non-transient history step, labelled with the preset name
        // or with Filters for none.
        return Context.ApplyAsync(document =>
        {
            var pipeline = document.Pipeline;
            // Walks backwards so that earlier indices stay valid after each RemoveAt. RemoveAt
            // returns a new list, which is reassigned, and every preset is dropped before the new
            // one is appended, leaving at most one.
            for (var i = pipeline.Count - 1; i >= 0; i--)
            {
                if (IsPreset(pipeline[i]))
                {
                    pipeline = pipeline.RemoveAt(i);
                }
            }

            return document.WithPipeline(filter is null ? pipeline : pipeline.Add(filter));
        }, label, false);
    }

    private Task GoToHistory(int index) => Context.GoToHistoryAsync(index);

    /// <summary>
    /// Both values at zero pass null; the history label is Whites for either value.
    /// </summary>
    private Task SetWhitesBlacks(float whites, float blacks, bool transient) =>
        Context.SetAdjustmentAsync<BraretorWhitesBlacksAdjustment>(
            whites == 0f && blacks == 0f ? null : new BraretorWhitesBlacksAdjustment(whites, blacks),
            Context.Strings.Whites, transient);

    /// <summary>
    /// Shows the shift of the currently chosen band only; default when no HSL mixer exists.
    /// </summary>
    private BraretorHslShift Shift =>
        Context.FindAdjustment<BraretorHslAdjustment>() is { } mixer ? mixer[_band] : default;

    private Task SetShift(BraretorHslShift shift, bool transient)
    {
        // Starts from the existing mixer so other bands keep their shifts, then replaces the
        // current band. A mixer that ends up as identity is passed as null.
        var mixer = (Context.FindAdjustment<BraretorHslAdjustment>() ?? new BraretorHslAdjustment()).With(_band, shift);
        return Context.SetAdjustmentAsync<BraretorHslAdjustment>(
            mixer.IsIdentity ? null : mixer, Context.Strings.ColorMixer, transient);
    }

    /// <summary>
    /// The band choice only changes which band Shift and SetShift act on; the document is
    /// untouched.
    /// </summary>
    private void OnBandChanged(ChangeEventArgs e)
    {
        if (e.Value is string value && Enum.TryParse<BraretorHueBand>(value, out var band))
        {
            _band = band;
        }
    }

    private string BandName(BraretorHueBand band) => band switch
    {
        BraretorHueBand.Reds => Context.Strings.Reds,
        BraretorHueBand.Oranges => Context.Strings.Oranges,
        BraretorHueBand.Yellows => Context.Strings.Yellows,
        BraretorHueBand.Greens => Context.Strings.Greens,
        BraretorHueBand.Aquas => Context.Strings.Aquas,
        BraretorHueBand.Blues => Context.Strings.Blues,
        BraretorHueBand.Purples => Context.Strings.Purples,
        _ => Context.Strings.Magentas,
    };

    /// <summary>
    /// Distances below 1 pixel pass null, so slider values from 0 up to 1 clear the blur.
    /// </summary>
    private Task SetMotionBlur(float distance, float angle, bool transient) =>
        Context.SetAdjustmentAsync<BraretorMotionBlurFilter>(
            distance < 1f ? null : new BraretorMotionBlurFilter(distance, angle, null),
            Context.Strings.MotionBlur, transient);

    /// <summary>
    /// Any amount of zero or less passes null.
    /// </summary>
    private Task SetZoomBlur(float amount, bool transient) =>
        Context.SetAdjustmentAsync<BraretorRadialBlurFilter>(
            amount <= 0f ? null : new BraretorRadialBlurFilter(amount, BraretorRadialBlurMode.Zoom, null, null),
            Context.Strings.ZoomBlur, transient);

    /// <summary>
    /// Returns null when there is no preview, the preview is disposed, or every sampled pixel is
    /// transparent. That last case is not cached and is recomputed on each call.
    /// </summary>
    private (string Path, double Shadows, double Highlights)? GetHistogram()
    {
        var preview = Context.Session?.Preview;
        if (preview is null || preview.IsDisposed)
        {
            return null;
        }

        // The cache is keyed by reference, so a new preview buffer always triggers a fresh count.
        if (ReferenceEquals(preview, _histogramSource) && _histogram is not null)
        {
            return _histogram;
        }

        var bins = new long[256];
        long counted = 0;
        // Samples every 4th row and column, about 1 in 16 pixels, and skips fully transparent
        // ones.
        for (var y = 0; y < preview.Height; y += 4)
        {
            var row = preview.GetRow(y);
            for (var x = 0; x < row.Length; x += 4)
            {
                var pixel = row[x];
                if (pixel.A != 0)
                {
                    bins[BraretorMaskBuffer.Luma(pixel)]++;
                    counted++;
                }
            }
        }

        if (counted == 0)
        {
            return null;
        }

        // The peak ignores bins 0 and 255 so clipped extremes do not flatten the rest; those two
        // bars are capped at full height by Math.Min below.
        var peak = Math.Max(1L, bins.Skip(1).Take(254).Max());
        var path = new StringBuilder("M0 64");
        for (var i = 0; i < 256; i++)
        {
            // Heights run from 64 (empty) up to 0 (peak): a bin holding half the peak count plots
            // at 32.
            var height = 64d - Math.Min(64d, bins[i] * 64d / peak);
            path.Append(CultureInfo.InvariantCulture, $" L{i} {height:0.#}");
        }

        // Drops back to the baseline and closes the shape so it can be filled.
        path.Append(" L255 64 Z");
        _histogramSource = preview;
        _histogram = (path.ToString(), (double)bins[0] / counted, (double)bins[255] / counted);
        return _histogram;
    }

    private float GetStraighten() =>
        Context.FindAdjustment<BraretorStraightenOperation>() is { } straighten ? (float)straighten.Degrees : 0f;

    /// <summary>
    /// Fields refresh only when the output size changes and is non-empty, so typed values survive
    /// re-renders until the image size itself changes.
    /// </summary>
    private void SyncTransformFields()
    {
        var size = Context.OutputSize;
        if (size == _transformFieldsFor || size.IsEmpty)
        {
            return;
        }

        _transformFieldsFor = size;
        _resizeWidth = _canvasWidth = size.Width;
        _resizeHeight = _canvasHeight = size.Height;
    }

    /// <summary>
    /// Values are clamped to 1 through 16384; unparseable input returns the fallback, which callers
    /// pass as the field's previous value.
    /// </summary>
    private static int ParseSize(ChangeEventArgs e, int fallback) =>
        int.TryParse(e.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)
            ? Math.Clamp(size, 1, 16384)
            : fallback;

    /// <summary>
    /// With proportions kept, the other side follows the current output aspect: for 4000x3000
    /// output, width 800 gives height round(800 * 3000 / 4000) = 600, and never less than 1.
    /// </summary>
    private void OnResizeChanged(ChangeEventArgs e, bool width)
    {
        var size = Context.OutputSize;
        if (width)
        {
            _resizeWidth = ParseSize(e, _resizeWidth);
            if (_keepProportions && size.Width > 0)
            {
                _resizeHeight = Math.Max(1, (int)Math.Round((double)_resizeWidth * size.Height / size.Width));
            }
        }
        else
        {
            _resizeHeight = ParseSize(e, _resizeHeight);
            if (_keepProportions && size.Height > 0)
            {
                _resizeWidth = Math.Max(1, (int)Math.Round((double)_resizeHeight * size.Width / size.Height));
            }
        }
    }

    private void OnAnchorChanged(ChangeEventArgs e)
    {
        if (e.Value is string value && Enum.TryParse<BraretorAnchor>(value, out var anchor))
        {
            _canvasAnchor = anchor;
        }
    }

    /// <summary>
    /// Invalid hex input leaves the canvas colour unchanged.
    /// </summary>
    private void OnCanvasColorChanged(ChangeEventArgs e)
    {
        BraretorRgba32 color = default;
        if (e.Value is string hex && BraretorRgba32.TryParseHex(hex, out color))
        {
            _canvasColor = color;
        }
    }

    /// <summary>
    /// A selection change opens the Style tab only when that tab is enabled and the Layers tab is
    /// not active.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A newly selected annotation brings up its styling tools, unless the layer list is open.
        var selected = Context.SelectedAnnotationId;
        if (selected != _shownSelection)
        {
            if (selected is not null && _activeTab != PanelTab.Layers && IsShown(PanelTab.Style))
            {
                _activeTab = PanelTab.Style;
            }

            _shownSelection = selected;
        }
        // If the active tab was turned off, the first visible tab is chosen; with no visible tabs
        // it stays as it is.
        if (!IsShown(_activeTab) && Tabs is [var first, ..])
        {
            _activeTab = first.Tab;
        }

        // Export fields reset only when the context's format, quality or metadata defaults differ
        // from those last seen, so the user's choices persist across ordinary re-renders.
        var defaults = Context.ExportOptions;
        if (_exportDefaults is null || defaults.Format != _exportDefaults.Format
            || defaults.Quality != _exportDefaults.Quality || defaults.Metadata != _exportDefaults.Metadata)
        {
            _exportFormat = defaults.Format;
            _exportQuality = defaults.Quality;
            _metadataPolicy = defaults.Metadata;
        }
        _exportDefaults = defaults;
    }

    /// <summary>
    /// With no selection or a locked annotation this does nothing, so locked annotations cannot be
    /// restyled from here.
    /// </summary>
    private Task UpdateSelected(Func<BraretorAnnotation, BraretorAnnotation> change, bool transient)
    {
        var annotation = Context.SelectedAnnotation;
        if (annotation is null || annotation.IsLocked)
        {
            return Task.CompletedTask;
        }

        return Context.UpdateAnnotationAsync(change(annotation), transient);
    }

    private Task SetText(BraretorTextAnnotation text, ChangeEventArgs e, bool transient)
    {
        if (e.Value is not string value)
        {
            return Task.CompletedTask;
        }

        // MeasuredSize is cleared together with the text so that the measured size of the old text
        // is not kept; other annotation kinds pass through unchanged.
        return UpdateSelected(a => a is BraretorTextAnnotation t ? t with { Text = value, MeasuredSize = null } : a, transient);
    }

    private Task OnAddImageLayer(InputFileChangeEventArgs e) =>
        Context.AddImageLayerAsync(BraretorImageSource.FromBrowserFile(e.File));

    private Task OnOpenProject(InputFileChangeEventArgs e) => Context.OpenProjectAsync(e.File);

    /// <summary>
    /// With no active layer or a locked one this does nothing, as with annotations.
    /// </summary>
    private Task UpdateActiveLayer(Func<BraretorLayer, BraretorLayer> change, bool transient)
    {
        var layer = Context.ActiveLayer;
        if (layer is null || layer.IsLocked)
        {
            return Task.CompletedTask;
        }

        return Context.UpdateLayerAsync(change(layer), transient);
    }

    /// <summary>
    /// Unknown mode strings are ignored; a valid one is applied as a committed step, not a
    /// transient one.
    /// </summary>
    private Task OnBlendModeChanged(ChangeEventArgs e)
    {
        if (e.Value is not string value || !Enum.TryParse<BraretorBlendMode>(value, out var mode))
        {
            return Task.CompletedTask;
        }

        return UpdateActiveLayer(l => l with { BlendMode = mode }, false);
    }

    /// <summary>
    /// Starts from the last seen defaults and overrides format, quality and metadata with the
    /// panel's choices; ExportFormat keeps the format to one the session can encode.
    /// </summary>
    private Task DownloadAsync() =>
        Context.DownloadAsync(DownloadFileName, (_exportDefaults ?? Context.ExportOptions) with
        {
            Format = ExportFormat,
            Quality = _exportQuality,
            Metadata = _metadataPolicy,
        });

    /// <summary>
    /// Sequence numbers are fixed literals, so each call renders the same tree shape and Blazor can
    /// diff repeated slider renders.
    /// </summary>
    private RenderFragment RenderSlider(string label, double value, double min, double max, double step,
        Func<double, Task> onInput, Func<Task>? onCommit) => builder =>
    {
        // The id combines the panel id with the label's ordinal hash, which links the label's for
        // attribute to its input.
        var inputId = $"{_id}-{label.GetHashCode(StringComparison.Ordinal):x}";
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bmg-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "bmg-field-label");
        builder.AddAttribute(4, "for", inputId);
        builder.AddContent(5, label);
        builder.OpenElement(6, "output");
        builder.AddAttribute(7, "class", "bmg-field-value");
        builder.AddContent(8, value.ToString("0.##", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "range");
        builder.AddAttribute(11, "class", "bmg-slider");
        builder.AddAttribute(12, "id", inputId);
        builder.AddAttribute(13, "min", min.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(14, "max", max.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(15, "step", step.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(16, "value", value.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(17, "aria-valuetext", $"{label} {value:0.##}");
        // Fires on every thumb move; input that does not parse as an invariant-culture double is
        // ignored rather than passed on.
        builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
        {
            if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                await onInput(parsed);
            }
        }));
        // Without a commit callback no change handler is attached, so such a slider only ever
        // reports input values.
        if (onCommit is not null)
        {
            builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async _ => await onCommit()));
        }
        builder.CloseElement();
        builder.CloseElement();
    };
}
