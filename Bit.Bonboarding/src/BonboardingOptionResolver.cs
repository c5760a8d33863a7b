/*
 * Works out the options one onboarding step runs with. Each setting comes from the step, else the
 * outer tour, else the global options, else a built-in default, through the struct-only Pick
 * helper. A few settings get extra handling: reduced motion can zero the animation duration, an
 * Auto direction falls back to the document's, a step with AdvanceOn and no interaction set
 * anywhere lets only its target be used, and popover classes from all three layers are joined
 * rather than picked.
 */
using System;
using System.Linq;

namespace Bit.Bonboarding;

/// <summary>Resolves effective step options: step, outer tour, global, then defaults.</summary>
internal static class BonboardingOptionResolver
{
    /// <summary>
    /// reducedMotion takes effect only when RespectReducedMotion resolves to true, and
    /// documentDirection is used only when the picked direction is Auto.
    /// </summary>
    public static BonboardingEffectiveStepOptions Resolve(
        BonboardingStepDefinition? step,
        BonboardingTourDefinition? tour,
        BonboardingOptions? @global,
        BonboardingLabels? labels,
        bool reducedMotion,
        BonboardingDirection? documentDirection)
    {
        // A missing tour becomes a blank definition, so the lookups below can read tour without
        // null checks; its Id and Title are not read here.
        tour ??= new BonboardingTourDefinition { Id = string.Empty, Title = string.Empty };
        // A missing global object gets a fresh BonboardingOptions for the same reason.
        @global ??= new BonboardingOptions();

        var respectReducedMotion = Pick(step?.RespectReducedMotion, tour.RespectReducedMotion, @global.RespectReducedMotion,
            true);
        // Example: RespectReducedMotion resolves to true and reducedMotion is true, so this is
        // true and the result's AnimationDuration becomes TimeSpan.Zero. If the step sets
        // RespectReducedMotion to false, the animation keeps its duration.
        var effectiveReducedMotion = respectReducedMotion && reducedMotion;

        var animationDuration = Pick(step?.AnimationDuration, tour.AnimationDuration, @global.AnimationDuration,
            BonboardingDefaults.AnimationDuration);

        var direction = Pick(step?.Direction, tour.Direction, @global.Direction, BonboardingDirection.Auto);
        // Auto is swapped for the document's direction, and a null documentDirection gives
        // LeftToRight.
        if (direction == BonboardingDirection.Auto) direction = documentDirection ?? BonboardingDirection.LeftToRight;

        var interaction = Pick(step?.Interaction, tour.Interaction, @global.Interaction, BonboardingInteractionMode.Blocked);
        // This checks the raw layer values, not the picked one, so an explicit Blocked at any
        // layer is kept. Only the Blocked default is replaced for a step that advances on an
        // event.
        if (step?.AdvanceOn is not null && step.Interaction is null && tour.Interaction is null && @global.Interaction is null)
        {
            interaction = BonboardingInteractionMode.TargetOnly;
        }

        // PlacementFallbacks uses ?? directly because Pick only takes structs. Labels falls back
        // to a fresh default set.
        return new BonboardingEffectiveStepOptions
        {
            Placement = Pick(step?.Placement, tour.Placement, @global.Placement, BonboardingPlacement.Auto),
            PlacementFallbacks = step?.PlacementFallbacks ?? tour.PlacementFallbacks ?? @global.PlacementFallbacks,
            Offset = Pick(step?.Offset, tour.Offset, @global.Offset, 12d),
            ViewportPadding = Pick(step?.ViewportPadding, tour.ViewportPadding, @global.ViewportPadding, 16d),
            ArrowSize = Pick(step?.ArrowSize, tour.ArrowSize, @global.ArrowSize, 10d),
            ShowSpotlight = Pick(step?.ShowSpotlight, tour.ShowSpotlight, @global.ShowSpotlight, true),
            SpotlightPadding = Pick(step?.SpotlightPadding, tour.SpotlightPadding, @global.SpotlightPadding, 8d),
            SpotlightRadius = Pick(step?.SpotlightRadius, tour.SpotlightRadius, @global.SpotlightRadius, 10d),
            SpotlightShape = Pick(step?.SpotlightShape, tour.SpotlightShape, @global.SpotlightShape, BonboardingSpotlightShape.Rounded),
            ShowOverlay = Pick(step?.ShowOverlay, tour.ShowOverlay, @global.ShowOverlay, true),
            OverlayOpacity = Pick(step?.OverlayOpacity, tour.OverlayOpacity, @global.OverlayOpacity, 0.55),
            Interaction = interaction,
            CloseOnOverlayClick = Pick(step?.CloseOnOverlayClick, tour.CloseOnOverlayClick, @global.CloseOnOverlayClick,
                false),
            CloseOnEscape = Pick(step?.CloseOnEscape, tour.CloseOnEscape, @global.CloseOnEscape, true),
            Scroll = Pick(step?.Scroll, tour.Scroll, @global.Scroll, BonboardingScrollMode.Smooth),
            ScrollPadding = Pick(step?.ScrollPadding, tour.ScrollPadding, @global.ScrollPadding, 24d),
            MissingTarget = Pick(step?.MissingTarget, tour.MissingTarget, @global.MissingTarget, BonboardingMissingTargetBehavior.Wait),
            WaitTimeout = Pick(step?.WaitTimeout, tour.WaitTimeout, @global.WaitTimeout, BonboardingDefaults.WaitTimeout),
            WaitTimeoutBehavior = Pick(step?.WaitTimeoutBehavior, tour.WaitTimeoutBehavior, @global.WaitTimeoutBehavior,
                BonboardingMissingTargetBehavior.Skip),
            Progress = Pick(step?.Progress, tour.Progress, @global.Progress, BonboardingProgressStyle.Dots),
            ShowNext = Pick(step?.ShowNext, tour.ShowNext, @global.ShowNext, true),
            ShowPrevious = Pick(step?.ShowPrevious, tour.ShowPrevious, @global.ShowPrevious, true),
            ShowSkip = Pick(step?.ShowSkip, tour.ShowSkip, @global.ShowSkip, true),
            ShowClose = Pick(step?.ShowClose, tour.ShowClose, @global.ShowClose, true),
            AnimationDuration = effectiveReducedMotion ? TimeSpan.Zero : animationDuration,
            RespectReducedMotion = respectReducedMotion,
            ReducedMotion = effectiveReducedMotion,
            Theme = Pick(step?.Theme, tour.Theme, @global.Theme, BonboardingTheme.System),
            Direction = direction,
            ZIndex = Pick(step?.ZIndex, tour.ZIndex, @global.ZIndex, 9000),
            PopoverClass = JoinClasses(@global.PopoverClass, tour.PopoverClass, step?.PopoverClass),
            KeyboardNavigation = Pick(step?.KeyboardNavigation, tour.KeyboardNavigation, @global.KeyboardNavigation,
                true),
            TrapFocus = Pick(step?.TrapFocus, tour.TrapFocus, @global.TrapFocus, true),
            RestoreFocus = Pick(step?.RestoreFocus, tour.RestoreFocus, @global.RestoreFocus, true),
            AutoFocus = Pick(step?.AutoFocus, tour.AutoFocus, @global.AutoFocus, true),
            Labels = labels ?? new BonboardingLabels(),
        };
    }

    /// <summary>First non-null value wins: step override, then tour, then global, then default.</summary>
    private static T Pick<T>(T? step, T? tour, T? global, T fallback) where T : struct => step ?? tour ?? global ?? fallback;

    /// <summary>
    /// Classes add up across layers instead of overriding, in global, tour, then step order.
    /// </summary>
    private static string? JoinClasses(params string?[] values)
    {
        // Null, empty and whitespace-only entries are dropped. For example, ("a", null, "b c")
        // gives "a b c".
        var classes = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
        // With nothing left, the result is null rather than an empty string.
        return classes.Length == 0 ? null : string.Join(' ', classes);
    }
}
