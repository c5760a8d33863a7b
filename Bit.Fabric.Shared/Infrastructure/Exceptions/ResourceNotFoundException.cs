/*
 * A KnownException for an item that does not exist; the parameterless form uses a fixed English
 * message.
 */
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Shared.Infrastructure.Exceptions;

public class ResourceNotFoundException : KnownException
{
    public ResourceNotFoundException()
        : base("The requested resource was not found.")
    {
    }

    public ResourceNotFoundException(string message)
        : base(message)
    {
    }

    public ResourceNotFoundException(LocalizedString message)
        : base(message)
    {
    }
}
