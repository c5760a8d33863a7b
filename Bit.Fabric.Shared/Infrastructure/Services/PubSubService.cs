using System.Collections.Concurrent;

namespace Bit.Fabric.Shared.Infrastructure.Services;

/// <summary>
/// Passes messages (e.g. SESSION_REVOKED, SOFT_RESTART) with an optional payload between parts of
/// the app that don't know each other.
/// </summary>
public class PubSubService
{
    private readonly ConcurrentDictionary<string, List<Func<object?, Task>>> handlers = new();

    /// <summary>
    /// Messages published with saveState while nobody listened; each goes to the first subscriber.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> savedMessages = new();

    public void Publish(string message, object? payload = null, bool saveState = true)
    {
        Func<object?, Task>[] subscribers;

        lock (handlers)
        {
            subscribers = handlers.TryGetValue(message, out var list) ? [.. list] : [];
        }

        if (subscribers.Length == 0)
        {
            if (saveState)
            {
                savedMessages[message] = payload;
            }
            return;
        }

        foreach (var handler in subscribers)
        {
            _ = handler(payload);
        }
    }

    /// <summary>
    /// Calls <paramref name="handler"/> for each message of that name; the returned action
    /// unsubscribes.
    /// </summary>
    public Action Subscribe(string message, Func<object?, Task> handler)
    {
        lock (handlers)
        {
            handlers.GetOrAdd(message, _ => []).Add(handler);
        }

        if (savedMessages.TryRemove(message, out var payload))
        {
            _ = handler(payload);
        }

        return () =>
        {
            lock (handlers)
            {
                if (handlers.TryGetValue(message, out var list))
                {
                    list.Remove(handler);
                }
            }
        };
    }
}
