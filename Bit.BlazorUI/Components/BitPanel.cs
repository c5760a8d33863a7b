/*
 * Renders a sliding panel as a dialog with an optional header, a close button and a body. It is
 * drawn while IsOpen is true, or kept hidden in the DOM when KeepMounted is set. The overlay, the
 * Escape key and the close button all lead to DismissAsync, which clears IsOpen and raises
 * IsOpenChanged and then OnDismiss. Placement sets a modifier class, defaulting to End. Classes
 * and Styles add per-part CSS to the overlay, container, header and body.
 */
namespace Bit.BlazorUI;

/// <summary>A side (or bottom) sheet: a dialog with a header, content and a close button; Escape and the overlay dismiss it.</summary>
public class BitPanel : BitComponentBase
{
    [Parameter] public RenderFragment? Body { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitPanelClassStyles? Classes { get; set; }
    [Parameter] public string? CloseButtonTitle { get; set; }
    [Parameter] public RenderFragment? Header { get; set; }
    [Parameter] public string? HeaderText { get; set; }
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
    /// <summary>Keeps the content rendered (hidden) while closed.</summary>
    [Parameter] public bool KeepMounted { get; set; }
    /// <summary>Fills the whole screen.</summary>
    [Parameter] public bool ModeFull { get; set; }
    /// <summary>No overlay: the page behind stays usable.</summary>
    [Parameter] public bool Modeless { get; set; }
    [Parameter] public EventCallback OnDismiss { get; set; }
    [Parameter] public BitPlacement? Placement { get; set; }
    [Parameter] public bool ShowCloseButton { get; set; }
    /// <summary>The width (or the height for top/bottom placement) in pixels.</summary>
    [Parameter] public double? Size { get; set; }
    [Parameter] public BitPanelClassStyles? Styles { get; set; }
    [Parameter] public string? TitleAriaId { get; set; }

    protected override string RootElementClass => "bit-pnl";

    protected override void RegisterCssClasses()
    {
        // A null Placement falls back to End, so a placement class is always present.
        ClassBuilder.Register(() => $"bit-pnl-{Lower(Placement ?? BitPlacement.End)}")
                    .Register(() => Join(IsOpen ? "bit-pnl-opn" : null, ModeFull ? "bit-pnl-ful" : null, Modeless ? "bit-pnl-mls" : null));
    }

    /// <summary>Closes the panel and raises IsOpenChanged and OnDismiss.</summary>
    public async Task DismissAsync()
    {
        // Dismissing an already closed panel raises nothing, which keeps overlapping triggers from
        // firing twice.
        if (IsOpen is false) return;

        // IsOpenChanged is raised before OnDismiss, so a bound parent has already updated when its
        // dismiss handler runs.
        IsOpen = false;
        await IsOpenChanged.InvokeAsync(false);
        await OnDismiss.InvokeAsync();
    }

    private async Task HandleOnKeyDown(KeyboardEventArgs e)
    {
        if (e.IsPlainEscape()) await DismissAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without KeepMounted, a closed panel renders nothing and its content is disposed.
        if (IsOpen is false && KeepMounted is false) return;

        OpenRoot(builder);
        // With KeepMounted, a closed panel stays rendered but hidden, so the state of its content
        // survives closing.
        if (IsOpen is false) builder.AddAttribute(8, "hidden", true);
        // A modeless panel gets no overlay, so clicks reach the page behind and nothing dismisses
        // it on an outside click.
        if (Modeless is false)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", Join("bit-pnl-ovl", Classes?.Overlay));
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, DismissAsync));
            builder.CloseElement();
        }
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "role", "dialog");
        // Omitted for a modeless panel, which does not block the page.
        builder.AddAttribute(14, "aria-modal", Modeless ? null : "true");
        // TitleAriaId wins. Otherwise the generated title id is used only when HeaderText exists,
        // since only that h2 carries the id; a custom Header fragment is not linked.
        builder.AddAttribute(15, "aria-labelledby", TitleAriaId ?? (HeaderText is null ? null : $"{_Id}-title"));
        builder.AddAttribute(16, "class", Join("bit-pnl-cnt", Classes?.Container));
        // Written with the invariant culture, so a Size of 320.5 gives "--bit-pnl-size:320.5px;",
        // followed by any container style.
        builder.AddAttribute(17, "style", Join(Size is { } size ? string.Create(CultureInfo.InvariantCulture, $"--bit-pnl-size:{size}px;") : null, Styles?.Container));
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
        // The header row is rendered only when it has a title, a custom header or a close button.
        if (Header is not null || HeaderText is not null || ShowCloseButton)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", Join("bit-pnl-hdr", Classes?.Header));
            if (HeaderText is not null)
            {
                builder.OpenElement(21, "h2");
                builder.AddAttribute(22, "id", $"{_Id}-title");
                builder.AddAttribute(23, "class", "bit-pnl-htx");
                builder.AddContent(24, HeaderText);
                builder.CloseElement();
            }
            builder.AddContent(25, Header);
            if (ShowCloseButton)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "bit-pnl-cls");
                // The button is named "Close" unless a title is given, and then the title also
                // becomes its tooltip.
                builder.AddAttribute(29, "aria-label", CloseButtonTitle ?? "Close");
                builder.AddAttribute(30, "title", CloseButtonTitle);
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create(this, DismissAsync));
                AddIcon(builder, 32, BitIconName.Cancel);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", Join("bit-pnl-bdy", Classes?.Body));
        builder.AddAttribute(38, "style", Styles?.Body);
        // Both Body and ChildContent render, in that order, so either one can carry the content.
        builder.AddContent(39, Body);
        builder.AddContent(40, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

public class BitPanelClassStyles
{
    public string? Overlay { get; set; }
    public string? Container { get; set; }
    public string? Header { get; set; }
    public string? Body { get; set; }
}
