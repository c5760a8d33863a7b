using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server;

/// <summary>
/// What was sent clashes with what the server holds (a name taken, a version changed meanwhile): 409.
/// </summary>
public class ConflictException(string message) : KnownException(message);

/// <summary>
/// The server will not do this (the licence endpoint): 403.
/// </summary>
public class RefusedException(string message) : KnownException(message);
