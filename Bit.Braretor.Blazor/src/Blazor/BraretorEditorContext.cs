/*
 * Gives toolbar, panel and footer templates a narrow view of BraretorEditor. Every property reads
 * the editor's state again on each access, so nothing is cached. Every action is forwarded to the
 * editor, either directly or through ApplyAsync with a label for the history. When there is no
 * session or document, the properties return neutral values instead of throwing: Size.Empty,
 * false, empty lists, null, or -1 for the history position.
 */
using System.Drawing;
using Microsoft.AspNetCore.Components.Forms;

namespace Bit.Braretor.Blazor;

/// <summary>
/// What a toolbar or panel sees of the editor: its state, and the actions it offers. Custom
/// <c>Toolbar</c>, <c>Panel</c> and <c>Footer</c> templates receive one.
/// </summary>
public sealed class BraretorEditorContext(BraretorEditor editor)
{
    /// <summary>
    /// These pass-throughs hold no copy, so a template that re-renders sees the editor's current
    /// values.
    /// </summary>
    public BraretorEditorStrings Strings => editor.Strings;
    public BraretorEditorPanels Panels => editor.Panels;
    public BraretorImageExportOptions ExportOptions => editor.ExportOptions;
    public BraretorImageCapabilities? Capabilities => editor.BrowserCapabilities;

    public BraretorImageEditSession? Session => editor.Session;
    public BraretorImageDocument? Document => editor.Document;
    /// <summary>
    /// Whether an image is loaded follows the session, not the document.
    /// </summary>
    public bool HasImage => editor.Session is not null;
    public bool IsBusy => editor.IsBusy;
    /// <summary>
    /// Without a session both the size and the proxy flag fall back, to Size.Empty and to false.
    /// </summary>
    public Size SourceSize => editor.Session?.SourceSize ?? Size.Empty;
    public bool UsesProxy => editor.Session?.UsesProxy ?? false;

    /// <summary>The size the image exports at, after the geometry of the edits.</summary>
    public Size OutputSize => editor.Document is { } document && document.TryGetOutputSize(out var size) ? size : Size.Empty;

    public BraretorEditorToolKind Tool => editor.Tool;
    public IReadOnlyList<BraretorEditorToolKind> OfferedTools => editor.OfferedTools;
    public BraretorEditorToolSettings Settings => editor.Settings;
    public double Zoom => editor.Zoom;
    public bool IsComparing => editor.IsComparing;
    public bool IsPickingWhiteBalance => editor.IsPickingWhiteBalance;

    /// <summary>
    /// With no session there is nothing to undo or redo, so both flags are false.
    /// </summary>
    public bool CanUndo => editor.Session?.History.CanUndo ?? false;
    public bool CanRedo => editor.Session?.History.CanRedo ?? false;
    public IReadOnlyList<BraretorHistoryEntry> History => editor.Session?.History.Entries ?? [];
    /// <summary>
    /// Without a session the position is -1, which matches no index of the History list.
    /// </summary>
    public int HistoryPosition => editor.Session?.History.Position ?? -1;

    /// <summary>
    /// Layers and annotations read as empty lists while no document is loaded.
    /// </summary>
    public IReadOnlyList<BraretorLayer> Layers => editor.Document?.Layers ?? [];
    public IReadOnlyList<BraretorAnnotation> Annotations => editor.Document?.Annotations ?? [];
    public Guid? ActiveLayerId => editor.ActiveLayerId;
    /// <summary>
    /// Null when no layer is active or there is no document; otherwise it is whatever FindLayer
    /// returns for that id.
    /// </summary>
    public BraretorLayer? ActiveLayer => editor.ActiveLayerId is { } id ? editor.Document?.FindLayer(id) : null;
    public Guid? SelectedAnnotationId => editor.SelectedAnnotationId;
    /// <summary>
    /// Resolved the same way as ActiveLayer, this time through FindAnnotation.
    /// </summary>
    public BraretorAnnotation? SelectedAnnotation => editor.SelectedAnnotationId is { } id ? editor.Document?.FindAnnotation(id) : null;
    public bool HasSelection => editor.Selection is not null;

    /// <summary>The first operation of the given type in the pipeline, if any.</summary>
    public TOperation? FindAdjustment<TOperation>() where TOperation : class, IBraretorImageOperation =>
        editor.Document?.Pipeline.OfType<TOperation>().FirstOrDefault();

    public void SetTool(BraretorEditorToolKind tool) => editor.SetTool(tool);
    /// <summary>
    /// The function receives the current settings, and what it returns replaces them whole through
    /// SetSettings, so a template can change one value without reading the settings first.
    /// </summary>
    public void UpdateSettings(Func<BraretorEditorToolSettings, BraretorEditorToolSettings> change) => editor.SetSettings(change(editor.Settings));
    public void SetZoom(double zoom) => editor.SetZoom(zoom);
    public void FitToWindow() => editor.FitToWindow();
    public Task SetCompareAsync(bool compare) => editor.SetCompareAsync(compare);

    /// <summary>
    /// Undo, redo and reset are synchronous on the editor; most of the edits below return the
    /// editor's Task instead.
    /// </summary>
    public void Undo() => editor.Undo();
    public void Redo() => editor.Redo();
    public void Reset() => editor.Reset();
    public Task GoToHistoryAsync(int index) => editor.GoToHistoryAsync(index);

    public Task RotateAsync(int degrees) => editor.RotateAsync(degrees);
    public Task FlipAsync(bool horizontal) => editor.FlipAsync(horizontal);
    public Task ApplyCropAsync() => editor.ApplyCropAsync();
    public void CancelCrop() => editor.CancelCrop();
    /// <summary>
    /// The transient flag is passed on unchanged, here and in every other method that takes one.
    /// </summary>
    public Task SetStraightenAsync(double degrees, bool transient) => editor.SetStraightenAsync(degrees, transient);
    public Task ResizeAsync(int width, int height) => editor.ResizeAsync(width, height);
    public Task SetCanvasSizeAsync(int width, int height, BraretorAnchor anchor, BraretorRgba32 background) => editor.SetCanvasSizeAsync(width, height, anchor, background);
    public Task TrimAsync() => editor.TrimAsync();

    public Task SetAdjustmentAsync<TOperation>(TOperation? operation, string label, bool transient) where TOperation : class, IBraretorImageOperation =>
        editor.SetAdjustmentAsync(operation, label, transient);
    /// <summary>
    /// The change maps the current document to a new one; the label is the history entry's text.
    /// </summary>
    public Task ApplyAsync(Func<BraretorImageDocument, BraretorImageDocument> change, string label, bool transient) => editor.ApplyAsync(change, label, transient);
    public Task ToggleAutoLevelsAsync() => editor.ToggleAutoLevelsAsync();
    public Task ToggleAutoWhiteBalanceAsync() => editor.ToggleAutoWhiteBalanceAsync();
    public void PickWhiteBalance() => editor.PickWhiteBalance();

    public Task ClearSelectionAsync() => editor.ClearSelectionAsync();
    public Task FillSelectionAsync() => editor.FillSelectionAsync();
    public Task CopySelectionToLayerAsync() => editor.CopySelectionToLayerAsync();
    public Task CropToSelectionAsync() => editor.CropToSelectionAsync();
    public void InvertSelection() => editor.InvertSelection();
    /// <summary>
    /// Deselect only passes null to SetSelection, while ClearSelectionAsync is a separate editor
    /// call.
    /// </summary>
    public void Deselect() => editor.SetSelection(null);

    public void SelectAnnotation(Guid? id) => editor.SelectAnnotation(id);
    public Task UpdateAnnotationAsync(BraretorAnnotation annotation, bool transient) => editor.UpdateAnnotationAsync(annotation, transient);
    public Task DeleteAnnotationAsync(Guid id) => editor.DeleteAnnotationAsync(id);

    public void SelectLayer(Guid? id) => editor.SelectLayer(id);
    public Task AddPaintLayerAsync() => editor.AddPaintLayerAsync();
    public Task AddImageLayerAsync(BraretorImageSource source) => editor.AddImageLayerAsync(source);
    public Task DuplicateLayerAsync(Guid id) => editor.DuplicateLayerAsync(id);
    public Task GroupWithLayerBelowAsync(Guid id) => editor.GroupWithLayerBelowAsync(id);
    public Task UngroupAsync(Guid id) => editor.UngroupAsync(id);
    public Task MoveLayerOutOfGroupAsync(Guid id) => editor.MoveLayerOutOfGroupAsync(id);
    /// <summary>
    /// The history label is the layer's own name or, when that is null, its kind through
    /// Strings.FormatKind; an unnamed layer of kind "Paint" is therefore labelled with
    /// Strings.Paint.
    /// </summary>
    public Task UpdateLayerAsync(BraretorLayer layer, bool transient) =>
        editor.ApplyAsync(document => document.UpdateLayer(layer), layer.Name ?? Strings.FormatKind(layer.Kind), transient);
    /// <summary>
    /// Removal is labelled with Strings.Delete and goes through ApplyAsync like other document
    /// changes.
    /// </summary>
    public Task RemoveLayerAsync(Guid id) => editor.ApplyAsync(document => document.RemoveLayer(id), Strings.Delete);

    /// <summary>Moves a layer to another index of the stack it is in.</summary>
    public Task MoveLayerAsync(Guid id, int index)
    {
        // The direction is judged against the document as it is before the move: a layer at index
        // 1 sent to 3 is labelled "Move up", while one sent to 0, or left at 1, is labelled "Move
        // down". A missing document or layer also gives "Move down".
        var up = editor.Document is { } document && document.TryLocateLayer(id, out _, out var current) && index > current;
        return editor.ApplyAsync(document => document.MoveLayer(id, index), up ? Strings.MoveUp : Strings.MoveDown);
    }

    /// <summary>
    /// A null options value is forwarded as is.
    /// </summary>
    public Task DownloadAsync(string fileName, BraretorImageExportOptions? options) => editor.DownloadAsync(fileName, options);
    public Task CopyToClipboardAsync() => editor.CopyToClipboardAsync();
    public Task SaveProjectAsync(string fileName) => editor.SaveProjectAsync(fileName);
    public Task OpenProjectAsync(IBrowserFile file) => editor.OpenProjectAsync(file);
}
