namespace Bit.Fabric.Shared.Infrastructure.Services.Contracts;

/// <summary>
/// Key/value storage of the client (e.g. the browser's local and session storage). An item set
/// with persist: false lasts only for the session.
/// </summary>
public interface IStorageService
{
    ValueTask<string?> GetItem(string key);

    ValueTask SetItem(string key, string? value, bool persist = true);

    ValueTask RemoveItem(string key);

    /// <summary>
    /// True when the item is kept beyond the session.
    /// </summary>
    ValueTask<bool> IsPersistent(string key);
}
