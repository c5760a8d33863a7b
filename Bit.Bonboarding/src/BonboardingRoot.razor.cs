/*
 * Renders the current step of an onboarding tour as a Blazor component: an overlay or spotlight,
 * click blockers, the popover dialog and a polite live region. It shows either the explicit
 * Session parameter, whose id it claims in the host registry, or the service's active session when
 * no root has claimed it. Snapshot copies the step, its options and its localized texts into
 * fields, and BuildRenderTree reads only those fields and the style properties computed from them.
 * After each render the popover element is passed to the session and focused once per step.
 * DisposeAsync removes the event handlers and releases the claim.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Bonboarding;

public sealed partial class BonboardingRoot : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Set by the element reference capture in BuildRenderTree and cleared by Snapshot when nothing
    /// is shown; OnAfterRenderAsync compares it with _registeredElement.
    /// </summary>
    private ElementReference? _popoverElement;
    /// <summary>
    /// Last element handed to SetPopoverElementAsync, compared by Id so the same element is not
    /// registered again on every render.
    /// </summary>
    private ElementReference? _registeredElement;
    private BonboardingTourSession? _session;
    private BonboardingStepDefinition? _step;
    private BonboardingEffectiveStepOptions? _options;
    private BonboardingStepRenderContext? _renderContext;
    /// <summary>
    /// Built from the session and step ids, so they differ per step; used for aria-labelledby and
    /// aria-describedby and passed to the default popover content.
    /// </summary>
    private string _titleId = string.Empty;
    private string _descriptionId = string.Empty;
    /// <summary>
    /// _announcement is the live region text; _announcedKey holds "sessionId/stepId" of the last
    /// step announced, so repeated snapshots of the same step do not repeat the announcement.
    /// </summary>
    private string? _announcement;
    private string? _announcedKey;
    /// <summary>
    /// Id of the step whose popover has already been focused, so focus moves only once per step.
    /// </summary>
    private string? _focusedStepId;
    private string? _claimedSessionId;
    /// <summary>
    /// Set once by DisposeAsync; the event handlers and OnAfterRenderAsync check it and ignore
    /// callbacks that arrive after disposal.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Picks which of the four rectangles around the spotlight hole BlockerStyle builds in
    /// TargetOnly interaction mode.
    /// </summary>
    private enum BlockerSide : int
    {
        Top,
        Bottom,
        Left,
        Right
    }
    /// <summary>
    /// Resolves the shared runtime with its service, host registry and localizer for this component
    /// type; DisposeAsync closes it.
    /// </summary>
    private readonly BonboardingRuntime.Handle _runtime =
        new(typeof(BonboardingRoot),
            BonboardingRuntime.Needs.Service | BonboardingRuntime.Needs.Hosts |
            BonboardingRuntime.Needs.Localizer);
    [Inject]
    private IServiceProvider? Services { get; set; }

    /// <summary>
    /// Each access resolves through the handle with the injected service provider, so the
    /// properties below share one runtime.
    /// </summary>
    private BonboardingRuntime Runtime => _runtime.Get(Services);
    private IBonboardingService BonboardingService => Runtime.Service;
    private IBonboardingLocalizer Localizer => Runtime.Localizer;
    private BonboardingHostRegistry Hosts => Runtime.Hosts;

    /// <summary>
    /// When set, this root shows this session whatever the claims are; a session that is not a
    /// BonboardingTourSession resolves to null and nothing is shown.
    /// </summary>
    [Parameter]
    public IBonboardingTourSession? Session { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public BonboardingTheme? Theme { get; set; }

    [Parameter]
    public string? PopoverClass { get; set; }

    [Parameter]
    public bool Unstyled { get; set; }

    /// <summary>
    /// Used as the popover body only when neither the step nor the tour supplies a template.
    /// </summary>
    [Parameter]
    public RenderFragment<BonboardingStepRenderContext>? ChildContent { get; set; }

    /// <summary>
    /// When set, replaces both the spotlight and the plain overlay.
    /// </summary>
    [Parameter]
    public RenderFragment<BonboardingStepRenderContext>? OverlayTemplate { get; set; }

    /// <summary>
    /// Replaces the default spinner and waiting text inside the popover while the session is
    /// waiting.
    /// </summary>
    [Parameter]
    public RenderFragment<BonboardingStepRenderContext>? WaitingTemplate { get; set; }

    protected override void OnInitialized()
    {
        // Both events share one handler, because a change in either the active session or the
        // claims can change which session this root resolves.
        BonboardingService.SessionsChanged += OnSessionsChanged;
        Hosts.Changed += OnSessionsChanged;
        Bind(ResolveSession());
    }

    protected override void OnParametersSet()
    {
        // Claims are updated before resolving, so a Session parameter that changes releases the
        // old id before the new session is bound.
        UpdateClaim();
        Bind(ResolveSession());
    }

    /// <summary>
    /// Does nothing when the id is unchanged, including null to null. Example: a change from A to B
    /// calls Release(A) and then Claim(B); a change from B to null only releases B.
    /// </summary>
    private void UpdateClaim()
    {
        var id = Session?.Id;
        if (id == _claimedSessionId)
        {
            return;
        }
        if (_claimedSessionId is not null)
        {
            Hosts.Release(_claimedSessionId);
        }
        _claimedSessionId = id;
        if (_claimedSessionId is not null)
        {
            Hosts.Claim(_claimedSessionId);
        }
    }

    private BonboardingTourSession? ResolveSession()
    {
        if (Session is not null)
        {
            return Session as BonboardingTourSession;
        }

        // Without an explicit Session, the active session is skipped when another root has claimed
        // it, so a claimed tour is not drawn twice.
        var active = BonboardingService.Active;
        if (active is null || Hosts.IsClaimed(active.Id))
        {
            return null;
        }
        return active as BonboardingTourSession;
    }

    /// <summary>
    /// Binding the same instance only refreshes the snapshot. A different session moves the Changed
    /// handler, and the registered element and focused step are reset so the new session gets its
    /// popover element and focus on its first render.
    /// </summary>
    private void Bind(BonboardingTourSession? session)
    {
        if (ReferenceEquals(session, _session))
        {
            Snapshot();
            return;
        }

        if (_session is not null)
        {
            _session.Changed -= OnSessionChanged;
        }
        _session = session;
        if (_session is not null)
        {
            _session.Changed += OnSessionChanged;
        }
        _registeredElement = null;
        _focusedStepId = null;
        Snapshot();
    }

    /// <summary>
    /// Clears all render state when there is no session, it is inactive, it lacks a step or
    /// options, it is waiting for a route or it is hidden; BuildRenderTree then renders only the
    /// live region, which is empty.
    /// </summary>
    private void Snapshot()
    {
        var session = _session;
        if (session is null || !session.IsActive || session.CurrentStep is null
            || session.CurrentOptions is null || session.WaitReason == BonboardingWaitReason.Route || session.IsHidden)
        {
            _step = null;
            _options = null;
            _renderContext = null;
            _announcement = null;
            _announcedKey = null;
            _focusedStepId = null;
            _popoverElement = null;
            return;
        }
        _step = session.CurrentStep;
        _options = session.CurrentOptions;
        // Including the session id keeps the ids distinct when several roots render different
        // sessions at once.
        _titleId = $"bit-bonboarding-title-{session.Id}-{_step.Id}";
        _descriptionId = $"bit-bonboarding-desc-{session.Id}-{_step.Id}";
        _renderContext = new BonboardingStepRenderContext
        {
            Session = session,
            Step = _step,
            Options = _options,
            Title = Localizer.Localize(_step.Title),
            Description = Localizer.Localize(_step.Description),
            ValidationMessage = Localizer.Localize(session.ValidationMessage)
        };

        // Example: session "s1" at step "intro" gives the key "s1/intro".
        var announcementKey = session.Id + '/' + _step.Id;
        // Announces each step once, and not while waiting. With the default pattern, position 2 of
        // 5 and title "Save" give "Step 2 of 5. Save"; with neither title nor description, Trim
        // drops the trailing space.
        if (_announcedKey != announcementKey && !session.IsWaiting)
        {
            _announcedKey = announcementKey;
            _announcement = BonboardingLabels.Format(_options.Labels.StepAnnouncementFormat,
                    "Step {0} of {1}. {2}", session.DisplayPosition, session.DisplayCount,
                    _renderContext.Title ?? _renderContext.Description ?? string.Empty)
                .Trim();
        }
        else if (session.IsWaiting && _announcement != _options.Labels.WaitingAnnouncement)
        {
            // The waiting text is set only once, and clearing the key makes the step announce
            // again when waiting ends.
            _announcement = _options.Labels.WaitingAnnouncement;
            _announcedKey = null;
        }
    }

    private void OnSessionsChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // InvokeAsync runs the rebind on the renderer's dispatcher, since the event may be raised
        // elsewhere; the returned task is discarded.
        _ = InvokeAsync(() =>
        {
            Bind(ResolveSession());
            StateHasChanged();
        });
    }

    private void OnSessionChanged(object? sender, BonboardingTourSessionChangedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _ = InvokeAsync(() =>
        {
            // Geometry-only changes skip Snapshot, because step, options and texts are unchanged,
            // and only re-render so the style properties read the new placement and target rect;
            // with no snapshot yet, a full Snapshot is taken anyway.
            if (e.Change is not BonboardingTourSessionChange.Geometry || _renderContext is null)
            {
                Snapshot();
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Element references exist only after rendering, so registration and focus happen here and not
    /// in BuildRenderTree.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed || _session is null)
        {
            return;
        }

        // A new or replaced popover element is registered; when the popover has gone, the session
        // is told with null.
        if (_popoverElement is { } current && _registeredElement?.Id != current.Id)
        {
            _registeredElement = current;
            await _session.SetPopoverElementAsync(current);
        }
        else if (_popoverElement is null && _registeredElement is not null)
        {
            _registeredElement = null;
            await _session.SetPopoverElementAsync(null);
        }

        // With waiting excluded, IsPlaced here means a placement exists, so focus waits until the
        // popover is positioned and then happens once per step id.
        if (_step is not null && !_session.IsWaiting && IsPlaced && _focusedStepId != _step.Id)
        {
            _focusedStepId = _step.Id;
            await _session.FocusPopoverAsync();
        }
    }

    /// <summary>
    /// Blocker clicks are handed to the session; without a session a completed task is returned.
    /// </summary>
    private Task HandleOverlayClickAsync() => _session?.OnOverlayClickAsync().AsTask() ?? Task.CompletedTask;

    private Task HandleCloseAsync() => _session?.DismissAsync() ?? Task.CompletedTask;

    /// <summary>
    /// A waiting popover without a placement counts as placed, because PopoverStyle centers it in
    /// the viewport.
    /// </summary>
    private bool IsPlaced => _session?.Placement is not null || IsWaitingUnplaced;

    private bool IsWaitingUnplaced => _session is { IsWaiting: true, Placement: null };

    private BonboardingPlacementResult? Placement => _session?.Placement;

    /// <summary>
    /// The target rect grown by SpotlightPadding; null without options or target. It is also the
    /// hole that TargetOnly blockers leave open.
    /// </summary>
    private BonboardingRect? SpotlightRect
    {
        get
        {
            if (_options is null || _session?.TargetRect is not { } target)
            {
                return null;
            }
            return target.Inflate(_options.SpotlightPadding);
        }
    }

    /// <summary>
    /// Requires the placement to ask for an arrow and a positive ArrowSize; a null size compares
    /// false.
    /// </summary>
    private bool ShowArrow => Placement?.ShowArrow == true && _options?.ArrowSize > 0;

    private string SideAttribute => Placement?.SideName ?? "center";

    /// <summary>
    /// The component's Theme parameter overrides the theme from the step options.
    /// </summary>
    private string ThemeAttribute => BonboardingCss.Theme(Theme ?? _options?.Theme);

    /// <summary>
    /// Every issue value other than None and the two named ones maps to "not-found"; None or no
    /// session gives null, so no attribute is written.
    /// </summary>
    private string? TargetIssueAttribute => _session?.TargetIssue switch
    {
        null or BonboardingTargetIssue.None => null,
        BonboardingTargetIssue.Hidden => "hidden",
        BonboardingTargetIssue.InvalidSelector => "invalid-selector",
        _ => "not-found"
    };

    private string DirectionAttribute =>
        _options?.Direction == BonboardingDirection.RightToLeft ? "rtl" : "ltr";

    private string RootStyle
    {
        get
        {
            if (_options is null)
            {
                return string.Empty;
            }
            // With ShowOverlay off, the opacity variable is forced to 0 whatever OverlayOpacity
            // holds.
            var overlayOpacity = _options.ShowOverlay ? _options.OverlayOpacity : 0;
            return $"--bit-bonboarding-z:{BonboardingCss.Int(_options.ZIndex)};" +
                   $"--bit-bonboarding-duration:{BonboardingCss.Ms(_options.AnimationDuration)};" +
                   $"--bit-bonboarding-overlay-opacity:{BonboardingCss.Number(overlayOpacity)};" +
                   $"--bit-bonboarding-arrow:{BonboardingCss.Px(_options.ArrowSize)}";
        }
    }

    private string SpotlightStyle
    {
        get
        {
            if (SpotlightRect is not { } rect || _options is null)
            {
                return string.Empty;
            }
            // Circle uses the larger side as the radius, which the browser clamps, so a square
            // target gets a circle and a longer one gets fully rounded ends; any other shape uses
            // SpotlightRadius.
            var radius = _options.SpotlightShape switch
            {
                BonboardingSpotlightShape.Rectangle => "0",
                BonboardingSpotlightShape.Circle => BonboardingCss.Px(Math.Max(rect.Width, rect.Height)),
                _ => BonboardingCss.Px(_options.SpotlightRadius)
            };
            return $"left:{BonboardingCss.Px(rect.X)};top:{BonboardingCss.Px(rect.Y)};" +
                   $"width:{BonboardingCss.Px(rect.Width)};height:{BonboardingCss.Px(rect.Height)};" +
                   $"border-radius:{radius}";
        }
    }

    private string PopoverStyle
    {
        get
        {
            // A waiting session without a placement centers the popover in the viewport.
            if (IsWaitingUnplaced)
            {
                return "left:50%;top:50%;transform:translate3d(-50%,-50%,0)";
            }
            if (Placement is not { } placement)
            {
                // Before a placement exists the popover stays at the origin, and
                // data-bonboarding-placed reports false.
                return "transform:translate3d(0,0,0)";
            }
            return $"transform:translate3d({BonboardingCss.Px(placement.Popover.X)},{BonboardingCss.Px(placement.Popover.Y)},0)";
        }
    }

    private string ArrowStyle
    {
        get
        {
            if (Placement is not { } placement || _options is null)
            {
                return string.Empty;
            }
            // ArrowOffset is taken as the arrow's center along the popover edge, so half the arrow
            // size is subtracted to get its start; on top and bottom sides the offset runs
            // horizontally, otherwise vertically.
            var offset = BonboardingCss.Px(placement.ArrowOffset - _options.ArrowSize / 2);
            return placement.Side is BonboardingPlacementSide.Top or BonboardingPlacementSide.Bottom
                ? "left:" + offset
                : "top:" + offset;
        }
    }

    /// <summary>
    /// Builds four rectangles around the hole: full-width bands above and below it, and left and
    /// right pieces spanning only the hole's height, so only the hole stays clickable. Max(0, …)
    /// clamps a hole that extends past the top or left edge, e.g. Top -10 gives a 0px top band.
    /// </summary>
    private static string BlockerStyle(BlockerSide side, BonboardingRect hole) => side switch
    {
        BlockerSide.Top => $"left:0;right:0;top:0;height:{BonboardingCss.Px(Math.Max(0, hole.Top))}",
        BlockerSide.Bottom => $"left:0;right:0;top:{BonboardingCss.Px(Math.Max(0, hole.Bottom))};bottom:0",
        BlockerSide.Left => $"left:0;width:{BonboardingCss.Px(Math.Max(0, hole.Left))};" +
                            $"top:{BonboardingCss.Px(Math.Max(0, hole.Top))};height:{BonboardingCss.Px(Math.Max(0, hole.Height))}",
        _ => $"left:{BonboardingCss.Px(Math.Max(0, hole.Right))};right:0;" +
             $"top:{BonboardingCss.Px(Math.Max(0, hole.Top))};height:{BonboardingCss.Px(Math.Max(0, hole.Height))}"
    };

    /// <summary>
    /// True exactly when the default BonboardingPopoverContent branch renders: not waiting, no step
    /// or tour template, no ChildContent.
    /// </summary>
    private bool RendersDefaultChrome => _session is { IsWaiting: false } && _step is { Template: null } &&
                                         _session.Tour.Template is null && ChildContent is null;

    /// <summary>
    /// The title element is drawn only when the step has no custom Header and a title exists; only
    /// then can aria-labelledby point to _titleId.
    /// </summary>
    private bool RendersTitleElement => RendersDefaultChrome && _step is { Header: null } &&
                                        !string.IsNullOrEmpty(_renderContext?.Title);

    private bool RendersDescriptionElement => RendersDefaultChrome && _step is { Body: null } &&
                                              !string.IsNullOrEmpty(_renderContext?.Description);

    /// <summary>
    /// When a title element labels the dialog, aria-label is omitted; otherwise it falls back from
    /// the step title to the tour title to the configured dialog label.
    /// </summary>
    private string? AriaLabel
    {
        get
        {
            if (RendersTitleElement)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(_renderContext?.Title))
            {
                return _renderContext.Title;
            }
            if (!string.IsNullOrEmpty(_session?.Tour.Title))
            {
                return _session.Tour.Title;
            }
            return _options?.Labels.DialogLabel;
        }
    }

    private string? AriaLabelledBy => RendersTitleElement ? _titleId : null;

    private string? AriaDescribedBy => RendersDescriptionElement ? _descriptionId : null;

    /// <summary>
    /// The root renders only when the snapshot is complete. The live region is always rendered,
    /// outside the root, so it stays in the DOM and its text is still read when the popover appears
    /// or goes away.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_session is not null && _step is not null && _options is not null && _renderContext is not null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", BonboardingCss.Classes(new string?[] { "bit-bonboarding-root", Class }));
            builder.AddAttribute(2, "data-bonboarding-theme", ThemeAttribute);
            builder.AddAttribute(3, "data-bonboarding-reduced-motion", _options.ReducedMotion ? "true" : "false");
            builder.AddAttribute(4, "data-bonboarding-status", _session.Status.ToString().ToLowerInvariant());
            builder.AddAttribute(5, "data-bonboarding-target-issue", TargetIssueAttribute);
            builder.AddAttribute(6, "dir", DirectionAttribute);
            builder.AddAttribute(7, "style", RootStyle);

            // OverlayTemplate comes before the spotlight, and the spotlight comes before the plain
            // overlay.
            if (OverlayTemplate is not null)
            {
                builder.AddContent(8, OverlayTemplate(_renderContext));
            }
            else if (ShowSpotlight)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "bit-bonboarding-spotlight");
                builder.AddAttribute(11, "style", SpotlightStyle);
                builder.AddAttribute(12, "aria-hidden", "true");
                builder.CloseElement();
            }
            else if (_options.ShowOverlay)
            {
                builder.AddMarkupContent(13, "<div class=\"bit-bonboarding-overlay\" aria-hidden=\"true\"></div>");
            }

            // No blockers are drawn while waiting. Blocked covers the whole screen; TargetOnly
            // surrounds the spotlight hole, or covers everything when there is no target rect.
            if (!_session.IsWaiting)
            {
                if (_options.Interaction == BonboardingInteractionMode.Blocked)
                {
                    AddBlocker(builder, 14, "inset:0");
                }
                else if (_options.Interaction == BonboardingInteractionMode.TargetOnly)
                {
                    if (SpotlightRect is { } hole)
                    {
                        AddBlocker(builder, 15, BlockerStyle(BlockerSide.Top, hole));
                        AddBlocker(builder, 16, BlockerStyle(BlockerSide.Bottom, hole));
                        AddBlocker(builder, 17, BlockerStyle(BlockerSide.Left, hole));
                        AddBlocker(builder, 18, BlockerStyle(BlockerSide.Right, hole));
                    }
                    else
                    {
                        AddBlocker(builder, 19, "inset:0");
                    }
                }
            }

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", BonboardingCss.Classes(new string?[]
            {
                Unstyled ? null : "bit-bonboarding-popover", _options.PopoverClass, PopoverClass
            }));
            builder.AddAttribute(22, "role", "dialog");
            // Modal only when Blocked mode's full-screen blocker is actually present, which means
            // not waiting.
            builder.AddAttribute(23, "aria-modal",
                _options.Interaction == BonboardingInteractionMode.Blocked && !_session.IsWaiting ? "true" : "false");
            builder.AddAttribute(24, "aria-label", AriaLabel);
            builder.AddAttribute(25, "aria-labelledby", AriaLabelledBy);
            builder.AddAttribute(26, "aria-describedby", AriaDescribedBy);
            builder.AddAttribute(27, "tabindex", "-1");
            builder.AddAttribute(28, "data-bonboarding-placed", IsPlaced ? "true" : "false");
            builder.AddAttribute(29, "data-bonboarding-side", SideAttribute);
            builder.AddAttribute(30, "data-bonboarding-untitled", string.IsNullOrEmpty(_renderContext.Title) ? "true" : "false");
            builder.AddAttribute(31, "style", PopoverStyle);
            // The captured reference is read in OnAfterRenderAsync, which registers and focuses
            // the popover.
            builder.AddElementReferenceCapture(32, element => _popoverElement = element);

            if (ShowArrow)
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "bit-bonboarding-arrow");
                builder.AddAttribute(35, "style", ArrowStyle);
                builder.AddAttribute(36, "aria-hidden", "true");
                builder.CloseElement();
            }

            // Popover content precedence: waiting UI, then step template, tour template,
            // ChildContent and finally the default content.
            if (_session.IsWaiting)
            {
                if (WaitingTemplate is not null)
                {
                    builder.AddContent(37, WaitingTemplate(_renderContext));
                }
                else
                {
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "bit-bonboarding-waiting");
                    builder.AddMarkupContent(40, "<span class=\"bit-bonboarding-spinner\" aria-hidden=\"true\"></span>");
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "bit-bonboarding-waiting-text");
                    builder.AddContent(43, _options.Labels.WaitingAnnouncement);
                    builder.CloseElement();
                    // Lets the user dismiss the tour while it waits, when ShowClose allows it.
                    if (_options.ShowClose)
                    {
                        builder.OpenElement(44, "button");
                        builder.AddAttribute(45, "type", "button");
                        builder.AddAttribute(46, "class", "bit-bonboarding-close");
                        builder.AddAttribute(47, "aria-label", _options.Labels.Close);
                        builder.AddAttribute(48, "data-bonboarding-action", "close");
                        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCloseAsync));
                        builder.AddMarkupContent(50,
                            "<svg viewBox=\"0 0 16 16\" fill=\"none\" aria-hidden=\"true\" focusable=\"false\">" +
                            "<path d=\"M4 4l8 8M12 4l-8 8\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\"></path></svg>");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            else if (_step.Template is not null)
            {
                builder.AddContent(51, _step.Template(_renderContext));
            }
            else if (_session.Tour.Template is not null)
            {
                builder.AddContent(52, _session.Tour.Template(_renderContext));
            }
            else if (ChildContent is not null)
            {
                builder.AddContent(53, ChildContent(_renderContext));
            }
            else
            {
                builder.OpenComponent<BonboardingPopoverContent>(54);
                builder.AddComponentParameter(55, "Model", _renderContext);
                builder.AddComponentParameter(56, "TitleId", _titleId);
                builder.AddComponentParameter(57, "DescriptionId", _descriptionId);
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "bit-bonboarding-sr-only bit-bonboarding-live");
        builder.AddAttribute(60, "role", "status");
        builder.AddAttribute(61, "aria-live", "polite");
        builder.AddAttribute(62, "aria-atomic", "true");
        builder.AddContent(63, _announcement);
        builder.CloseElement();
    }

    /// <summary>
    /// Each blocker is wrapped in its own region, so every blocker can use sequences 0–4 while the
    /// outer sequence keeps them apart for diffing.
    /// </summary>
    private void AddBlocker(RenderTreeBuilder builder, int sequence, string style)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bit-bonboarding-blocker");
        builder.AddAttribute(2, "style", style);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOverlayClickAsync));
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Repeated calls return at once. When closing the runtime handle returns null, the method
    /// returns before touching the service or host registry; otherwise it removes both handlers,
    /// releases any claim and detaches from the session.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }
        _disposed = true;
        if (_runtime.Close() is null)
        {
            return ValueTask.CompletedTask;
        }
        BonboardingService.SessionsChanged -= OnSessionsChanged;
        Hosts.Changed -= OnSessionsChanged;
        if (_claimedSessionId is not null)
        {
            Hosts.Release(_claimedSessionId);
            _claimedSessionId = null;
        }
        if (_session is not null)
        {
            _session.Changed -= OnSessionChanged;
        }
        _session = null;
        return ValueTask.CompletedTask;
    }
}
