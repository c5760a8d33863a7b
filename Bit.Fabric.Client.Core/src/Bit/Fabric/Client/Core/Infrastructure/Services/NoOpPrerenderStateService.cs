using Bit.Fabric.Shared.Infrastructure.Services.Contracts;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Passthrough implementation of <see cref="IPrerenderStateService"/>: it always returns
/// the result of the supplied factory.
/// </summary>
public class NoOpPrerenderStateService : IPrerenderStateService
{
    /// <summary>
    /// The caller-info arguments are ignored. Every call runs the factory again, so nothing is
    /// cached or shared between calls.
    /// </summary>
    public Task<T> GetValue<T>(
        Func<Task<T>> factory,
        [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
        [System.Runtime.CompilerServices.CallerFilePath] string filePath = "")
        => factory();

    public Task<T> GetValue<T>(string key, Func<Task<T>> factory) => factory();

    /// <summary>
    /// There is nothing to release.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
