namespace Bit.Braretor;

/// <summary>
/// Thrown when JSON cannot be read as a document.
/// </summary>
public sealed class BraretorImageDocumentFormatException : BraretorImageException
{
    /// <summary>
    /// Used for content problems such as a wrong format name or version, or a non-positive source
    /// size.
    /// </summary>
    public BraretorImageDocumentFormatException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the parser's exception as the inner exception.
    /// </summary>
    public BraretorImageDocumentFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
