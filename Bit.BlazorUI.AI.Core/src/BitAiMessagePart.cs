namespace Bit.BlazorUI;

/// <summary>
/// The abstract base type for a <see cref="BitAiMessage"/>'s parts. Like the message itself, a part is mutable while
/// it is being produced and thread-safe: a producer mutates it while the UI reads its snapshot and persistence
/// serializes it.
///
/// <para>Each part has a <see cref="PartId"/> (unique within its message) so it can be updated
/// in place as its content streams in — e.g. a tool-call part is created when the model requests a call and later
/// updated with the tool's result.</para>
/// </summary>
public abstract class BitAiMessagePart : IBitAiMessagePart
{
    /// <summary>
    /// Incremented with Interlocked; Version reads it without locking and may trail an in-flight
    /// update.
    /// </summary>
    private int _version;

    /// <summary>Raised after this part changes. The owning message is also notified via its own <see cref="BitAiMessage.PartChanged"/>.</summary>
    public event Action<BitAiMessagePart>? Changed;

    /// <summary>Creates a message part. When <paramref name="partId"/> is null a unique id is generated.</summary>
    protected BitAiMessagePart(string? partId = null) => PartId = partId ?? BitAiId.NewPartId();

    /// <summary>Identifies the part within its message; used by <see cref="BitAiMessage.FindPart(string)"/> to update the part in-place.</summary>
    public string PartId { get; }

    /// <summary>Discriminator for the part kind (<c>"text"</c>, <c>"tool-call"</c>, ...), used by serialization and rendering.</summary>
    public abstract string Kind { get; }

    /// <summary>Monotonically increasing change counter for this part, read by the UI rendering pipeline.</summary>
    public int Version => _version;

    /// <summary>The message this part belongs to. Set internally when the part is added.</summary>
    public BitAiMessage? Message { get; internal set; }

    /// <summary>
    /// Increments the version and raises the change events of this part and of its owning message. Called by the
    /// mutation methods after every update.
    /// </summary>
    protected internal void NotifyChanged()
    {
        Interlocked.Increment(ref _version);
        // Part-level subscribers run first, then the message's PartChanged, both on the mutating
        // thread.
        Changed?.Invoke(this);
        // Null until the part is added, so a part that has not been added raises only its own
        // event.
        Message?.OnPartChanged(this);
    }
}
