using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Bit.Braretor;

/// <summary>
/// A drag-and-drop surface for image files.
/// </summary>
public partial class BraretorDropZone
{
    [Parameter]
    public BraretorEditorStrings Strings { get; set; } = BraretorEditorStrings.Default;

    /// <summary>The `accept` attribute for the underlying file input.</summary>
    [Parameter]
    public string Accept { get; set; } = "image/*";

    /// <summary>Whether to accept multiple files.</summary>
    [Parameter]
    public bool Multiple { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>Raised when files are chosen or dropped.</summary>
    [Parameter]
    public EventCallback<IReadOnlyList<IBrowserFile>> OnFilesSelected { get; set; }

    /// <summary>
    /// Max files to enumerate per selection.
    /// </summary>
    [Parameter]
    public int MaxFiles { get; set; } = 100;

    /// <summary>
    /// A unique id per instance keeps each label bound to its own input.
    /// </summary>
    private readonly string _inputId = $"bmg-file-{Guid.NewGuid():N}";
    private bool _dragOver;
    private int _dragDepth;

    private void OnDragEnter()
    {
        // Child elements raise their own enter and leave events. Counting them keeps the highlight
        // on while moving over the label: enter zone 1, enter label 2, leave zone 1.
        _dragDepth++;
        _dragOver = true;
    }

    private void OnDragOver() => _dragOver = true;

    private void OnDragLeave()
    {
        // Clamped so a leave without a matching enter never goes negative.
        _dragDepth = Math.Max(0, _dragDepth - 1);
        if (_dragDepth == 0)
        {
            _dragOver = false;
        }
    }

    private void OnDrop()
    {
        // No leave event follows a drop, so the state is reset here.
        _dragOver = false;
        _dragDepth = 0;
    }

    private async Task OnChange(InputFileChangeEventArgs e)
    {
        _dragOver = false;
        _dragDepth = 0;
        // GetMultipleFiles throws when more files arrive than requested, so ask for all and then
        // cap. For example, 250 dropped with MaxFiles 100 keeps the first 100. A negative MaxFiles
        // keeps none.
        var files = (e.FileCount == 1 ? [e.File] : e.GetMultipleFiles(Math.Max(MaxFiles, e.FileCount)).Take(Math.Max(MaxFiles, 0)).ToList());
        if (files.Count > 0)
        {
            await OnFilesSelected.InvokeAsync(files);
        }
    }
}
