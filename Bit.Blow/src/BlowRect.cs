namespace Bit.Blow;

/// <summary>
/// An axis-aligned rectangle: its top-left corner and its size.
/// </summary>
public readonly record struct BlowRect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
}
