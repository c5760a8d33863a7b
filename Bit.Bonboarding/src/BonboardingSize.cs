/*
 * Immutable width-and-height pair, with Empty as the zero-size value.
 */
using System.Text.Json.Serialization;


namespace Bit.Bonboarding;


public readonly record struct BonboardingSize(double Width, double Height)
{
    public static readonly BonboardingSize Empty = new(Width: 0, Height: 0);


    /// <summary>
    /// A value of zero or less on either side counts as empty, so (10, 0) is empty; JsonIgnore
    /// keeps this out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Width <= 0d || Height <= 0d;
}
