namespace Bit.BlazorUI;

/// <summary>An icon given by name and the CSS classes that draw it.</summary>
public class BitIconInfo
{
    public string? Name { get; set; }
    public string BaseClass { get; set; } = "bit-icon";
    public string Prefix { get; set; } = "bit-icon--";

    public bool IsEmpty => string.IsNullOrWhiteSpace(Name);

    /// <summary>An icon of this library's icon set.</summary>
    public static BitIconInfo Bit(string name) => new() { Name = name };

    public string GetCssClasses() => IsEmpty ? string.Empty : $"{BaseClass} {Prefix}{Name}";
}
