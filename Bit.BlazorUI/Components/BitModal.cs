/*
 * Displays modal dialogs, either as a component in markup or opened from code through a service.
 * BitModal draws an overlay and a dialog only while IsOpen is true. A click on the overlay, the
 * Escape key or a call to DismissAsync sets IsOpen to false, then raises IsOpenChanged and then
 * OnDismiss. BitModalService keeps a list of references and raises OnChange when one is added or
 * removed. BitModalContainer listens to OnChange and renders one open BitModal per reference,
 * hosting the requested component in a DynamicComponent.
 */
namespace Bit.BlazorUI;

/// <summary>A modal dialog over an overlay; Escape and the overlay close it.</summary>
public class BitModal : BitComponentBase
{
    /// <summary>
    /// Set on every parameter update that arrives while the dialog is open and auto focus is on,
    /// and cleared by the next after-render pass, which moves focus into the dialog.
    /// </summary>
    private bool _focusPending;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
    [Parameter] public string? MaxWidth { get; set; }
    [Parameter] public bool NoAutoFocus { get; set; }
    /// <summary>Leaves the focus free to leave the dialog (the overlay does not make the page inert).</summary>
    [Parameter] public bool NoFocusTrap { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnDismiss { get; set; }
    [Parameter] public BitPosition? Position { get; set; }
    [Parameter] public string? TitleAriaId { get; set; }

    protected override string RootElementClass => "bit-mdl";

    protected override void RegisterCssClasses()
    {
        // Each position adds its own lower-cased modifier class, and no class is added when
        // Position is null.
        ClassBuilder.Register(() => Position is { } p ? $"bit-mdl-{Lower(p)}" : null)
                    .Register(() => NoFocusTrap ? "bit-mdl-nft" : null);
    }

    protected override void OnParametersSet()
    {
        if (IsOpen && NoAutoFocus is false) _focusPending = true;
        base.OnParametersSet();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // IsOpen is checked again because the dialog may have been dismissed between the parameter
        // update and this render, and then there is no element to focus.
        if (_focusPending && IsOpen)
        {
            _focusPending = false;
            // Focus goes to the dialog div captured below. A JS or invalid-operation failure is
            // swallowed so that a failed focus call does not break rendering.
            try { await RootElement.FocusAsync(); } catch (JSException) { } catch (InvalidOperationException) { }
        }
    }

    /// <summary>Closes the modal and raises IsOpenChanged and OnDismiss.</summary>
    public async Task DismissAsync(MouseEventArgs? e = null)
    {
        // Because of this guard, a second dismiss, for example an overlay click followed by
        // Escape, raises no events.
        if (IsOpen is false) return;

        // IsOpen is cleared locally so the modal stops rendering even if the parent does not bind
        // IsOpen. A parent that keeps passing true opens it again on its next render.
        IsOpen = false;
        await IsOpenChanged.InvokeAsync(false);
        // Escape and code calls pass no mouse event, so an empty one is created and OnDismiss
        // never receives null.
        await OnDismiss.InvokeAsync(e ?? new MouseEventArgs());
    }

    private async Task HandleOnKeyDown(KeyboardEventArgs e)
    {
        if (e.IsPlainEscape()) await DismissAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed modal renders no markup at all, so its content is torn down.
        if (IsOpen is false) return;

        OpenRoot(builder);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "bit-mdl-ovl");
        // The overlay is a sibling of the dialog rather than its parent, so clicks inside the
        // content never bubble up to this dismiss handler.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
        builder.CloseElement();
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "role", "dialog");
        // A null value makes Blazor omit the attribute, so aria-modal is present only when the
        // focus trap is on.
        builder.AddAttribute(13, "aria-modal", NoFocusTrap ? null : "true");
        builder.AddAttribute(14, "aria-labelledby", TitleAriaId);
        // A tabindex of -1 lets script focus the dialog without adding it to the Tab order.
        builder.AddAttribute(15, "tabindex", "-1");
        builder.AddAttribute(16, "class", "bit-mdl-cnt");
        builder.AddAttribute(17, "style", MaxWidth.HasValue(true) ? $"max-width:{MaxWidth}" : null);
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOnKeyDown));
        // The dialog div becomes RootElement, and OnAfterRenderAsync focuses that element.
        builder.AddElementReferenceCapture(19, e => RootElement = e);
        builder.AddContent(20, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>How a modal opened through <see cref="BitModalService"/> behaves.</summary>
public class BitModalParameters
{
    public EventCallback<MouseEventArgs> OnDismiss { get; set; }
    public string? TitleAriaId { get; set; }
}

/// <summary>A modal opened through <see cref="BitModalService"/>; <see cref="Close"/> removes it.</summary>
public class BitModalReference(BitModalService service, Type componentType, IDictionary<string, object?>? parameters, BitModalParameters? modalParameters)
{
    public Type ComponentType { get; } = componentType;
    /// <summary>
    /// Falls back to an empty dictionary so the DynamicComponent always receives a non-null
    /// parameter set.
    /// </summary>
    public IDictionary<string, object?> Parameters { get; } = parameters ?? new Dictionary<string, object?>();
    public BitModalParameters ModalParameters { get; } = modalParameters ?? new();

    /// <summary>
    /// Closing an already closed reference does nothing, because the service removes and notifies
    /// only when the reference is still in its list.
    /// </summary>
    public void Close() => service.Close(this);
}

/// <summary>Opens components in modals from code; a <see cref="BitModalContainer"/> in the layout renders them.</summary>
public class BitModalService
{
    /// <summary>
    /// Order of Show calls. The container renders modals in this order, so a later modal comes
    /// after the earlier ones.
    /// </summary>
    private readonly List<BitModalReference> _modals = [];

    public IReadOnlyList<BitModalReference> Modals => _modals;

    /// <summary>Raised when a modal is shown or closed.</summary>
    public event Func<Task>? OnChange;

    /// <summary>
    /// Waits for the OnChange handler before returning the reference, so the caller can close it
    /// right away.
    /// </summary>
    public async Task<BitModalReference> Show<T>(IDictionary<string, object?>? parameters = null, BitModalParameters? modalParameters = null) where T : IComponent
    {
        var reference = new BitModalReference(this, typeof(T), parameters, modalParameters);
        _modals.Add(reference);
        await Notify();
        return reference;
    }

    public void Close(BitModalReference reference)
    {
        // Notification runs fire-and-forget, so Close stays synchronous and callable from a plain
        // delegate.
        if (_modals.Remove(reference)) _ = Notify();
    }

    /// <summary>
    /// With several subscribers, invoking a multicast Func&lt;Task&gt; runs them all but returns
    /// only the last handler's task.
    /// </summary>
    private Task Notify() => OnChange?.Invoke() ?? Task.CompletedTask;
}

/// <summary>Renders the modals of <see cref="BitModalService"/>; place it once in the app's layout.</summary>
public class BitModalContainer : ComponentBase, IDisposable
{
    /// <summary>
    /// The container sees only modals shown on the same service instance it is injected with.
    /// </summary>
    [Inject] private BitModalService ModalService { get; set; } = default!;

    protected override void OnInitialized() => ModalService.OnChange += HandleOnChange;

    /// <summary>
    /// OnChange can be raised outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private Task HandleOnChange() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var modal in ModalService.Modals)
        {
            builder.OpenComponent<BitModal>(0);
            // Keying by reference keeps each BitModal instance, with its focus state, tied to its
            // own modal. Closing one in the middle then does not shift state onto its neighbours.
            builder.SetKey(modal);
            // Always open. A modal leaves the screen only when its reference leaves the service's
            // list.
            builder.AddComponentParameter(1, nameof(BitModal.IsOpen), true);
            builder.AddComponentParameter(2, nameof(BitModal.TitleAriaId), modal.ModalParameters.TitleAriaId);
            // A caller-supplied OnDismiss replaces the default Close, so that handler must call
            // Close itself. Otherwise the next container render passes IsOpen true again and the
            // modal reappears.
            builder.AddComponentParameter(3, nameof(BitModal.OnDismiss), modal.ModalParameters.OnDismiss.HasDelegate
                ? modal.ModalParameters.OnDismiss
                : EventCallback.Factory.Create<MouseEventArgs>(this, modal.Close));
            builder.AddComponentParameter(4, nameof(BitModal.ChildContent), (RenderFragment)(content =>
            {
                content.OpenComponent<DynamicComponent>(0);
                content.AddComponentParameter(1, nameof(DynamicComponent.Type), modal.ComponentType);
                content.AddComponentParameter(2, nameof(DynamicComponent.Parameters), modal.Parameters);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Unsubscribes so the service no longer calls into a disposed container.
    /// </summary>
    public void Dispose() => ModalService.OnChange -= HandleOnChange;
}
