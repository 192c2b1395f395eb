using Microsoft.AspNetCore.Components.Server.Circuits;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// Whether this circuit's browser is connected right now. The shell's tick and the device surface
/// start and stop on <see cref="Changed"/>; a prerendered page, which has no circuit, reads as
/// not connected.
/// </summary>
public sealed class CircuitActivity : CircuitHandler
{
    private volatile bool _connected;

    public bool IsConnected => _connected;

    /// <summary>Raised on the circuit's thread each time the connection goes up or down.</summary>
    public event EventHandler? Changed;

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        Set(true);
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        Set(false);
        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        Set(false);
        return Task.CompletedTask;
    }

    private void Set(bool connected)
    {
        if (_connected == connected)
        {
            return;
        }

        _connected = connected;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
