using System.Linq.Expressions;
using System.Diagnostics;
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

public partial class BitAiMessageList
{
    private readonly List<BitAiMessage> _messages = [];
    /// <summary>
    /// Messages are tracked by reference, so two distinct messages that compare equal still animate
    /// independently. Entries are removed when they leave the list or are trimmed from the window.
    /// </summary>
    private readonly HashSet<BitAiMessage> _entering = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<string> __assignedParameters = new();

    private BitAiMessage? _latest;
    private DotNetObjectReference<BitAiMessageList>? _dotnetObj;
    private BitAiConversation? _subscribed;
    private bool? _appliedHideSystemMessages;
    private bool _pinned = true;
    private bool _prerendering;
    private bool _initialised;
    private bool _observing;
    private bool _observedAutoScroll;

    [Inject]
    private IJSRuntime _js { get; set; } = default!;

    [CascadingParameter(Name = "BitParams.BitAiMessageList")]
    public BitAiMessageListParams? CascadingParameters { get; set; }

    /// <summary>
    /// The classes defined in this component.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiMessageListClassStyles? Classes { get; set; }

    /// <summary>
    /// The conversation whose messages render here. Required.
    /// </summary>
    [Parameter, EditorRequired]
    public BitAiConversation Conversation { get; set; } = default!;

    /// <summary>
    /// Content rendered (centered) when there are no messages yet.
    /// </summary>
    [Parameter]
    public RenderFragment? EmptyTemplate { get; set; }

    /// <summary>
    /// The content of the component's footer slot.
    /// </summary>
    [Parameter]
    public RenderFragment? FooterTemplate { get; set; }

    /// <summary>
    /// The content of the component's header slot.
    /// </summary>
    [Parameter]
    public RenderFragment? HeaderTemplate { get; set; }

    /// <summary>
    /// Hide <see cref="ChatRole.System"/> messages in the list (default true); other roles are unaffected.
    /// </summary>
    [Parameter]
    public bool HideSystemMessages { get; set; } = true;

    /// <summary>
    /// Custom actions rendered for each message.
    /// </summary>
    [Parameter]
    public RenderFragment<BitAiMessage>? MessageActionsTemplate { get; set; }

    /// <summary>
    /// The content of the component's message slot.
    /// </summary>
    [Parameter]
    public RenderFragment<BitAiMessage>? MessageTemplate { get; set; }

    /// <summary>
    /// Fired when a citation in a rendered message is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<BitAiCitation> OnCitationClick { get; set; }

    /// <summary>
    /// Fired when the user gives feedback on an assistant message.
    /// </summary>
    [Parameter]
    public EventCallback<BitAiMessageFeedback> OnFeedback { get; set; }

    /// <summary>
    /// Fired when a follow-up suggestion of an assistant message is selected, forwarding its text (send it back to the AI).
    /// </summary>
    [Parameter]
    public EventCallback<string> OnFollowUp { get; set; }

    /// <summary>
    /// Fired (on the component's sync context) when the list's pinned-to-bottom state changes — scrolling
    /// up past the threshold to browse history after streaming, or back down to resume following. Drive a
    /// "jump to latest" button with it, or call <see cref="ScrollToLatestAsync(bool)"/> to re-pin.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnPinnedChange { get; set; }

    /// <summary>
    /// Fired when a numbered source badge in a rendered assistant message is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<BitAiCitationSource> OnSourceClick { get; set; }

    /// <summary>
    /// The chat session passed to each rendered message.
    /// </summary>
    [Parameter]
    public BitAiChatSession? Session { get; set; }

    /// <summary>
    /// The styles defined in this component.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiMessageListClassStyles? Styles { get; set; }

    /// <summary>True while the list is pinned to the latest message.</summary>
    public bool IsPinned => _pinned;

    /// <summary>
    /// Scrolls to the newest message and re-pins the list; it then keeps following the latest activity as new
    /// messages arrive or streaming grows. Bind a "jump to latest" button to this.
    /// </summary>
    /// <param name="smooth">Animate the scroll. Default is true.</param>
    public async Task ScrollToLatestAsync(bool smooth = true)
    {
        // The previous state is captured before re-pinning, so the callback fires only on an
        // actual transition.
        var changed = !_pinned;

        _pinned = true;

        // Before the first render or after disposal there is no element to scroll, but the pinned
        // state is still set.
        if (IsRendered && !IsDisposed)
        {
            await _js.BitAiMessageListScrollToBottom(UniqueId, RootElement, smooth);
        }

        if (changed)
        {
            await OnPinnedChange.InvokeAsync(true);
        }
    }

    /// <summary>
    /// Invoked by the sentinel IntersectionObserver through JSInterop.
    /// </summary>
    [JSInvokable("OnPinnedChange")]
    public async Task _OnPinnedChange(bool pinned)
    {
        // The observer may report a state that is already known. Repeats are ignored so
        // OnPinnedChange fires once per transition.
        if (IsDisposing || _pinned == pinned)
        {
            return;
        }

        _pinned = pinned;

        await OnPinnedChange.InvokeAsync(pinned);

        // Returning to the latest after browsing: trim the browsed backlog (dropping whole
        // entries, so roles stay distinct) so the list stays the size it was on load, with the older
        // messages reachable again by scrolling up.
        if (pinned && TrimWindow())
        {
            // Rendering is only needed when the trim actually moved the window.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Invoked by the top sentinel IntersectionObserver through JSInterop: the viewport reached the start of
    /// the retained tail, so the previous page is brought in above it.
    /// </summary>
    [JSInvokable("OnStartReached")]
    public async Task _OnStartReached()
    {
        // At 0 all entries are already shown, so further start-reached signals do nothing.
        if (IsDisposing || _windowStart == 0)
        {
            return;
        }

        // Moves the window up by one page but never below the first entry. For example, a start of
        // 15 with a page of 20 becomes 0, which also brings the header back.
        _windowStart = Math.Max(0, _windowStart - PageSize);

        await InvokeAsync(StateHasChanged);
    }

    #region Window

    // The list opens on the tail (TailSize entries). Scrolling up brings in the previous page (PageSize
    // entries); returning to the latest drops the older entries once they exceed a page, so the list keeps
    // its initial size as the conversation grows. Only whole head entries are ever dropped.

    private int _windowStart;

    /// <summary>
    /// Entries shown on first load. A VirtualizeThreshold of 0 or below still yields a tail of 1,
    /// so the window is never empty while messages exist.
    /// </summary>
    private int TailSize => Math.Max(1, Options.VirtualizeThreshold);

    /// <summary>
    /// Entries brought in per upward page. For example, a threshold of 40 gives a tail of 40 and a
    /// page of 20, and a threshold of 1 gives a page of 1, not 0.
    /// </summary>
    private int PageSize => Math.Max(1, TailSize / 2);

    /// <summary>
    /// Null makes Blazor omit the data-bit-aimsl-old attribute when nothing older is hidden.
    /// </summary>
    private int? OlderCount => _windowStart > 0 ? _windowStart : null;

    /// <summary>Rebuilds the entry list from the conversation, applying the hide-system-messages filter.</summary>
    private void Rebuild()
    {
        _messages.Clear();
        _appliedHideSystemMessages = HideSystemMessages;

        foreach (var message in Conversation.Messages)
        {
            if (HideSystemMessages && message.Role.IsSystem)
            {
                continue;
            }

            _messages.Add(message);
        }

        // Open on the tail and scroll up to page in the rest.
        _windowStart = Math.Max(0, _messages.Count - TailSize);

        UpdateLatest();
    }

    private void ClampWindow()
    {
        // Keeps the window start between 0 and the tail start. For example, if 100 entries shrink
        // to 30 with a tail of 40, the upper bound becomes 0 and the whole list shows.
        _windowStart = Math.Clamp(_windowStart, 0, Math.Max(0, _messages.Count - TailSize));
    }

    /// <summary>
    /// When pinned again after browsing, drops the older entries beyond the tail, kept only while they
    /// do not exceed one page. Returns true when the window changed.
    /// </summary>
    private bool TrimWindow()
    {
        // This is where the window would start if it showed only the tail. For example, with 100
        // entries and a tail of 40, start is 60. A window starting at 45 (a backlog of 15, within
        // a page of 20) is kept. A window starting at 30 (a backlog of 30) is trimmed back to 60.
        var start = Math.Max(0, _messages.Count - TailSize);

        if (start - _windowStart <= PageSize)
        {
            return false;
        }

        // Trimmed entries lose their pending enter animation, so paging them back in later does
        // not replay it.
        for (var i = _windowStart; i < start; i++)
        {
            _entering.Remove(_messages[i]);
        }

        _windowStart = start;

        return true;
    }

    #endregion

    private bool IsLatestMessage(BitAiMessage message)
    {
        // Compared by reference against the last entry. An empty list has no latest message.
        return _messages.Count > 0 && ReferenceEquals(message, _messages[^1]);
    }

    /// <summary>Records the last message of the list.</summary>
    private void UpdateLatest()
    {
        // OnMessageUpdated reads this field outside the renderer's sync context, so the write is
        // volatile to publish the new reference to that thread.
        Volatile.Write(ref _latest, _messages.Count > 0 ? _messages[^1] : null);
    }

    private void OnMessageAdded(BitAiConversation conversation, BitAiMessage message)
    {
        // Conversation events may arrive off the sync context, so all list mutation is marshalled
        // onto it.
        _ = InvokeAsync(() =>
        {
            // Drops events from a conversation that was replaced while this callback was queued.
            if (!ReferenceEquals(conversation, _subscribed))
            {
                return;
            }

            if (HideSystemMessages && message.Role.IsSystem)
            {
                return;
            }

            // The same message reported twice is added only once.
            if (_messages.Contains(message))
            {
                return;
            }

            _messages.Add(message);

            // Only messages arriving after the first interactive render animate. Messages present
            // at load or during prerender appear without animation.
            if (_initialised && !_prerendering)
            {
                _entering.Add(message);
            }

            UpdateLatest();

            // Pinned, this just follows the newest in the same tail; scrolled back, it never moves the window.
            if (_pinned)
            {
                TrimWindow();
            }

            RequestRender();
        });
    }

    private void OnMessageRemoved(BitAiConversation conversation, BitAiMessage message)
    {
        _ = InvokeAsync(() =>
        {
            if (!ReferenceEquals(conversation, _subscribed))
            {
                return;
            }

            var index = _messages.IndexOf(message);

            if (index < 0)
            {
                return;
            }

            _messages.RemoveAt(index);

            _entering.Remove(message);

            // A removal above the window shifts every later index down by one. Decrementing the
            // start keeps the same entry first on screen.
            if (index < _windowStart)
            {
                _windowStart--;
            }

            ClampWindow();

            UpdateLatest();

            RequestRender();
        });
    }

    /// <summary>
    /// This handler runs on whatever thread raised the event and does not marshal. It reads only
    /// the volatile latest reference and touches no list state.
    /// </summary>
    private void OnMessageUpdated(BitAiConversation conversation, BitAiMessage message)
    {
        // Only a consumer template needs a re-render here.
        if (MessageTemplate is null)
        {
            return;
        }

        // And only for the latest message.
        if (ReferenceEquals(message, Volatile.Read(ref _latest)))
        {
            RequestRender();
        }
    }

    private void Detach()
    {
        if (_subscribed is null)
        {
            return;
        }

        _subscribed.MessageAdded -= OnMessageAdded;
        _subscribed.MessageRemoved -= OnMessageRemoved;
        _subscribed.MessageUpdated -= OnMessageUpdated;

        _subscribed = null;
    }

    /// <inheritdoc/>
    protected override string RootElementClass => "bit-aimsl";

    /// <inheritdoc/>
    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root)
            ;
    }

    /// <inheritdoc/>
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root)
            ;
    }

    /// <inheritdoc/>
    protected override void OnInitialized()
    {
        _prerendering = IsStaticRender(_js);

        base.OnInitialized();
    }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();

        // A different conversation instance, compared by reference, swaps the subscriptions.
        // Detach runs first so the old conversation stops calling in.
        if (!ReferenceEquals(_subscribed, Conversation))
        {
            Detach();

            _subscribed = Conversation;

            _subscribed.MessageAdded += OnMessageAdded;
            _subscribed.MessageRemoved += OnMessageRemoved;
            _subscribed.MessageUpdated += OnMessageUpdated;

            // Rebuild also resets the window to the tail and refreshes the latest reference for
            // the new conversation.
            Rebuild();

            // Clearing this makes the next render scroll to the bottom again and re-pin the list,
            // as on first load.
            _initialised = false;

            _entering.Clear();
        }
        else if (_appliedHideSystemMessages != HideSystemMessages)
        {
            // Only a change in the filter forces a rebuild. Otherwise entries are kept and updated
            // incrementally.
            Rebuild();
        }
        else
        {
            // The same conversation can shrink underneath the window, so keep the page boundary inside the entries.
            ClampWindow();
        }
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (IsDisposed)
        {
            // Disposal can race the render; element references and the js module may already be gone by now.
            return;
        }

        if (!_initialised)
        {
            _initialised = true;

            // The first scroll is instant so the list opens already at the newest message.
            await _js.BitAiMessageListScrollToBottom(UniqueId, RootElement, smooth: false);

            // The awaited interop call can overlap disposal, so this is checked again before
            // continuing.
            if (IsDisposed)
            {
                return;
            }

            // The list opens on the latest message, so it starts pinned.
            if (!_pinned)
            {
                _pinned = true;

                await OnPinnedChange.InvokeAsync(true);

                if (IsDisposed)
                {
                    return;
                }
            }
        }

        if (firstRender)
        {
            // The JS observer holds this reference and calls back through it. It is created once
            // and released in DisposeAsync.
            _dotnetObj = DotNetObjectReference.Create(this);

            _observing = true;
            // The value sent to JS is remembered so later renders push AutoScroll only when it
            // changes.
            _observedAutoScroll = Options.AutoScroll;

            await _js.BitAiMessageListObserve(UniqueId, RootElement, _dotnetObj, _observedAutoScroll);
        }
        else if (_observing && _observedAutoScroll != Options.AutoScroll)
        {
            _observedAutoScroll = Options.AutoScroll;

            await _js.BitAiMessageListSetAutoScroll(UniqueId, _observedAutoScroll);
        }
    }

    /// <inheritdoc/>
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Repeated or non-disposing calls return early, so detach and the JS teardown run at most
        // once.
        if (IsDisposed || !disposing)
        {
            return;
        }

        Detach();

        if (_observing)
        {
            // The JS side may already be gone (e.g. a disconnected circuit), so such failures are ignored.
            _observing = false;

            try
            {
                await _js.BitAiMessageListDispose(UniqueId);
            }
            catch (JSDisconnectedException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Disposed after the JS side is torn down so no callback arrives on a released reference.
        _dotnetObj?.Dispose();
        _dotnetObj = null;

        await base.DisposeAsync(disposing);
    }
    #region Implementation

    [DebuggerNonUserCode, System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private protected override bool IsSetByMarkup(string name) => __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

    [DebuggerNonUserCode, System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Cleared on every call, so IsSetByMarkup reflects only the parameters in this parameter
        // set.
        __assignedParameters.Clear();
        // Reset first so that a cascade missing from this set clears the previous one instead of
        // leaving it in place.
        CascadingParameters = default;

        var __parameterCollection = TakeParametersDictionary(parameters);

        foreach (var __parameter in __parameterCollection)
        {
            switch (__parameter.Key)
            {
                case nameof(Classes):
                    {
                        __assignedParameters.Add(nameof(Classes));
                        var __value = (BitAiMessageListClassStyles?)__parameter.Value;
                        var __unchanged = EqualityComparer<BitAiMessageListClassStyles?>.Default.Equals(Classes, __value);
                        Classes = __value;
                        // The class builder is reset only when the value actually changed, which
                        // avoids rebuilding the class string on every render.
                        if (!__unchanged) ClassBuilder.Reset();
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(Conversation):
                    {
                        __assignedParameters.Add(nameof(Conversation));
                        // Nothing checks for null here, and OnParametersSet subscribes to this
                        // value directly.
                        var __value = (BitAiConversation)__parameter.Value!;
                        Conversation = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(EmptyTemplate):
                    {
                        __assignedParameters.Add(nameof(EmptyTemplate));
                        var __value = (RenderFragment?)__parameter.Value;
                        EmptyTemplate = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(FooterTemplate):
                    {
                        __assignedParameters.Add(nameof(FooterTemplate));
                        var __value = (RenderFragment?)__parameter.Value;
                        FooterTemplate = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(HeaderTemplate):
                    {
                        __assignedParameters.Add(nameof(HeaderTemplate));
                        var __value = (RenderFragment?)__parameter.Value;
                        HeaderTemplate = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(HideSystemMessages):
                    {
                        __assignedParameters.Add(nameof(HideSystemMessages));
                        // A null value becomes false here, not the property default of true.
                        var __value = (bool)(__parameter.Value != null ? (bool)__parameter.Value : false);
                        HideSystemMessages = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(MessageActionsTemplate):
                    {
                        __assignedParameters.Add(nameof(MessageActionsTemplate));
                        var __value = (RenderFragment<BitAiMessage>?)__parameter.Value;
                        MessageActionsTemplate = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(MessageTemplate):
                    {
                        __assignedParameters.Add(nameof(MessageTemplate));
                        var __value = (RenderFragment<BitAiMessage>?)__parameter.Value;
                        MessageTemplate = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(OnCitationClick):
                    {
                        __assignedParameters.Add(nameof(OnCitationClick));
                        var __value = (__parameter.Value != null ? (EventCallback<BitAiCitation>)__parameter.Value : default);
                        OnCitationClick = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(OnFeedback):
                    {
                        __assignedParameters.Add(nameof(OnFeedback));
                        var __value = (__parameter.Value != null ? (EventCallback<BitAiMessageFeedback>)__parameter.Value : default);
                        OnFeedback = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(OnFollowUp):
                    {
                        __assignedParameters.Add(nameof(OnFollowUp));
                        var __value = (__parameter.Value != null ? (EventCallback<string>)__parameter.Value : default);
                        OnFollowUp = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(OnPinnedChange):
                    {
                        __assignedParameters.Add(nameof(OnPinnedChange));
                        var __value = (__parameter.Value != null ? (EventCallback<bool>)__parameter.Value : default);
                        OnPinnedChange = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(OnSourceClick):
                    {
                        __assignedParameters.Add(nameof(OnSourceClick));
                        var __value = (__parameter.Value != null ? (EventCallback<BitAiCitationSource>)__parameter.Value : default);
                        OnSourceClick = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(Session):
                    {
                        __assignedParameters.Add(nameof(Session));
                        var __value = (BitAiChatSession?)__parameter.Value;
                        Session = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(Styles):
                    {
                        __assignedParameters.Add(nameof(Styles));
                        var __value = (BitAiMessageListClassStyles?)__parameter.Value;
                        var __unchanged = EqualityComparer<BitAiMessageListClassStyles?>.Default.Equals(Styles, __value);
                        Styles = __value;
                        if (!__unchanged) StyleBuilder.Reset();
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
                case nameof(CascadingParameters):
                    {
                        __assignedParameters.Add(nameof(CascadingParameters));
                        var __value = (BitAiMessageListParams?)__parameter.Value;
                        CascadingParameters = __value;
                        __parameterCollection.Remove(__parameter.Key);
                        break;
                    }
            }
        }

        // Parameters not matched above are left for the base component to handle.
        ParametersCache = __parameterCollection;

        // An empty view is passed because every known parameter was already assigned above.
        await base.SetParametersAsync(ParameterView.Empty);
    }
    [DebuggerNonUserCode, System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private protected override IBitComponentParams? CascadedParams => CascadingParameters;
    #endregion
}
