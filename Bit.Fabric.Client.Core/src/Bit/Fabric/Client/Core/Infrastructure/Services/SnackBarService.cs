namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Short messages shown at the edge of the screen by the layout's snack bar.
/// </summary>
public class SnackBarService
{
    public record Message(Guid Id, string Text, string Kind, bool Persistent);

    private readonly List<Message> messages = [];

    public IReadOnlyList<Message> Messages
    {
        get { lock (messages) return [.. messages]; }
    }

    /// <summary>
    /// Raised whenever a message is added or removed.
    /// </summary>
    public event Action? Changed;

    public void Success(string text) => Show(text, "success");

    public void Info(string text) => Show(text, "info");

    public void Info(string title, string text) => Show(title + ": " + text, "info");

    public void Error(string text, bool persistent = false) => Show(text, "error", persistent);

    public void Show(string text, string kind, bool persistent = false)
    {
        var message = new Message(Guid.NewGuid(), text, kind, persistent);
        lock (messages) messages.Add(message);
        Changed?.Invoke();

        if (persistent is false)
        {
            _ = Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => Close(message.Id), TaskScheduler.Default);
        }
    }

    public void Close(Guid id)
    {
        lock (messages) messages.RemoveAll(m => m.Id == id);
        Changed?.Invoke();
    }
}
