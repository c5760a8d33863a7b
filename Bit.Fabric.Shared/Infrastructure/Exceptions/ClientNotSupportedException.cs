/*
 * A KnownException for a client version that is no longer served, so its message may be shown to
 * the user; the parameterless form uses a fixed English text.
 */
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Shared.Infrastructure.Exceptions;

public class ClientNotSupportedException : KnownException
{
    public ClientNotSupportedException()
        : base("This version of the app is no longer supported.")
    {
    }

    public ClientNotSupportedException(string message)
        : base(message)
    {
    }

    public ClientNotSupportedException(LocalizedString message)
        : base(message)
    {
    }
}
