/*
 * A public contract whose single member assigns a user ID asynchronously.
 */
namespace Bit.Belemetry;

public interface IBelemetry
{
    ValueTask SetUserAsync(string userId);
}
