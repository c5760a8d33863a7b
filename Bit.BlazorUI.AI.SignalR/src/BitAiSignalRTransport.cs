using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR.Client;

namespace Bit.BlazorUI;

/// <summary>
/// Configures the SignalR hub method names and serializer used by the AI transport.
/// </summary>
public sealed record BitAiSignalRTransportOptions
{
    /// <summary>
    /// Gets the streaming hub method invoked for new AI conversations.
    /// </summary>
    public string StreamMethodName { get; init; } = "StreamBitAiEvents";

    /// <summary>
    /// Gets the hub method invoked to resolve an existing tool approval.
    /// </summary>
    public string ApprovalMethodName { get; init; } = "SendBitAiApproval";

    /// <summary>
    /// Gets the JSON serializer options used for the transport envelope.
    /// </summary>
    public BitAiConversationSerializerOptions Serializer { get; init; }

    /// <summary>
    /// Gets a value indicating whether the transport should start a disconnected connection.
    /// </summary>
    public bool StartConnection { get; init; } = true;
}

/// <summary>
/// Streams Bit AI events through an existing ASP.NET Core SignalR client connection.
/// Bring your own hub URL; keeping the connection outside this component lets identity, reconnect policy,
/// and observability match the rest of your application.
/// </summary>
public sealed class BitAiSignalRTransport(
    HubConnection connection,
    BitAiSignalRTransportOptions? options = null) : IBitAiTransport, IBitAiApprovalTransport
{
    private static readonly TimeSpan SettlePollInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Static so transports created separately for the same connection still share a single start
    /// gate.
    /// </summary>
    private static readonly ConditionalWeakTable<HubConnection, SemaphoreSlim> StartGates = [];

    private readonly HubConnection _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    private readonly BitAiSignalRTransportOptions _options = options ??
        new BitAiSignalRTransportOptions();

    /// <inheritdoc />
    public async IAsyncEnumerable<BitAiEvent> StreamAsync(
        BitAiRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request is snapshotted and serialized before connecting, so a serialization failure
        // never opens a connection.
        var requestSnapshot = await BitAiWireSerializer.ToSnapshotAsync(request, _options.Serializer, cancellationToken).ConfigureAwait(false);
        var transportRequest = BitAiWireSerializer.SerializeRequestToElement(requestSnapshot, _options.Serializer);
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);

        await foreach (var element in _connection.StreamAsync<JsonElement>(
            _options.StreamMethodName,
            transportRequest,
            cancellationToken).ConfigureAwait(false))
        {
            // Elements that deserialize to null are dropped rather than yielded, so callers only
            // see non-null events.
            if (BitAiWireSerializer.Deserialize(element, _options.Serializer) is { } evt)
            {
                yield return evt;
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask SendApprovalAsync(
        BitAiApprovalResponse response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(response);
        await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
        // The hub's boolean result is awaited for completion and errors but otherwise ignored.
        await _connection.InvokeAsync<bool>(
            _options.ApprovalMethodName,
            BitAiWireSerializer.SerializeApprovalToElement(response, _options.Serializer),
            cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Loops until Connected; after a start the state is read again, so a start that leaves
            // it Connecting or Reconnecting is polled every 100 ms until it settles.
            switch (_connection.State)
            {
                case HubConnectionState.Connected:
                    return;
                case HubConnectionState.Connecting or HubConnectionState.Reconnecting:
                    // Cancellation during the wait throws here and ends the caller's stream or
                    // approval call.
                    await Task.Delay(SettlePollInterval, cancellationToken).ConfigureAwait(false);
                    continue;
            }

            if (!_options.StartConnection)
            {
                // With starting disabled the caller proceeds on a disconnected connection, and the
                // hub call itself reports the failure.
                return;
            }

            // Stream + Approval (both Disconnected, e.g. right after a reconnect) reach here together.
            // HubConnection.StartAsync only rejects concurrent starts once State has left Disconnected,
            // so the TOCTOU gap above could otherwise start twice and complete the stream with
            // "The connection just started..." while nothing is actually wrong.
            await StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask StartAsync(CancellationToken cancellationToken)
    {
        // One gate per HubConnection, shared by every transport wrapping it; the weak table lets
        // the semaphore go when the connection is collected.
        var starting = StartGates.GetValue(_connection, static _ => new SemaphoreSlim(1, 1));
        await starting.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-checked under the gate: a caller that waited behind a successful start finds the
            // connection no longer Disconnected and skips starting it again.
            if (_connection.State == HubConnectionState.Disconnected)
            {
                await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (InvalidOperationException) when (_connection.State != HubConnectionState.Disconnected)
        {
            // Lost the start race rather than racing it: the connection is already up or coming up.
        }
        finally
        {
            starting.Release();
        }
    }
}
