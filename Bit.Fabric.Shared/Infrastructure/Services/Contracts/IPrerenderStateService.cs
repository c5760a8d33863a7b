using System.Runtime.CompilerServices;

namespace Bit.Fabric.Shared.Infrastructure.Services.Contracts;

/// <summary>
/// Keeps a value computed while prerendering, so that the interactive render reads it instead of
/// computing it again.
/// </summary>
public interface IPrerenderStateService : IAsyncDisposable
{
    Task<T> GetValue<T>(Func<Task<T>> factory,
        [CallerLineNumber] int lineNumber = 0,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "");

    Task<T> GetValue<T>(string key, Func<Task<T>> factory);
}
