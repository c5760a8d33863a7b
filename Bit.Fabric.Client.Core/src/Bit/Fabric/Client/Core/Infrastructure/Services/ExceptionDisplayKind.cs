namespace Bit.Fabric.Client.Core.Infrastructure.Services;

public enum ExceptionDisplayKind
{
    /// <summary>
    /// Interrupting for errors the user must see, non-interrupting for the rest.
    /// </summary>
    Default,
    /// <summary>
    /// Logged only.
    /// </summary>
    None,
    /// <summary>
    /// A message that goes away by itself.
    /// </summary>
    NonInterrupting,
    /// <summary>
    /// A message the user has to close.
    /// </summary>
    Interrupting
}
