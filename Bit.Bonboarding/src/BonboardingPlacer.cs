/*
 * Computes where the popover sits around a measured target. Place resolves the asked placement
 * into a side and alignment, then builds an ordered candidate list: the asked side unless it is
 * Auto, then each fallback, then all four sides by free room. It takes the first candidate whose
 * rectangle fits the padded viewport, or the first candidate when none fits. Finish clamps that
 * rectangle into the viewport and works out the arrow's offset. Every method is a pure function of
 * its arguments.
 */
namespace Bit.Bonboarding;

/// <summary>
/// Fits the popover around its target inside the viewport: the asked placement first, then the
/// fallbacks, then the other sides; when none fits, the asked one is kept and pushed inside.
/// </summary>
internal static class BonboardingPlacer
{
    /// <summary>The popover centred in the viewport.</summary>
    public static BonboardingPlacementResult Center(BonboardingSize popover, BonboardingRect viewport) =>
        new(BonboardingPlacementSide.Center, BonboardingPlacementAlign.Center,
            new BonboardingRect(viewport.X + (viewport.Width - popover.Width) / 2, viewport.Y + (viewport.Height - popover.Height) / 2,
                popover.Width, popover.Height), false, 0);

    public static BonboardingPlacementResult Place(BonboardingRect target, BonboardingSize popover, BonboardingRect viewport,
        BonboardingEffectiveStepOptions options)
    {
        // Only the Center placement resolves to the centre side, and it skips the target entirely.
        var asked = Resolve(options.Placement, options.RightToLeft);
        if (asked.Side == BonboardingPlacementSide.Center)
        {
            return Center(popover, viewport);
        }

        // The gap also clears the spotlight cut-out: with Offset 8 and SpotlightPadding 4 the
        // popover sits 12px from the target, or 8px with the spotlight off.
        var gap = options.Offset + (options.ShowSpotlight ? options.SpotlightPadding : 0);
        var candidates = new List<(BonboardingPlacementSide Side, BonboardingPlacementAlign Align)>();
        // Auto is not in Resolve's switch, so it resolves to bottom centre; it adds no candidate
        // of its own, and its centre alignment still applies to the room-ordered sides below.
        if (options.Placement != BonboardingPlacement.Auto)
        {
            candidates.Add(asked);
        }
        foreach (var fallback in options.PlacementFallbacks ?? [])
        {
            candidates.Add(Resolve(fallback, options.RightToLeft));
        }
        // Auto and the last resort try the sides with the most room first.
        var room = new Dictionary<BonboardingPlacementSide, double>
        {
            [BonboardingPlacementSide.Bottom] = viewport.Bottom - target.Bottom - gap - popover.Height,
            [BonboardingPlacementSide.Top] = target.Top - viewport.Top - gap - popover.Height,
            [BonboardingPlacementSide.Right] = viewport.Right - target.Right - gap - popover.Width,
            [BonboardingPlacementSide.Left] = target.Left - viewport.Left - gap - popover.Width,
        };
        // Room is the space left after the gap and the popover, so a negative value means
        // overflow. For room Bottom 40, Top -20, Right 100, Left 5 the order is Right, Bottom,
        // Left, Top; ties keep the dictionary order because OrderByDescending is stable.
        foreach (var side in room.OrderByDescending(r => r.Value).Select(r => r.Key))
        {
            candidates.Add((side, asked.Align));
        }

        // Center candidates, which can come from fallbacks, are skipped because Position has no
        // centre case and would place them on the right.
        foreach (var candidate in candidates.Where(c => c.Side != BonboardingPlacementSide.Center))
        {
            var rect = Position(candidate.Side, candidate.Align, target, popover, gap);
            if (Fits(rect, viewport, options.ViewportPadding))
            {
                return Finish(candidate.Side, candidate.Align, rect, target, viewport, options);
            }
        }

        // The room-ordered sides are always added, so this lookup finds a candidate; Finish then
        // pushes that rectangle inside as far as it can.
        var first = candidates.First(c => c.Side != BonboardingPlacementSide.Center);
        return Finish(first.Side, first.Align, Position(first.Side, first.Align, target, popover, gap), target, viewport, options);
    }

    /// <summary>Turns a placement into a side and an alignment; logical Inline ones follow the text direction.</summary>
    private static (BonboardingPlacementSide Side, BonboardingPlacementAlign Align) Resolve(BonboardingPlacement placement, bool rtl)
    {
        // Inline start is the left side in left-to-right text and the right side in right-to-left;
        // Top variants align to Start and Bottom variants to End.
        var start = rtl ? BonboardingPlacementSide.Right : BonboardingPlacementSide.Left;
        var end = rtl ? BonboardingPlacementSide.Left : BonboardingPlacementSide.Right;
        return placement switch
        {
            BonboardingPlacement.Top => (BonboardingPlacementSide.Top, BonboardingPlacementAlign.Center),
            BonboardingPlacement.TopStart => (BonboardingPlacementSide.Top, BonboardingPlacementAlign.Start),
            BonboardingPlacement.TopEnd => (BonboardingPlacementSide.Top, BonboardingPlacementAlign.End),
            BonboardingPlacement.Bottom => (BonboardingPlacementSide.Bottom, BonboardingPlacementAlign.Center),
            BonboardingPlacement.BottomStart => (BonboardingPlacementSide.Bottom, BonboardingPlacementAlign.Start),
            BonboardingPlacement.BottomEnd => (BonboardingPlacementSide.Bottom, BonboardingPlacementAlign.End),
            BonboardingPlacement.Left => (BonboardingPlacementSide.Left, BonboardingPlacementAlign.Center),
            BonboardingPlacement.LeftStart => (BonboardingPlacementSide.Left, BonboardingPlacementAlign.Start),
            BonboardingPlacement.LeftEnd => (BonboardingPlacementSide.Left, BonboardingPlacementAlign.End),
            BonboardingPlacement.Right => (BonboardingPlacementSide.Right, BonboardingPlacementAlign.Center),
            BonboardingPlacement.RightStart => (BonboardingPlacementSide.Right, BonboardingPlacementAlign.Start),
            BonboardingPlacement.RightEnd => (BonboardingPlacementSide.Right, BonboardingPlacementAlign.End),
            BonboardingPlacement.Center => (BonboardingPlacementSide.Center, BonboardingPlacementAlign.Center),
            BonboardingPlacement.InlineStart => (start, BonboardingPlacementAlign.Center),
            BonboardingPlacement.InlineStartTop => (start, BonboardingPlacementAlign.Start),
            BonboardingPlacement.InlineStartBottom => (start, BonboardingPlacementAlign.End),
            BonboardingPlacement.InlineEnd => (end, BonboardingPlacementAlign.Center),
            BonboardingPlacement.InlineEndTop => (end, BonboardingPlacementAlign.Start),
            BonboardingPlacement.InlineEndBottom => (end, BonboardingPlacementAlign.End),
            _ => (BonboardingPlacementSide.Bottom, BonboardingPlacementAlign.Center),
        };
    }

    private static BonboardingRect Position(BonboardingPlacementSide side, BonboardingPlacementAlign align,
        BonboardingRect target, BonboardingSize popover, double gap)
    {
        // Along aligns the popover on the axis of the target's facing edge. For target X 100 and
        // width 200 with a popover 120 wide, Start gives 100, End gives 180 and centre gives 140.
        double Along(double start, double length, double size) => align switch
        {
            BonboardingPlacementAlign.Start => start,
            BonboardingPlacementAlign.End => start + length - size,
            _ => start + (length - size) / 2
        };

        // Top and Left put the popover's far edge gap pixels before the target; Bottom and the
        // default branch, which covers Right, put its near edge gap pixels after it.
        return side switch
        {
            BonboardingPlacementSide.Top => new(Along(target.X, target.Width, popover.Width), target.Top - gap - popover.Height, popover.Width, popover.Height),
            BonboardingPlacementSide.Bottom => new(Along(target.X, target.Width, popover.Width), target.Bottom + gap, popover.Width, popover.Height),
            BonboardingPlacementSide.Left => new(target.Left - gap - popover.Width, Along(target.Y, target.Height, popover.Height), popover.Width, popover.Height),
            _ => new(target.Right + gap, Along(target.Y, target.Height, popover.Height), popover.Width, popover.Height),
        };
    }

    /// <summary>Whether the side facing away from the target stays inside the padded viewport.</summary>
    private static bool Fits(BonboardingRect rect, BonboardingRect viewport, double padding) =>
        rect.Left >= viewport.Left + padding && rect.Right <= viewport.Right - padding &&
        rect.Top >= viewport.Top + padding && rect.Bottom <= viewport.Bottom - padding;

    /// <summary>Pushes the popover inside the viewport along the edge facing the target and points the arrow at the target's middle.</summary>
    private static BonboardingPlacementResult Finish(BonboardingPlacementSide side, BonboardingPlacementAlign align, BonboardingRect rect,
        BonboardingRect target, BonboardingRect viewport, BonboardingEffectiveStepOptions options)
    {
        var padding = options.ViewportPadding;
        // Keeps the whole popover inside the padded viewport: with a viewport of 0..800, padding
        // 10 and width 300, X is held in 10..490.
        var x = Clamp(rect.X, viewport.Left + padding, viewport.Right - padding - rect.Width);
        var y = Clamp(rect.Y, viewport.Top + padding, viewport.Bottom - padding - rect.Height);
        var horizontal = side is BonboardingPlacementSide.Top or BonboardingPlacementSide.Bottom;
        var length = horizontal ? rect.Width : rect.Height;
        // The target's middle is measured from the clamped popover's leading edge, so the arrow
        // follows the target when the popover was pushed aside.
        var middle = horizontal ? target.X + target.Width / 2 - x : target.Y + target.Height / 2 - y;
        var arrow = options.ArrowSize;
        // The offset stays at least ArrowSize from either end: with a length of 200 and ArrowSize
        // 8 it lies in 8..192.
        var offset = Clamp(middle, arrow, length - arrow);
        // The arrow is left out when the target's middle lies beyond the popover's edge.
        var showArrow = options.ArrowSize > 0 && middle >= arrow / 2 && middle <= length - arrow / 2;
        return new BonboardingPlacementResult(side, align, new BonboardingRect(x, y, rect.Width, rect.Height), showArrow, offset);
    }

    /// <summary>
    /// When the range is empty, as for a popover larger than the padded viewport, min wins and
    /// keeps the leading edge visible; Math.Clamp itself throws when max is below min.
    /// </summary>
    private static double Clamp(double value, double min, double max) => max < min ? min : Math.Clamp(value, min, max);
}
