namespace Bit.BlazorUI;

/// <summary>
/// The base of every Bit component: the shared parameters, the root element's class and style builders
/// and the parameter plumbing the generated SetParametersAsync overrides rely on.
/// </summary>
public abstract partial class BitComponentBase : ComponentBase, IAsyncDisposable
{
    private static long _idCounter;
    private string? _uniqueId;
    private bool _cssRegistered;
    private readonly HashSet<string> _baseAssigned = [];

    /// <summary>Gets or sets the accessible label of the component.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Custom CSS class for the root element.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>The direction of the component's content.</summary>
    [Parameter] public BitDir? Dir { get; set; }

    /// <summary>Whether the component is disabled (it stops taking input).</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Runs the component's animations even when the user prefers reduced motion.</summary>
    [Parameter] public bool ForceAnimation { get; set; }

    /// <summary>The attributes that match no parameter, splatted on the root element.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; } = [];

    /// <summary>Custom id of the root element.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>Custom CSS style for the root element.</summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>The tabindex of the component's focusable element.</summary>
    [Parameter] public string? TabIndex { get; set; }

    /// <summary>Whether the component is visible, hidden or collapsed.</summary>
    [Parameter] public BitVisibility Visibility { get; set; }

    /// <summary>The reference of the root element.</summary>
    public ElementReference RootElement { get; protected set; }

    /// <summary>The id the root element renders with: <see cref="Id"/> or a generated unique one.</summary>
    public string _Id => Id ?? (_uniqueId ??= $"bit{Interlocked.Increment(ref _idCounter)}");

    protected BitCssBuilder ClassBuilder { get; } = new(" ");
    protected BitCssBuilder StyleBuilder { get; } = new(";");

    protected bool IsDisposed { get; private set; }
    protected bool IsRendered { get; private set; }

    /// <summary>What the generated SetParametersAsync overrides leave for the base to assign.</summary>
    protected Dictionary<string, object?>? ParametersCache { get; set; }

    protected virtual string RootElementClass => "bit-cmp";

    protected virtual void RegisterCssClasses() { }

    protected virtual void RegisterCssStyles() { }

    /// <summary>Whether the named parameter was given by the markup (not only by a cascade).</summary>
    private protected virtual bool IsSetByMarkup(string name) => _baseAssigned.Contains(name);

    /// <summary>The cascaded parameters object of the derived component, if any.</summary>
    private protected virtual IBitComponentParams? CascadedParams => null;

    internal bool IsSetByMarkupInternal(string name) => IsSetByMarkup(name);

    /// <summary>Copies the parameters into a dictionary the caller may take entries out of.</summary>
    protected Dictionary<string, object?> TakeParametersDictionary(ParameterView parameters)
        => parameters.ToDictionary().ToDictionary(p => p.Key, p => (object?)p.Value);

    public override Task SetParametersAsync(ParameterView parameters)
    {
        if (_cssRegistered is false)
        {
            _cssRegistered = true;
            ClassBuilder.Register(() => RootElementClass)
                        .Register(() => Disabled ? "bit-dis" : null)
                        .Register(() => Dir == BitDir.Rtl ? "bit-rtl" : null)
                        .Register(() => Class)
                        .Register(() => HtmlAttributes.TryGetValue("class", out var c) ? c?.ToString() : null);
            StyleBuilder.Register(() => Style)
                        .Register(() => HtmlAttributes.TryGetValue("style", out var s) ? s?.ToString() : null)
                        .Register(() => Visibility switch
                        {
                            BitVisibility.Hidden => "visibility:hidden",
                            BitVisibility.Collapsed => "display:none",
                            _ => null
                        });
            RegisterCssClasses();
            RegisterCssStyles();
        }

        var dict = ParametersCache ?? TakeParametersDictionary(parameters);
        ParametersCache = null;
        _baseAssigned.Clear();
        foreach (var key in dict.Keys) _baseAssigned.Add(key);

        return base.SetParametersAsync(ParameterView.FromDictionary(dict));
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        IsRendered = true;
        return base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>Opens the root element with the shared attributes (sequence numbers 0-6; callers go on from 8).</summary>
    internal void OpenRoot(RenderTreeBuilder builder, string tag = "div", string? extraClass = null)
    {
        builder.OpenElement(0, tag);
        builder.AddMultipleAttributes(1, HtmlAttributes.Where(a => a.Key is not "class" and not "style"));
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "class", extraClass.HasValue(true) ? $"{ClassBuilder.Value} {extraClass}" : ClassBuilder.Value);
        var style = StyleBuilder.Value;
        builder.AddAttribute(4, "style", style.Length > 0 ? style : null);
        builder.AddAttribute(5, "dir", Dir?.ToString().ToLowerInvariant());
        builder.AddAttribute(6, "aria-label", AriaLabel);
    }

    /// <summary>Renders an icon element for the named icon (nothing for no name).</summary>
    internal static void AddIcon(RenderTreeBuilder builder, int sequence, string? iconName, string? cssClass = null, string? style = null)
    {
        if (iconName.HasNoValue(true)) return;

        builder.OpenElement(sequence, "i");
        builder.AddAttribute(sequence + 1, "class", $"bit-icon bit-icon--{iconName} {cssClass}".Trim());
        builder.AddAttribute(sequence + 2, "style", style);
        builder.AddAttribute(sequence + 3, "aria-hidden", "true");
        builder.CloseElement();
    }

    internal static string? Join(params string?[] classes)
    {
        var value = string.Join(' ', classes.Where(c => c.HasValue(true)));
        return value.Length > 0 ? value : null;
    }

    internal static string Lower(Enum value) => value.ToString().ToLowerInvariant();

    public async ValueTask DisposeAsync()
    {
        await DisposeAsync(true);
        GC.SuppressFinalize(this);
    }

    protected virtual ValueTask DisposeAsync(bool disposing)
    {
        IsDisposed = true;
        return ValueTask.CompletedTask;
    }
}
