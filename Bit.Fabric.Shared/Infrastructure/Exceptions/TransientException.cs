namespace Bit.Fabric.Shared.Infrastructure.Exceptions;

/// <summary>
/// A failure that may pass if the operation is tried again, e.g. the server could not be reached.
/// </summary>
public class TransientException : Exception
{
    public TransientException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
