/*
 * Renders one attachment as a small BitTag inside a span. It shows an image thumbnail when the
 * image policy lets the URL show, and an attach icon otherwise. A tooltip carries the error, or
 * the name and size. A remove button is added as the tag's suffix only when a parent handles
 * OnRemove. Clicking it hands the same attachment back to that handler, and the chip itself never
 * removes anything.
 */
namespace Bit.BlazorUI;

/// <summary>
/// One attachment as a chip: thumbnail or icon, name, size or status, and a remove button when removable.
/// </summary>
public class BitAiAttachmentChip : BitAiComponentBase
{
    /// <summary>The attachment to show.</summary>
    [Parameter, EditorRequired] public BitAiAttachment Attachment { get; set; } = default!;

    /// <summary>Custom CSS classes for the elements of the chip.</summary>
    [Parameter, ResetClassBuilder] public BitAiAttachmentChipClassStyles? Classes { get; set; }

    /// <summary>Called with the attachment when its remove button is clicked; no button when not set.</summary>
    [Parameter] public EventCallback<BitAiAttachment> OnRemove { get; set; }

    /// <summary>Custom CSS styles for the elements of the chip.</summary>
    [Parameter, ResetStyleBuilder] public BitAiAttachmentChipClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aiach";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    /// <summary>
    /// A failed upload shows its own error text, or the generic UploadFailed string when it has
    /// none; otherwise a known size is formatted by Strings.FormatBytes and appended in parentheses
    /// after the name.
    /// </summary>
    private string? _Title => Attachment.Status == BitAiAttachmentStatus.Failed
        ? Attachment.Error ?? Strings.UploadFailed
        : Attachment.Size is { } size ? $"{Attachment.Name} ({Strings.FormatBytes(size)})" : Attachment.Name;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddElementReferenceCapture(5, element => RootElement = element);

        // DecideImage is called with loaded false, so an AskFirst decision never becomes Show here
        // and such a thumbnail is not loaded; the chip offers no click-to-load step.
        var thumbnail = Attachment.ThumbnailUrl is { } url && DecideImage(url, false) == BitAiImageDecision.Show ? url : null;
        if (thumbnail is not null)
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "class", $"bit-aiach-thm {Classes?.Thumbnail}");
            builder.AddAttribute(8, "style", Styles?.Thumbnail);
            builder.AddAttribute(9, "src", thumbnail);
            // An empty alt keeps the thumbnail decorative, since the name is already the tag's
            // text.
            builder.AddAttribute(10, "alt", "");
            builder.CloseElement();
        }

        builder.OpenComponent<BitTag>(11);
        builder.AddComponentParameter(12, nameof(BitTag.Text), Attachment.Name);
        builder.AddComponentParameter(13, nameof(BitTag.Title), _Title);
        // The icon appears only when no thumbnail was rendered, so the chip never shows both.
        builder.AddComponentParameter(14, nameof(BitTag.IconName), thumbnail is null ? "Attach" : null);
        // A null color leaves the tag's own default in place for every status but Failed.
        builder.AddComponentParameter(15, nameof(BitTag.Color), Attachment.Status == BitAiAttachmentStatus.Failed ? BitColor.Error : (BitColor?)null);
        builder.AddComponentParameter(16, nameof(BitTag.Size), BitSize.Small);
        builder.AddComponentParameter(17, nameof(BitTag.Classes), Classes?.Tag);
        builder.AddComponentParameter(18, nameof(BitTag.Styles), Styles?.Tag);
        // HasDelegate is false when no handler was bound, and that is what hides the remove
        // button.
        if (OnRemove.HasDelegate)
        {
            builder.AddComponentParameter(19, nameof(BitTag.SuffixTemplate), (RenderFragment)(suffix =>
            {
                suffix.OpenElement(20, "button");
                suffix.AddAttribute(21, "type", "button");
                suffix.AddAttribute(22, "class", $"bit-aiach-rmv {Classes?.Icon}");
                suffix.AddAttribute(23, "style", Styles?.Icon);
                suffix.AddAttribute(24, "title", Strings.Remove);
                // Adding the name to the label tells apart the remove buttons of several chips in
                // one list.
                suffix.AddAttribute(25, "aria-label", $"{Strings.Remove} {Attachment.Name}");
                suffix.AddAttribute(26, "disabled", Disabled);
                // Creating the callback with this as receiver makes Blazor re-render the chip
                // after the handler finishes.
                suffix.AddAttribute(27, "onclick", EventCallback.Factory.Create(this, () => OnRemove.InvokeAsync(Attachment)));
                suffix.AddContent(28, "×");
                suffix.CloseElement();
            }));
        }
        builder.CloseComponent();

        builder.CloseElement();
    }
}
