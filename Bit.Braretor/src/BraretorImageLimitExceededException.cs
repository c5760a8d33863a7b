namespace Bit.Braretor;

/// <summary>Raised when an image or its encoded data is larger than the configured limits allow.</summary>
public class BraretorImageLimitExceededException : BraretorImageException
{
    public BraretorImageLimitExceededException(string message) : base(message) { }
}
