namespace Bit.BlazorUI;

/// <summary>
/// A component that displays an AI error, with an optional retry action, a retry-after countdown and a detail disclosure.
/// </summary>
public partial class BitAiErrorView : BitAiComponentBase
{
    #region Parameters

    /// <summary>
    /// Customizes the component by using CSS selectors to target its internal elements and control styles.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiErrorViewClassStyles? Classes { get; set; }

    /// <summary>
    /// Whether to show the error message as the title instead of a separate text line below a generic title.
    /// </summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// The error to display.
    /// </summary>
    [Parameter, EditorRequired]
    public BitAiError? Error { get; set; }

    /// <summary>
    /// Occurs when the user requests the same request again. Shown only for retryable errors.
    /// </summary>
    [Parameter]
    public EventCallback OnRetry { get; set; }

    /// <summary>
    /// Customizes the component by targeting its internal elements and applying custom inline styles.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiErrorViewClassStyles? Styles { get; set; }

    /// <summary>
    /// The cascading parameters of the component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiErrorView")]
    public BitAiErrorViewParams? CascadingParameters { get; set; }

    #endregion

    #region Internal fields

    private bool _showDetail;
    private BitAiIconClassesCache<BitButtonClassStyles> _retryButtonClasses;

    // Guards the wait timer and the wait state against the timer callback and disposal.
    private readonly object _gate = new();

    // The error the current countdown belongs to; a timer callback for an earlier error is ignored.
    private BitAiError? _waitError;
    private Timer? _waitTimer;
    /// <summary>
    /// Written from the timer thread and read during rendering, hence volatile.
    /// </summary>
    private volatile bool _waitOver;

    /// <summary>
    /// Links the detail button's aria-controls to the panel; with an _Id of "x" this gives "x-dtl".
    /// </summary>
    private string _DetailId => _Id + "-dtl";

    #endregion

    #region Lifecycle

    protected override string RootElementClass => "bit-aierv";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);
        SyncWait();

        base.OnParametersSet();
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Only a disposing call releases the timer, and a second call after disposal does nothing;
        // the lock keeps a running callback from seeing a half-cleared timer.
        if (IsDisposed || disposing is false) return;

        lock (_gate)
        {
            _waitTimer?.Dispose();
            _waitTimer = null;
        }

        await base.DisposeAsync(disposing);
    }

    // Restarts the retry-after countdown whenever the error changes.
    private void SyncWait()
    {
        var error = Error;

        // The check runs outside the lock because only the render thread writes _waitError here;
        // passing the same error again keeps the running countdown instead of restarting it.
        if (Equals(_waitError, error)) return;

        lock (_gate)
        {
            _waitTimer?.Dispose();
            _waitTimer = null;

            var retryAfter = error?.RetryAfter ?? TimeSpan.Zero;

            _waitError = error;
            // A null error, a missing RetryAfter or a zero or negative one counts as already over,
            // so no countdown line is shown.
            _waitOver = retryAfter <= TimeSpan.Zero;

            // The timer accepts at most uint.MaxValue - 1 milliseconds, and a disposing component arms no timer.
            if (_waitOver is false && retryAfter.TotalMilliseconds < uint.MaxValue - 1 && !IsDisposing)
            {
                // The error is captured per timer, so a late callback can compare it with
                // _waitError and do nothing when a newer error has replaced it.
                _waitTimer = new Timer(_ => EndWait(error), null, retryAfter, Timeout.InfiniteTimeSpan);
            }
        }
    }

    // Ends the countdown of the given error, unless a newer error has replaced it, and re-renders.
    private void EndWait(BitAiError? error)
    {
        lock (_gate)
        {
            if (ReferenceEquals(error, _waitError) is false) return; // A stale timer of an earlier error
            // Past this point the countdown line disappears on the next render.
            _waitOver = true;
            _waitTimer?.Dispose(); // The callback is running from this timer
            _waitTimer = null;
        }

        // Called outside the lock so rendering never waits on _gate.
        RequestRender();
    }

    #endregion

    #region Handlers

    private async Task HandleOnRetry()
    {
        // A click can still arrive while the buttons are disabled, so the retry is refused here as
        // well.
        if (Disabled) return;

        await OnRetry.InvokeAsync();
    }

    #endregion

    #region Computed fields

    private BitButtonClassStyles _RetryButtonClasses => _retryButtonClasses.Get("bit-icon-ai bit-icon-ai--Refresh", Classes?.RetryButton, BitAiIconClasses.With);

    #endregion

    #region Methods

    private void ToggleDetail()
    {
        // Disabled also keeps the detail panel's open or closed state from changing.
        if (Disabled) return;

        _showDetail = !_showDetail;
    }

    #endregion
}

public class BitAiErrorViewClassStyles
{
    public string? Root { get; set; }
    public BitMessageClassStyles? Message { get; set; }
    public string? Text { get; set; }
    public string? RetryAfter { get; set; }
    public string? Detail { get; set; }
    public string? Actions { get; set; }
    public BitButtonClassStyles? RetryButton { get; set; }
    public BitButtonClassStyles? DetailButton { get; set; }
}

public class BitAiErrorViewParams : BitComponentBaseParams
{
    public void UpdateParameters(BitAiErrorView bitAiErrorView) => throw new NotSupportedException();
}
