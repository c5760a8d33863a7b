/*
 * Re-times a stream of AI events so that text arrives at a steady pace instead of in bursts. A
 * background pump copies the source into a channel. The iterator buffers consecutive text deltas
 * of one part and message and releases them in slices every Interval, sized so the backlog drains
 * in about TargetDrain. Other events wait behind buffered text to keep their order.
 */
using System.Text;
using System.Threading.Channels;

namespace Bit.BlazorUI;

public static class BitAiEventStreamExtensions
{
    public static IAsyncEnumerable<BitAiEvent> Paced(this IAsyncEnumerable<BitAiEvent> source, BitAiTextPacingOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Validation runs here at call time, because the iterator body only starts once it is
        // enumerated.
        ArgumentNullException.ThrowIfNull(source);
        var settings = options ?? BitAiTextPacingOptions.Default;
        settings.Validate();
        return PacedIterator(source, settings, cancellationToken);
    }

    private static async IAsyncEnumerable<BitAiEvent> PacedIterator(IAsyncEnumerable<BitAiEvent> source, BitAiTextPacingOptions settings, [System.Runtime.CompilerServices.EnumeratorCancellationAttribute] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<BitAiEvent>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        using var producerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // PumpAsync is not awaited, so it reports its own failures through the channel. The
            // finally block cancels it if the consumer stops early.
            _ = PumpAsync(source, channel.Writer, producerCancellation.Token);

            var pending = new StringBuilder();
            var overflow = new Queue<BitAiEvent>();
            string? partId = null, messageId = null;
            var upstreamCompleted = false;
            // This is the number of ticks a backlog should take to drain, at least one. For
            // example, a 300 ms target at a 15 ms interval gives 20.
            var ticksToDrain = Math.Max(1, (int)(settings.TargetDrain.Ticks / Math.Max(1, settings.Interval.Ticks)));
            var observedBacklog = 0;

            while (true)
            {
                while (channel.Reader.TryRead(out var next))
                {
                    // A delta joins the buffer only when nothing is queued and it continues the
                    // same part and message. Otherwise it waits in overflow and is later yielded
                    // as it arrived, unsliced.
                    if (next is BitAiTextDeltaEvent delta && overflow.Count == 0 && (pending.Length == 0 || (delta.PartId == partId && delta.MessageId == messageId)))
                    {
                        partId = delta.PartId;
                        messageId = delta.MessageId;
                        pending.Append(delta.Delta);
                        continue;
                    }

                    if (pending.Length > 0)
                    {
                        if (next is not BitAiErrorEvent { IsTerminal: true })
                        {
                            overflow.Enqueue(next);
                            continue;
                        }

                        // A terminal error releases all buffered text and queued events at once,
                        // ahead of the error itself.
                        yield return Take(pending, pending.Length, partId, messageId);

                        observedBacklog = 0;
                        while (overflow.TryDequeue(out var outcome)) yield return outcome;
                    }

                    yield return next;
                }

                if (pending.Length > 0)
                {
                    // The slice size is the backlog divided by ticksToDrain, rounded up, so 250
                    // chars over 20 ticks gives 13. Keeping the maximum stops the rate from
                    // falling as the buffer shrinks.
                    observedBacklog = Math.Max(observedBacklog, (pending.Length + ticksToDrain - 1) / ticksToDrain);
                    var count = Math.Clamp(observedBacklog, settings.MinCharsPerTick, settings.MaxCharsPerTick);
                    yield return Take(pending, count, partId, messageId);
                    if (pending.Length == 0)
                    {
                        observedBacklog = 0;
                        while (overflow.TryDequeue(out var queued)) yield return queued;
                        continue;
                    }
                    await Task.Delay(settings.Interval, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                while (overflow.TryDequeue(out var next2)) yield return next2;

                if (upstreamCompleted) break;
                // False means the pump finished normally, and the next pass then exits. A failure
                // passed to TryComplete is thrown here instead.
                if (!await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) upstreamCompleted = true;
            }
        }
        finally
        {
            producerCancellation.Cancel();
        }
    }

    private static BitAiTextDeltaEvent Take(StringBuilder pending, int count, string? partId, string? messageId)
    {
        count = Math.Clamp(count, 1, pending.Length);
        // The cut moves one char further when it would split a surrogate pair, so a count of 5
        // with a high surrogate at index 4 takes 6. The buffer must be non-empty, because Clamp
        // throws when 1 exceeds 0.
        if (count > 0 && count < pending.Length && char.IsHighSurrogate(pending[count - 1])) count++;
        var text = pending.ToString(0, count);
        pending.Remove(0, count);
        return new(text) { PartId = partId, MessageId = messageId };
    }

    private static async Task PumpAsync(IAsyncEnumerable<BitAiEvent> source, ChannelWriter<BitAiEvent> writer, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                await writer.WriteAsync(item, cancellationToken).ConfigureAwait(false);
            }
            writer.TryComplete();
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation, completes the channel with that exception
            // rather than being left unobserved.
            writer.TryComplete(exception);
        }
    }
}
