using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace Bit.Belemetry;

// Receives callbacks invoked by the JS runtime and forwards each of them to the bridge.
internal sealed class BelemetryJsCallbacks
{
    private readonly BelemetryJsBridge _bridge;

    /// <summary>
    /// One instance is expected to be handed to JS as the invocation target.
    /// </summary>
    public BelemetryJsCallbacks(BelemetryJsBridge bridge) => _bridge = bridge;

    /// <summary>
    /// The string names are what the JS side calls; renaming a method is safe, changing these
    /// identifiers breaks the script.
    /// </summary>
    [JSInvokable("Belemetry.Relay")]
    public Task Relay(JsonElement batch) => _bridge.RelayAsync(batch);

    [JSInvokable("Belemetry.ContextChanged")]
    public void ContextChanged(JsonElement context)
    {
        try
        {
            // Deserializes through the source-generated BelemetryJsonContext metadata rather than
            // reflection, so BelemetryJsContext must stay registered there.
            var parsed = context.Deserialize<BelemetryJsContext>(BelemetryJsonContext.Default.BelemetryJsContext);

            // A JSON null context deserializes to null and is ignored, leaving the bridge's
            // current state untouched.
            if (parsed is not null)
            {
                _bridge.Apply(parsed);
            }
        }
        catch (JsonException)
        {
            // A malformed context is dropped.
        }
    }

    /// <summary>
    /// The monitor surfaced an error worth investigating; it is handed to the bridge.
    /// </summary>
    [JSInvokable("Belemetry.DiagnosticTrigger")]
    public void DiagnosticTrigger(JsonElement error) => _bridge.OnDiagnosticTrigger(error);

    /// <summary>
    /// Page-unload drain. Returns what the bridge yields for unload so JS can send it
    /// before the tab closes.
    /// </summary>
    [JSInvokable("Belemetry.DrainForUnload")]
    public JsonElement DrainForUnload() => _bridge.DrainForUnload();
}

// Mirror of the JS-side context object.
internal sealed class BelemetryJsContext
{
    public int Consent { get; set; }
    public bool Decided { get; set; }
    public string? SessionId { get; set; }
    public string? PseudoId { get; set; }
    public string? UserId { get; set; }
}
