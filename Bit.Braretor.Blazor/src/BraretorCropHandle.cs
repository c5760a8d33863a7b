namespace Bit.Braretor;


/// <summary>The grab points of a crop frame, plus <see cref="Move"/> for the rectangle as a whole.</summary>
public enum BraretorCropHandle
{
    /// <summary>
    /// The eight edge and corner handles come first, in row order from top to bottom.
    /// </summary>
    TopLeft,
    Top,
    TopRight,
    Left,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
    /// <summary>
    /// Move drags the whole rectangle rather than one edge or corner.
    /// </summary>
    Move,
}
