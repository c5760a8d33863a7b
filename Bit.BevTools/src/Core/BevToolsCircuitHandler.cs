using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// Tells the session resolver which circuit a scope's session belongs to, so the framework's activities (which
/// name their circuit) reach the right session when several circuits are open.
/// </summary>
internal sealed class BevToolsCircuitHandler(IServiceProvider services) : CircuitHandler
{
    private string? _circuitId;

    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        if (services.GetService<BevToolsSession>() is { IsEnabled: true } session)
        {
            _circuitId = circuit.Id;
            BevToolsSessionResolver.NoteCircuit(circuit.Id, session);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each inbound activity (a UI event, a JS call, a navigation) runs in a flow that resolves to this circuit's
    /// session: the framework's activities name their circuit only once they stop.
    /// </summary>
    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(Func<CircuitInboundActivityContext, Task> next)
        => async context =>
        {
            if (services.GetService<BevToolsSession>() is { IsEnabled: true } session)
                BevToolsSessionResolver.NoteCurrentContext(session);
            await next(context);
        };

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        if (_circuitId is not null)
            BevToolsSessionResolver.ForgetCircuit(_circuitId);
        return Task.CompletedTask;
    }
}
