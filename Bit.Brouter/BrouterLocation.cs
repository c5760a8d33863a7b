namespace Bit.Brouter;

/// <summary>
/// The address the router was asked to show: the whole URL, and its path (without the app's base
/// path), query and fragment.
/// </summary>
public class BrouterLocation
{
    public required string Url { get; init; }

    public required string Path { get; init; }

    public string Query { get; init; } = "";

    public string Fragment { get; init; } = "";
}
