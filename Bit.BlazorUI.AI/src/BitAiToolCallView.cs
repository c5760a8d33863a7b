/*
 * Renders one tool-call part as a Blazor element built by hand with RenderTreeBuilder. It takes
 * one of three shapes: a registered result renderer inside an error boundary, a single status
 * line, or a collapsible header with progress, an arguments/result body and approval controls.
 * OnParametersSet hooks the part's Changed event so later changes to the same part request a
 * rerender, and it recomputes the registered renderer content on every pass. Each render first
 * runs SyncState, which opens the widget on approval or failure, resolves the effective display,
 * and refreshes the root's state classes. The tool definition and icon classes are cached in
 * fields and rebuilt only when their inputs change. An approval decision sets a flag that
 * OnAfterRenderAsync reads to move focus once the call has settled.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BlazorUI;

/// <summary>
/// The fallback tool-call widget. It has a collapsible header with the tool's status, and a body with the
/// arguments and the result. A waiting call renders the approve/deny actions below it. A registered result
/// renderer replaces the widget when the tool has one. The status display reduces it to a single status line.
/// </summary>
public partial class BitAiToolCallView : BitAiComponentBase
{
    /// <summary>
    /// Fallback used when the definition gives no icon name; it is already a CSS class string, so
    /// it does not go through BitIconInfo.
    /// </summary>
    private const string _DefaultToolIcon = "bit-icon-ai bit-icon-ai--Repair";

    /// <summary>
    /// Cache pair for _ToolIcon: _iconClasses holds the CSS classes computed for _iconName and is
    /// rebuilt only when the icon name changes.
    /// </summary>
    private string _iconName;
    private string _iconClasses;
    private string _registeredFor;          // tool name whose registry definition was resolved last
    private IBitAiToolRegistry _registeredIn; // registry that resolution was done against
    /// <summary>
    /// Cached lookup result for _registeredFor in _registeredIn. A null result is cached as well,
    /// so a tool the registry lacks is not looked up again on every render.
    /// </summary>
    private BitAiToolDefinition _registeredDefinition;
    /// <summary>
    /// Whether the body is expanded. It is seeded once from Options.CollapseToolCalls, flipped by
    /// header clicks, and forced true by SyncState when the status turns to AwaitingApproval or
    /// Failed.
    /// </summary>
    private bool _open;
    private BitAiToolCallDisplay _display;        // call display override resolved this render
    /// <summary>
    /// Guards the one-time seeding of _open so later parameter passes do not undo the reader's
    /// toggle.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// One-shot flag set by HandleOnDecision and consumed in the next OnAfterRenderAsync.
    /// </summary>
    private bool _focusHeader;
    /// <summary>
    /// Captured only when the header shape is rendered. In the other shapes it keeps its previous
    /// or default value.
    /// </summary>
    private ElementReference _header;
    private ElementReference _statusLine;
    private string _stateClasses;                 // display + status + occupancy modifiers folded into the root
    private RenderFragment _custom;               // registered result renderer's content, when the tool has one
    /// <summary>
    /// Created lazily once and reused, so when Message is unset every parameter pass hands the
    /// renderer the same placeholder instance.
    /// </summary>
    private BitAiMessage _fallbackMessage;
    /// <summary>
    /// The part whose Changed event is currently hooked. It is kept so the handler can be removed
    /// on a swap or on dispose.
    /// </summary>
    private BitAiToolCallPart _subscribed;
    /// <summary>
    /// Starts at the enum's default value, so a first render with any other status counts as a
    /// change.
    /// </summary>
    private BitAiToolCallStatus _lastStatus;      // last status seen while rendering, to auto-open on Waiting or Failed

    /// <summary>
    /// Cascaded defaults, applied to this component at the start of every parameter pass.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiToolCallView")]
    public BitAiToolCallViewParams? CascadingParameters { get; set; }

    /// <summary>
    /// The tool call to present.
    /// </summary>
    [Parameter, EditorRequired] public BitAiToolCallPart Call { get; set; } = default!;

    /// <summary>
    /// Custom CSS classes for different parts of the tool call view.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiToolCallViewClassStyles? Classes { get; set; }

    /// <summary>
    /// The message hosting the call. It is handed to a registered result renderer. When it is unset, a placeholder
    /// assistant message is used instead.
    /// </summary>
    [Parameter] public BitAiMessage? Message { get; set; }

    /// <summary>
    /// The session whose tool registry resolves this call's definition and which receives the approval decisions.
    /// Without it, the registry is resolved from the AI services.
    /// </summary>
    [Parameter] public BitAiChatSession? Session { get; set; }

    /// <summary>
    /// Custom CSS styles for different parts of the tool call view.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiToolCallViewClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aitcv";

    /// <summary>
    /// The _stateClasses lambda is only re-read after SyncState calls ClassBuilder.Reset, which it
    /// does when the computed state string changes.
    /// </summary>
    protected override void RegisterCssClasses()
    {
        ClassBuilder
            .Register(() => Classes?.Root)
            .Register(() => _stateClasses);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder
            .Register(() => Styles?.Root);
    }

    /// <summary>
    /// Order matters: cascaded values are applied first, then the event hook is set, then the
    /// renderer content is computed, then the open state is seeded once.
    /// </summary>
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // A reference comparison, so only a different part instance is resubscribed. The same
        // instance with new contents keeps its handler and notifies through Changed.
        if (!ReferenceEquals(_subscribed, Call))
        {
            if (_subscribed is not null)
            {
                // Unhooking the old part stops it from still triggering renders of this component.
                _subscribed.Changed -= OnCallChanged;
            }
            _subscribed = Call;
            // Call must be set. The lines below dereference it without a null check.
            _subscribed.Changed += OnCallChanged;
        }

        // Recompute the registered result renderer on every parameter pass.
        _custom = Renderers.FindTool(Call.ToolName)?.Invoke(
            new BitAiToolCallContext(Call, Message ?? (_fallbackMessage ??= new BitAiMessage(BitAiRole.Assistant)), Session));

        if (!_initialized)
        {
            _initialized = true;
            // The option only sets the starting state. The reader toggles it from there.
            _open = !Options.CollapseToolCalls;
        }

        // Runs after the local state is ready, so the base class sees the current renderer and
        // open state.
        base.OnParametersSet();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // The flag is cleared before any await, so a render that happens while focusing does not
        // repeat the attempt.
        if (_focusHeader)
        {
            _focusHeader = false;
            // Skipped when a registered renderer owns the content, because no header or status
            // line was captured then. It is also skipped while the call is still awaiting
            // approval.
            if (_custom is null && Call.Status != BitAiToolCallStatus.AwaitingApproval)
            {
                // A decision settled this call. Hand focus to the header, or to the status line when the
                // display carries it.
                if (_display is BitAiToolCallDisplay.Status)
                {
                    await FocusAsync(_header);
                }
                else if (_display is BitAiToolCallDisplay.Status)
                {
                    await FocusAsync(_statusLine);
                }
            }
        }
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Runs the cleanup only once, and only on the disposing path.
        if (IsDisposed || !disposing) return;

        if (_subscribed is not null)
        {
            // Removes the handler so the part no longer holds a reference to this component.
            _subscribed.Changed -= OnCallChanged;
            _subscribed = null;
        }

        await base.DisposeAsync(disposing);
    }

    /// <summary>
    /// Sequence numbers are constants, as Blazor's diffing expects. Each branch uses its own range,
    /// so switching shapes rebuilds rather than patches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // SyncState runs before the Hidden check, so _open and _lastStatus keep tracking the
        // status even while nothing is shown.
        SyncState();

        // Hidden emits nothing at all, not even the root element.
        if (_display == BitAiToolCallDisplay.Hidden) return;

        // Pending is grouped with Running, so both show the bouncing-dots spinner instead of a
        // duration.
        var running = Call.Status is BitAiToolCallStatus.Running or BitAiToolCallStatus.Pending;

        builder.OpenElement(0, "div");
        // Splatted attributes come first. In Blazor the later attribute with the same name wins,
        // so the explicit id, style, class and dir override any passed in.
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        builder.AddElementReferenceCapture(6, value => RootElement = value);

        if (_custom is not null)
        {
            builder.OpenComponent<BitAiRendererBoundary>(7);
            // The boundary gets a label naming the tool, for the case where the registered
            // renderer fails.
            builder.AddComponentParameter(8, "Label", Strings.RendererFailed(Call.ToolName));
            // The cached fragment is wrapped as ChildContent so the boundary can catch failures
            // while it renders.
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, _custom)));
            builder.CloseComponent();
        }
        else if (_display == BitAiToolCallDisplay.Status)
        {
            builder.OpenElement(11, "div");
            // A tabindex of -1 lets the line receive focus from script without adding it to the
            // tab order.
            builder.AddAttribute(12, "tabindex", "-1");
            builder.AddAttribute(13, "style", Styles?.StatusLine);
            builder.AddAttribute(14, "class", "bit-aitcv-lnr " + Classes?.StatusLine);
            builder.AddElementReferenceCapture(15, value => _statusLine = value);

            builder.OpenElement(16, "i");
            builder.AddAttribute(17, "aria-hidden", "true");
            builder.AddAttribute(18, "style", Styles?.Icon);
            builder.AddAttribute(19, "class", "bit-aitcv-ico " + _ToolIcon + " " + Classes?.Icon);
            builder.CloseElement();

            // Literal whitespace between the inline icon and the title keeps them visually
            // separated.
            builder.AddMarkupContent(20, "\n            ");

            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "style", Styles?.Title);
            builder.AddAttribute(23, "class", "bit-aitcv-ttl " + Classes?.Title);
            builder.AddContent(24, _Heading);
            builder.CloseElement();

            if (running)
            {
                builder.OpenComponent<BitBouncingDotsLoading>(25);
                builder.AddComponentParameter(26, "Inline", true);
                builder.AddComponentParameter(27, "aria-hidden", "true");
                builder.AddComponentParameter(28, "Class", "bit-aitcv-spn");
                builder.AddComponentParameter(29, "Styles", Styles?.Spinner);
                builder.AddComponentParameter(30, "Classes", Classes?.Spinner);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            builder.AddAttribute(33, "style", Styles?.Header);
            builder.AddAttribute(34, "class", "bit-aitcv-hdr " + Classes?.Header);
            // Blazor omits a boolean attribute whose value is false, so an enabled header carries
            // no disabled attribute. aria-disabled is likewise dropped when its value is null.
            builder.AddAttribute(35, "disabled", Disabled);
            builder.AddAttribute(36, "aria-disabled", Disabled ? "true" : null);
            // aria-expanded is always written as a string, so assistive technology sees both
            // "true" and "false".
            builder.AddAttribute(37, "aria-expanded", _open ? "true" : "false");
            builder.AddAttribute(38, "aria-controls", _BodyId);
            // Created with this component as receiver, so Blazor rerenders this component after a
            // click.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnHeaderClick));
            builder.AddElementReferenceCapture(40, value => _header = value);

            builder.OpenElement(41, "i");
            builder.AddAttribute(42, "aria-hidden", "true");
            builder.AddAttribute(43, "style", Styles?.ExpanderIcon);
            builder.AddAttribute(44, "class", "bit-aitcv-chv " + _ChevronIcon + " " + Classes?.ExpanderIcon);
            builder.CloseElement();

            builder.AddMarkupContent(45, "\n            ");

            builder.OpenElement(46, "i");
            builder.AddAttribute(47, "aria-hidden", "true");
            builder.AddAttribute(48, "style", Styles?.Icon);
            builder.AddAttribute(49, "class", "bit-aitcv-ico " + _ToolIcon + " " + Classes?.Icon);
            builder.CloseElement();

            builder.AddMarkupContent(50, "\n            ");

            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "style", Styles?.Title);
            builder.AddAttribute(53, "class", "bit-aitcv-ttl " + Classes?.Title);
            builder.AddContent(54, _Heading);
            builder.CloseElement();

            builder.AddMarkupContent(55, "\n            ");

            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "style", Styles?.Status);
            builder.AddAttribute(58, "class", "bit-aitcv-sts " + Classes?.Status);
            if (running)
            {
                builder.OpenComponent<BitBouncingDotsLoading>(59);
                builder.AddComponentParameter(60, "Inline", true);
                builder.AddComponentParameter(61, "aria-hidden", "true");
                builder.AddComponentParameter(62, "Class", "bit-aitcv-spn");
                builder.AddComponentParameter(63, "Styles", Styles?.Spinner);
                builder.AddComponentParameter(64, "Classes", Classes?.Spinner);
                builder.CloseComponent();
            }
            else if (Call.Duration is { } duration)
            {
                // The duration appears only when the call is not running and has a Duration value.
                // Otherwise the status span stays empty.
                builder.AddContent(65, Strings.FormatDuration(duration));
            }
            builder.CloseElement();

            builder.CloseElement();

            // The progress bar sits outside the body, so it shows even while the widget is
            // collapsed.
            if (Call.Progress is { } progress)
            {
                builder.OpenComponent<BitProgress>(66);
                builder.AddComponentParameter(67, "Class", "bit-aitcv-prg");
                builder.AddComponentParameter(68, "AriaLabel", progress.Message);
                // A missing Fraction makes the bar indeterminate with Percent 0. Otherwise the
                // fraction is clamped to 0..1, scaled and rounded: 0.456 gives 46, 1.2 gives 100,
                // and -0.1 gives 0.
                builder.AddComponentParameter(69, "Indeterminate", progress.Fraction.HasValue is false);
                builder.AddComponentParameter(70, "Percent", progress.Fraction is { } fraction
                    ? Math.Round(Math.Clamp(fraction, 0d, 1d) * 100d)
                    : 0d);
                builder.AddComponentParameter(71, "Styles", Styles?.Progress);
                builder.AddComponentParameter(72, "Classes", Classes?.Progress);
                builder.CloseComponent();
            }

            if (_open)
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "id", _BodyId);
                builder.AddAttribute(75, "style", Styles?.Body);
                builder.AddAttribute(76, "class", "bit-aitcv-bdy " + Classes?.Body);

                // The progress text appears in the body only when it is non-empty. The bar above
                // uses the same text as its accessible label.
                var progressMessage = Call.Progress?.Message;
                if (string.IsNullOrEmpty(progressMessage) is false)
                {
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "style", Styles?.ProgressMessage);
                    builder.AddAttribute(79, "class", "bit-aitcv-pms " + Classes?.ProgressMessage);
                    builder.AddContent(80, progressMessage);
                    builder.CloseElement();
                }

                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "style", Styles?.Section);
                builder.AddAttribute(83, "class", "bit-aitcv-sec " + Classes?.Section);
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "style", Styles?.Label);
                builder.AddAttribute(86, "class", "bit-aitcv-shd " + Classes?.Label);
                builder.AddContent(87, Strings.Arguments);
                builder.CloseElement();
                // Parsed DisplayArguments are shown as a JSON tree. Otherwise RawArguments are
                // shown as plain text, and the arguments label is always shown.
                if (Call.DisplayArguments is { } arguments)
                {
                    builder.OpenComponent<BitAiJsonView>(88);
                    builder.AddComponentParameter(89, "Value", arguments);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(90, "div");
                    builder.AddAttribute(91, "style", Styles?.RawText);
                    builder.AddAttribute(92, "class", "bit-aitcv-raw " + Classes?.RawText);
                    builder.AddContent(93, Call.RawArguments);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The result section exists only once the call has a Result.
                if (Call.Result is { } result)
                {
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "style", Styles?.Section);
                    builder.AddAttribute(96, "class", "bit-aitcv-sec " + Classes?.Section);
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "style", Styles?.Label);
                    builder.AddAttribute(99, "class", "bit-aitcv-shd " + Classes?.Label);
                    builder.AddContent(100, Strings.Result);
                    builder.CloseElement();
                    // Precedence is: an error view for a failed result that carries an Error, then
                    // non-empty Text, then Value as JSON. A failed result without an Error falls
                    // through to Text or Value. If none of these apply, the section shows only its
                    // label.
                    if (result.IsSuccess is false && result.Error is { } error)
                    {
                        builder.OpenComponent<BitAiErrorView>(101);
                        builder.AddComponentParameter(102, "Error", error);
                        builder.AddComponentParameter(103, "Compact", true);
                        builder.CloseComponent();
                    }
                    else if (string.IsNullOrEmpty(result.Text) is false)
                    {
                        builder.OpenElement(104, "div");
                        builder.AddAttribute(105, "style", Styles?.RawText);
                        builder.AddAttribute(106, "class", "bit-aitcv-raw " + Classes?.RawText);
                        builder.AddContent(107, result.Text);
                        builder.CloseElement();
                    }
                    else if (result.Value is { } value)
                    {
                        builder.OpenComponent<BitAiJsonView>(108);
                        builder.AddComponentParameter(109, "Value", value);
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // The approval controls render whether the body is open or closed.
            if (Call.Status == BitAiToolCallStatus.AwaitingApproval)
            {
                builder.OpenComponent<BitAiToolApproval>(110);
                builder.AddComponentParameter(111, "Call", Call);
                builder.AddComponentParameter(112, "Session", Session);
                // The decision callback only sets the focus flag. The decision itself goes through
                // the Call and Session passed alongside it.
                builder.AddComponentParameter(113, "OnDecision", EventCallback.Factory.Create<BitAiApprovalDecision>(this, HandleOnDecision));
                builder.AddComponentParameter(114, "Disabled", Disabled);
                builder.AddComponentParameter(115, "Class", "bit-aitcv-apv");
                builder.AddComponentParameter(116, "Styles", Styles?.Approval);
                builder.AddComponentParameter(117, "Classes", Classes?.Approval);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Derived from the root id, so aria-controls on the header names this body's element.
    /// </summary>
    private string _BodyId => _Id + "-bdy";

    /// <summary>
    /// Falls back to the raw tool name when no definition or display name is available.
    /// </summary>
    private string _DisplayName => _Definition?.DisplayName ?? Call.ToolName;

    private BitAiToolDefinition? _Definition
    {
        get
        {
            // Prefer the definition carried on the part. Otherwise resolve it from the registry by name, cached per
            // (registry, tool name).
            if (Call.Definition is { } inline)
            {
                return inline;
            }

            // The session's registry takes precedence. The AI services are asked only when no
            // session is given.
            var registry = Session?.Tools ?? this.GetAiService<IBitAiToolRegistry>();
            // The cache key is the registry instance plus the ordinal tool name. Changing either
            // one triggers a fresh Find.
            if (!ReferenceEquals(_registeredIn, registry) || !string.Equals(_registeredFor, Call.ToolName, StringComparison.Ordinal))
            {
                _registeredIn = registry;
                _registeredFor = Call.ToolName;
                _registeredDefinition = registry?.Find(Call.ToolName)?.Definition;
            }
            return _registeredDefinition;
        }
    }

    /// <summary>
    /// Any status not listed, including Pending and Running, gets the "calling" wording.
    /// </summary>
    private string _Heading => Call.Status switch
    {
        BitAiToolCallStatus.Failed => Strings.ToolFailed(_DisplayName),
        BitAiToolCallStatus.Completed => Strings.CalledTool(_DisplayName),
        BitAiToolCallStatus.AwaitingApproval => Strings.ToolAwaitingApproval(_DisplayName),
        BitAiToolCallStatus.Rejected => Strings.ToolRejected(_DisplayName),
        BitAiToolCallStatus.Cancelled => Strings.ToolCancelled(_DisplayName),
        _ => Strings.CallingTool(_DisplayName)
    };

    private string _ToolIcon
    {
        get
        {
            var name = _Definition?.Icon;
            // Falls back to the default classes when the definition supplies no icon name.
            if (name.HasNoValue(true))
            {
                return _DefaultToolIcon;
            }
            // The classes are computed on first use or when the icon name changes. Otherwise the
            // cached string is returned.
            if (!string.Equals(name, _iconName, StringComparison.Ordinal) || _iconClasses is null)
            {
                _iconName = name!;
                _iconClasses = BitIconInfo.Bit(name!).GetCssClasses();
            }
            return _iconClasses;
        }
    }

    /// <summary>
    /// Any change to the subscribed part requests a rerender. The part argument is not used.
    /// </summary>
    private void OnCallChanged(BitAiMessagePart part) => RequestRender();

    private void HandleOnHeaderClick()
    {
        // Ignored while disabled. Blazor then rerenders through the event callback, picking up the
        // new _open.
        if (Disabled) return;
        _open = !_open;
    }

    private void HandleOnDecision()
    {
        // The call is about to leave Waiting. Reclaim focus after the next render.
        _focusHeader = true;
    }

    private async Task FocusAsync(ElementReference element)
    {
        // Skips JS interop once disposal has begun.
        if (IsDisposing) return;
        // A lost circuit, a cancellation or a script error while focusing is swallowed, so it
        // cannot fault the after-render pass.
        try
        {
            await element.FocusAsync();
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    private void SyncState()
    {
        // Watch the status so the widget opens when the call starts waiting or fails.
        if (_lastStatus != Call.Status)
        {
            // Only a transition into AwaitingApproval or Failed forces the widget open. A reader
            // who collapses a failed call keeps it collapsed until the status changes again.
            _lastStatus = Call.Status;
            switch (Call.Status)
            {
                case BitAiToolCallStatus.AwaitingApproval:
                case BitAiToolCallStatus.Failed:
                    _open = true;
                    break;
            }
        }

        // The effective display for this render.
        _display = BitAiToolCallDisplays.Resolve(Options, Call);

        // Occupancy modifiers fold into the root's own class attribute off the effective display. While a registry
        // renderer owns the content, only its own marker is folded in.
        var state = _custom is not null
            ? "bit-aitcv-cst"
            : _display is BitAiToolCallDisplay.Status
                ? "bit-aitcv-lin"
                : string.Join(' ', Call.Status switch
                {
                    BitAiToolCallStatus.Running or BitAiToolCallStatus.Pending => "bit-aitcv-run",
                    BitAiToolCallStatus.Rejected or BitAiToolCallStatus.Failed => "bit-aitcv-fld",
                    BitAiToolCallStatus.AwaitingApproval => "bit-aitcv-apr",
                    _ => string.Empty
                }, _open ? "bit-aitcv-opn" : string.Empty).Trim();
        // Resets the builder only when the string changes. For example, Running and open gives
        // "bit-aitcv-run bit-aitcv-opn", while Completed and closed joins two empty strings into "
        // ", which Trim turns into "".
        if (_stateClasses != state)
        {
            _stateClasses = state;
            ClassBuilder.Reset();
        }
    }

    /// <summary>
    /// Computed once for the type and shared by every instance, since the chevron never changes.
    /// </summary>
    private static readonly string _ChevronIcon = BitIconInfo.Bit("ChevronRight").GetCssClasses();
}
