using System.Text.Json.Serialization;

namespace Bit.Bonboarding;

/// <summary>A rectangle in CSS viewport pixels.</summary>
public readonly record struct BonboardingRect(double X, double Y, double Width, double Height)
{
    [JsonIgnore] public double Left => X;
    [JsonIgnore] public double Top => Y;
    [JsonIgnore] public double Right => X + Width;
    [JsonIgnore] public double Bottom => Y + Height;

    /// <summary>Grows the rectangle by <paramref name="by"/> on every side.</summary>
    public BonboardingRect Inflate(double by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);
}
