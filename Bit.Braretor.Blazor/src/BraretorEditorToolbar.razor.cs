/*
 * Renders the editor toolbar by building the render tree by hand from the shared Context. It draws
 * tool buttons, rotate and flip, undo/redo/reset, compare, zoom, optional selection and crop
 * groups, and a download button. Every label, active state and disabled state is read from Context
 * on each render, and each click calls a Context method, so the toolbar keeps no editor state of
 * its own. OpenGroup opens a wrapper element that the caller must close, while the button helpers
 * each close what they open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;


namespace Bit.Braretor;


public partial class BraretorEditorToolbar : ComponentBase
{
    /// <summary>The editor context.</summary>
    [Parameter, EditorRequired] public required BraretorEditorContext Context { get; set; }

    /// <summary>Whether the export button is shown in the toolbar.</summary>
    [Parameter] public bool ShowExport { get; set; } = true;

    /// <summary>The suggested file name for the export button.</summary>
    [Parameter] public string DownloadFileName { get; set; } = "image";


    /// <summary>
    /// Buttons come out in the order of Context.OfferedTools, not in the order of the Tools table.
    /// A kind missing from the table gets no button, and a kind listed twice in OfferedTools gets
    /// two buttons.
    /// </summary>
    private IEnumerable<(BraretorEditorToolKind Kind, string Label, string Icon)> OfferedTools
    {
        get
        {
            // Tools builds a new array on every read, so it is read once here; reading it inside
            // the lambda would rebuild the array for each offered kind.
            var all = Tools;
            return Context.OfferedTools.SelectMany(kind => all.Where(t => t.Kind == kind));
        }
    }


    /// <summary>
    /// Labels come from Context.Strings at each read, so a change of strings shows on the next
    /// render. The order of this table has no effect on what is displayed.
    /// </summary>
    private (BraretorEditorToolKind Kind, string Label, string Icon)[] Tools => new (BraretorEditorToolKind, string, string)[]
    {
        (BraretorEditorToolKind.Select, Context.Strings.Select, BraretorIcons.Select),
        (BraretorEditorToolKind.Pan, Context.Strings.Pan, BraretorIcons.Pan),
        (BraretorEditorToolKind.Crop, Context.Strings.Crop, BraretorIcons.Crop),
        (BraretorEditorToolKind.Draw, Context.Strings.Draw, BraretorIcons.Pen),
        (BraretorEditorToolKind.Arrow, Context.Strings.Arrow, BraretorIcons.Arrow),
        (BraretorEditorToolKind.Line, Context.Strings.Line, BraretorIcons.Line),
        (BraretorEditorToolKind.Rectangle, Context.Strings.Rectangle, BraretorIcons.Rectangle),
        (BraretorEditorToolKind.Ellipse, Context.Strings.Ellipse, BraretorIcons.Ellipse),
        (BraretorEditorToolKind.Text, Context.Strings.Text, BraretorIcons.Text),
        (BraretorEditorToolKind.Step, Context.Strings.Step, BraretorIcons.Step),
        (BraretorEditorToolKind.Highlight, Context.Strings.Highlight, BraretorIcons.Highlight),
        (BraretorEditorToolKind.Redact, Context.Strings.Redact, BraretorIcons.Redact),
        (BraretorEditorToolKind.Brush, Context.Strings.Brush, BraretorIcons.Brush),
        (BraretorEditorToolKind.Eraser, Context.Strings.Eraser, BraretorIcons.Eraser),
        (BraretorEditorToolKind.Fill, Context.Strings.Fill, BraretorIcons.Fill),
        (BraretorEditorToolKind.MagicEraser, Context.Strings.MagicEraser, BraretorIcons.MagicEraser),
        (BraretorEditorToolKind.Eyedropper, Context.Strings.Eyedropper, BraretorIcons.Eyedropper),
        (BraretorEditorToolKind.SelectRectangle, Context.Strings.SelectRectangle, BraretorIcons.SelectRectangle),
        (BraretorEditorToolKind.SelectEllipse, Context.Strings.SelectEllipse, BraretorIcons.SelectEllipse),
        (BraretorEditorToolKind.Lasso, Context.Strings.Lasso, BraretorIcons.Lasso),
        (BraretorEditorToolKind.MagicWand, Context.Strings.MagicWand, BraretorIcons.MagicWand),
    };


    /// <summary>
    /// Sequence numbers are fixed per source position so that Blazor can diff renders, even when
    /// the selection and crop groups appear and disappear. Each group starts at a multiple of ten
    /// because OpenGroup uses its number plus the next three.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bmg-toolbar");
        builder.AddAttribute(2, "role", "toolbar");
        builder.AddAttribute(3, "aria-label", Context.Strings.ToolbarLabel);
        builder.AddAttribute(4, "aria-orientation", "horizontal");

        // Drawing, annotation and selection tools
        OpenGroup(builder, 10, Context.Strings.Tools);
        // Every loop pass reuses sequences 20 to 28, and there is no key, so buttons are matched
        // by position between renders.
        foreach (var (kind, label, icon) in OfferedTools)
        {
            // Marks the button whose kind equals the current tool, which drives both the active
            // CSS class and aria-pressed.
            var active = Context.Tool == kind;
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            // When inactive this yields "bmg-tool " with a trailing space.
            builder.AddAttribute(22, "class", "bmg-tool " + (active ? "bmg-tool-active" : null));
            builder.AddAttribute(23, "title", label);
            builder.AddAttribute(24, "aria-label", label);
            builder.AddAttribute(25, "aria-pressed", active ? "true" : "false");
            // Tool buttons are disabled only when there is no image; unlike the transform buttons,
            // they stay enabled while the editor is busy.
            builder.AddAttribute(26, "disabled", !Context.HasImage);
            // The foreach variable is fresh on each pass, so each lambda sets its own kind.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.SetTool(kind)));
            // Cast to MarkupString so the icon string is inserted as raw HTML rather than escaped
            // text.
            builder.AddContent(28, (MarkupString)icon);
            builder.CloseElement();
        }
        // Closes the tools group opened by OpenGroup.
        builder.CloseElement();

        // Rotate and flip
        var transformDisabled = !Context.HasImage || Context.IsBusy;
        OpenGroup(builder, 30, Context.Strings.Transform);
        // Rotates by -90 degrees for left and by +90 degrees for right.
        AddIconButton(builder, 40, Context.Strings.RotateLeft, BraretorIcons.RotateLeft, transformDisabled,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.RotateAsync(-90)));
        AddIconButton(builder, 41, Context.Strings.RotateRight, BraretorIcons.RotateRight, transformDisabled,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.RotateAsync(90)));
        // Passing true to FlipAsync is used for the horizontal flip and false for the vertical
        // flip.
        AddIconButton(builder, 42, Context.Strings.FlipHorizontal, BraretorIcons.FlipHorizontal, transformDisabled,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.FlipAsync(true)));
        AddIconButton(builder, 43, Context.Strings.FlipVertical, BraretorIcons.FlipVertical, transformDisabled,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.FlipAsync(false)));
        builder.CloseElement();

        // Undo, redo and reset
        OpenGroup(builder, 50, Context.Strings.History);
        // Undo and redo need history in Context and are also blocked while busy.
        AddIconButton(builder, 60, Context.Strings.Undo, BraretorIcons.Undo, !Context.CanUndo || Context.IsBusy,
            EventCallback.Factory.Create<MouseEventArgs>(this, Context.Undo));
        AddIconButton(builder, 61, Context.Strings.Redo, BraretorIcons.Redo, !Context.CanRedo || Context.IsBusy,
            EventCallback.Factory.Create<MouseEventArgs>(this, Context.Redo));
        AddIconButton(builder, 62, Context.Strings.Reset, BraretorIcons.Reset, !Context.HasImage || Context.IsBusy,
            EventCallback.Factory.Create<MouseEventArgs>(this, Context.Reset));
        builder.CloseElement();

        // Inserts an empty spacer div between the history group and the compare group.
        builder.AddMarkupContent(70, "<div class=\"bmg-toolbar-spacer\"></div>");

        // Before/after comparison
        OpenGroup(builder, 80, Context.Strings.Compare);
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "type", "button");
        builder.AddAttribute(92, "class", "bmg-tool " + (Context.IsComparing ? "bmg-tool-active" : null));
        // The title gets " (\)" appended; the C# escape produces a single backslash.
        builder.AddAttribute(93, "title", Context.Strings.Compare + " (\\)");
        builder.AddAttribute(94, "aria-label", Context.Strings.Compare);
        builder.AddAttribute(95, "aria-pressed", Context.IsComparing ? "true" : "false");
        builder.AddAttribute(96, "disabled", !Context.HasImage);
        // The lambda reads IsComparing at click time and passes its negation, so each click
        // toggles comparison.
        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.SetCompareAsync(!Context.IsComparing)));
        builder.AddContent(98, (MarkupString)BraretorIcons.Compare);
        builder.CloseElement();
        builder.CloseElement();

        // Zoom
        var zoomText = Context.Strings.FormatPercent(Context.Zoom);
        // The zoom group is labelled with the zoom-to-fit string.
        OpenGroup(builder, 100, Context.Strings.ZoomToFit);
        // Each step divides by 1.25, so a zoom of 1.0 goes to 0.8 and then to 0.64. The "−" glyph
        // passes through the icon path as markup.
        AddIconButton(builder, 110, Context.Strings.ZoomOut, "−", !Context.HasImage,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.SetZoom(Context.Zoom / 1.25)));
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "type", "button");
        builder.AddAttribute(113, "class", "bmg-tool bmg-zoom-value");
        builder.AddAttribute(114, "title", Context.Strings.ZoomToFit);
        // The current zoom percentage is the button's visible text; the accessible name combines
        // that percentage with the fit-to-window action the click performs.
        builder.AddAttribute(115, "aria-label", zoomText + ", " + Context.Strings.ZoomToFit);
        builder.AddAttribute(116, "disabled", !Context.HasImage);
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Context.FitToWindow));
        builder.AddContent(118, zoomText);
        builder.CloseElement();
        // Each step multiplies by 1.25, so a zoom of 1.0 goes to 1.25 and then to 1.5625. Zooming
        // out and then in returns to the same value, apart from floating-point rounding.
        AddIconButton(builder, 119, Context.Strings.ZoomIn, "+", !Context.HasImage,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.SetZoom(Context.Zoom * 1.25)));
        builder.CloseElement();

        // Selection actions
        if (Context.HasSelection)
        {
            // This group is rendered only while Context reports a selection.
            OpenGroup(builder, 130, Context.Strings.Selection);
            AddTextButton(builder, 140, "bmg-button", Context.Strings.ClearSelection, Context.IsBusy,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.ClearSelectionAsync));
            AddTextButton(builder, 141, "bmg-button", Context.Strings.FillSelection, Context.IsBusy,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.FillSelectionAsync));
            AddTextButton(builder, 142, "bmg-button", Context.Strings.CopyToLayer, Context.IsBusy,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.CopySelectionToLayerAsync));
            AddTextButton(builder, 143, "bmg-button", Context.Strings.CropToSelection, Context.IsBusy,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.CropToSelectionAsync));
            AddTextButton(builder, 144, "bmg-button", Context.Strings.InvertSelection, Context.IsBusy,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.InvertSelection));
            // Deselect is never disabled, so the selection can be dropped even while busy.
            AddTextButton(builder, 145, "bmg-button", Context.Strings.Deselect, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.Deselect));
            builder.CloseElement();
        }

        // Crop confirmation
        if (Context.Tool == BraretorEditorToolKind.Crop)
        {
            // Apply and Cancel crop appear only while the Crop tool is active.
            OpenGroup(builder, 150, Context.Strings.Crop);
            AddTextButton(builder, 160, "bmg-button bmg-button-primary", Context.Strings.ApplyCrop, Context.IsBusy,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.ApplyCropAsync));
            // Cancel is never disabled, so crop mode can be left while busy.
            AddTextButton(builder, 161, "bmg-button", Context.Strings.CancelCrop, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, Context.CancelCrop));
            builder.CloseElement();
        }

        if (ShowExport)
        {
            // The file name comes from the DownloadFileName parameter, and the second argument is
            // passed as null.
            AddTextButton(builder, 170, "bmg-button bmg-button-primary", Context.Strings.Download, !Context.HasImage || Context.IsBusy,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Context.DownloadAsync(DownloadFileName, null)));
        }

        // Closes the outer toolbar div.
        builder.CloseElement();
    }


    /// <summary>
    /// Opens a labelled group div and leaves it open; the caller adds children and then calls
    /// CloseElement. It uses sequences from sequence to sequence + 3.
    /// </summary>
    private static void OpenGroup(RenderTreeBuilder builder, int sequence, string label)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "bmg-toolgroup");
        builder.AddAttribute(sequence + 2, "role", "group");
        builder.AddAttribute(sequence + 3, "aria-label", label);
    }


    /// <summary>
    /// Wraps the button in a region so that its inner sequences restart at 0. This lets several
    /// calls inside one group each use a single outer sequence number.
    /// </summary>
    private static void AddIconButton(RenderTreeBuilder builder, int sequence, string label, string icon, bool disabled, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "bmg-tool");
        builder.AddAttribute(3, "title", label);
        builder.AddAttribute(4, "aria-label", label);
        builder.AddAttribute(5, "disabled", disabled);
        builder.AddAttribute(6, "onclick", onClick);
        // The icon is raw markup, which is why plain glyphs like "+" also work here.
        builder.AddContent(7, (MarkupString)icon);
        builder.CloseElement();
        builder.CloseRegion();
    }


    /// <summary>
    /// Same region pattern as AddIconButton, but the text is added as plain escaped content with no
    /// title or aria-label, and the caller supplies the CSS class.
    /// </summary>
    private static void AddTextButton(RenderTreeBuilder builder, int sequence, string cssClass, string text, bool disabled, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddAttribute(4, "onclick", onClick);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
