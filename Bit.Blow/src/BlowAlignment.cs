namespace Bit.Blow;

/// <summary>
/// Snaps a dragged box against other boxes on each axis separately, comparing left, centre and
/// right (or top, middle, bottom) lines.
/// </summary>
public static class BlowAlignment
{
    /// <summary>
    /// No snap: the dragged node goes where it was put, and no guide is drawn.
    /// </summary>
    public static readonly Result None = new(0, 0, Array.Empty<BlowAlignmentGuide>());

    /// <summary>
    /// Magnetic alignment for a node being dragged. <paramref name="moving"/> is where the node
    /// would land at the exact cursor position; <paramref name="candidates"/> are the other
    /// nodes' rectangles.
    /// </summary>
    public static Result Snap(BlowRect moving, IEnumerable<BlowRect> candidates, double tolerance)
    {
        // A zero or negative tolerance turns snapping off rather than requiring an exact match.
        if (tolerance <= 0)
        {
            return None;
        }

        var movingX = new[] { moving.Left, moving.Left + moving.Width / 2, moving.Right };
        var movingY = new[] { moving.Top, moving.Top + moving.Height / 2, moving.Bottom };

        var bestX = double.MaxValue;
        var bestY = double.MaxValue;
        double offsetX = 0, offsetY = 0, lineX = 0, lineY = 0;
        BlowRect? peerX = null, peerY = null;

        foreach (var candidate in candidates)
        {
            var candidateX = new[] { candidate.Left, candidate.Left + candidate.Width / 2, candidate.Right };
            var candidateY = new[] { candidate.Top, candidate.Top + candidate.Height / 2, candidate.Bottom };

            // All nine pairings of moving and candidate lines are tried, so a left edge can snap
            // to a centre or right edge too.
            for (var m = 0; m < 3; m++)
            {
                for (var c = 0; c < 3; c++)
                {
                    var distanceX = candidateX[c] - movingX[m];
                    // The strict less-than keeps the first pair found on a tie; a later candidate
                    // at equal distance does not replace it.
                    if (Math.Abs(distanceX) <= tolerance && Math.Abs(distanceX) < bestX)
                    {
                        bestX = Math.Abs(distanceX);
                        offsetX = distanceX;
                        lineX = candidateX[c];
                        peerX = candidate;
                    }

                    // The Y axis is judged apart from X, so the two offsets may come from
                    // different peers.
                    var distanceY = candidateY[c] - movingY[m];
                    if (Math.Abs(distanceY) <= tolerance && Math.Abs(distanceY) < bestY)
                    {
                        bestY = Math.Abs(distanceY);
                        offsetY = distanceY;
                        lineY = candidateY[c];
                        peerY = candidate;
                    }
                }
            }
        }

        // Nothing lay within tolerance on either axis.
        if (peerX is null && peerY is null)
        {
            return None;
        }

        var snapped = new BlowRect(moving.X + offsetX, moving.Y + offsetY, moving.Width, moving.Height);
        var guides = new List<BlowAlignmentGuide>(2);

        if (peerX is { } x)
        {
            // The guide runs from the higher top to the lower bottom of the snapped box and its
            // peer, covering both; for tops 10 and 50 and bottoms 40 and 90 it spans 10 to 90.
            guides.Add(new BlowAlignmentGuide(
                BlowGuideOrientation.Vertical, lineX, Math.Min(snapped.Top, x.Top), Math.Max(snapped.Bottom, x.Bottom)));
        }

        if (peerY is { } y)
        {
            guides.Add(new BlowAlignmentGuide(
                BlowGuideOrientation.Horizontal, lineY, Math.Min(snapped.Left, y.Left), Math.Max(snapped.Right, y.Right)));
        }

        return new Result(offsetX, offsetY, guides);
    }

    /// <param name="Guides">At most one line per axis: the nearest peer wins, so at most one vertical and one horizontal line.</param>
    public readonly record struct Result(double OffsetX, double OffsetY, IReadOnlyList<BlowAlignmentGuide> Guides);
}
