namespace Bit.Braretor;

/// <summary>Raised when an image cannot be written in the requested format.</summary>
public class BraretorImageEncodeException : BraretorImageException
{
    public BraretorImageEncodeException(string message) : base(message) { }

    public BraretorImageEncodeException(string message, Exception? innerException) : base(message, innerException) { }
}
