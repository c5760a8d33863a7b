namespace Bit.BlazorUI;

public partial class BitAiImagePartView : BitAiComponentBase
{
    /// <summary>
    /// The URL the reader agreed to load; it lets the image show only while it still matches the
    /// part's resolved URL.
    /// </summary>
    private string? _loaded;
    /// <summary>
    /// Set when the reader asks to load the image, so focus moves to the new img after it renders.
    /// </summary>
    private bool _focusImage;
    private ElementReference _image;

    private BitAiIconClassesCache<BitActionButtonClassStyles> _imagePlaceholderClasses;

    /// <summary>
    /// The cascaded parameters that are passed to the BitAiImagePartView component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiImagePartView")] public BitAiImagePartViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// Custom CSS classes for different parts of the assistant-selected image.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiImagePartViewClassStyles? Classes { get; set; }

    /// <summary>
    /// An image message part selected by the AI response.
    /// </summary>
    [Parameter, EditorRequired] public BitAiImagePart Part { get; set; } = default!;

    /// <summary>
    /// Custom CSS styles for different parts of the assistant-selected image.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiImagePartViewClassStyles? Styles { get; set; }

    /// <inheritdoc/>
    protected override string RootElementClass => "bit-aiipv";

    /// <inheritdoc/>
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    /// <inheritdoc/>
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (_focusImage)
        {
            // Cleared before the await so a re-render while focusing does not focus a second time.
            _focusImage = false;
            await FocusImageAsync();
        }
    }

    private void LoadImage(string? source)
    {
        _loaded = source;
        _focusImage = true;
    }

    private async Task FocusImageAsync()
    {
        // An empty Id means the img reference was never captured, for example when the image is
        // not rendered.
        if (string.IsNullOrEmpty(_image.Id) || IsDisposing)
        {
            return;
        }

        try
        {
            await _image.FocusAsync();
        }
        catch (JSDisconnectedException)
        {
            // The message part was replaced or removed before focus could run.
        }
        catch (OperationCanceledException)
        {
            // The component disconnected while the browser was handling focus.
        }
        catch (JSException)
        {
            // Focus is only a convenience; it must not fail the assistant message.
        }
    }

    /// <summary>
    /// Cached so the icon classes are combined again only when the consumer's ImagePlaceholder
    /// classes change.
    /// </summary>
    private BitActionButtonClassStyles ImagePlaceholderClasses => _imagePlaceholderClasses.Get("bit-icon-ai bit-icon-ai--Photo2", Classes?.ImagePlaceholder, BitAiIconClasses.With);
}
