namespace Bit.Blow;

/// <summary>
/// The saved flow document could not be read.
/// </summary>
public sealed class BlowSerializationException : Exception
{
    public BlowSerializationException(string message) : base(message) { }
}
