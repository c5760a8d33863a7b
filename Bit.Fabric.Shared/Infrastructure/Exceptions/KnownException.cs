using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Shared.Infrastructure.Exceptions;

/// <summary>
/// An error whose message may be shown to the user as it is.
/// </summary>
public class KnownException : Exception
{
    public KnownException(string message)
        : base(message)
    {
    }

    public KnownException(LocalizedString message)
        : base(message.Value)
    {
    }

    public KnownException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
