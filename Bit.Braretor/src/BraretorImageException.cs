namespace Bit.Braretor;

/// <summary>Base of the errors raised by the image library.</summary>
public class BraretorImageException : Exception
{
    public BraretorImageException(string message) : base(message) { }

    public BraretorImageException(string message, Exception? innerException) : base(message, innerException) { }
}
