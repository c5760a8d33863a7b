namespace Bit.Braretor;

/// <summary>Raised when encoded data is malformed or unsupported.</summary>
public class BraretorImageDecodeException : BraretorImageException
{
    public BraretorImageDecodeException(string message) : base(message) { }

    public BraretorImageDecodeException(string message, Exception? innerException) : base(message, innerException) { }
}
