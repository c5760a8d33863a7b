/*
 * A KnownException for requests without a signed-in user; the LocalizedString form passes on its
 * localized Value.
 */
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Shared.Infrastructure.Exceptions;

public class UnauthorizedException : KnownException
{
    public UnauthorizedException()
        : base("The request needs a signed-in user.")
    {
    }

    public UnauthorizedException(string message)
        : base(message)
    {
    }

    public UnauthorizedException(LocalizedString message)
        : base(message)
    {
    }
}
