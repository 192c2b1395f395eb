namespace Lab.Desktop.Application.Services.Communication;

using Lab.Desktop.Application.Presentation.Connector;

/// <summary>Roll-up of a connector's devices into one <see cref="ConnectionHealth" /> figure, with the device responsible for it.</summary>
/// <remarks>
/// <para>
/// A running connector whose devices are all healthy, or that has no device yet, is <see cref="ConnectionHealth.Online" />.
/// Otherwise the worst unhealthy device decides the figure, and that device is kept so the display can use its own wording.
/// </para>
/// </remarks>
/// <param name="Worst">The device behind <paramref name="Health" />, or <c>null</c> when <paramref name="Health" /> is not one a device produces.</param>
public sealed record ConnectorHealthSummary(ConnectionHealth Health, DeviceHealth? Worst, bool Running)
{
    /// <summary>Computes the roll-up for <paramref name="devices" />.</summary>
    /// <param name="devices">The connector's devices.</param>
    /// <param name="running">Whether the connector is up; a connector that is not running reads <see cref="ConnectionHealth.Disabled" /> whatever its devices say.</param>
    /// <returns>The worst device's health, or <see cref="ConnectionHealth.Online" /> when running with no unhealthy device.</returns>
    public static ConnectorHealthSummary Of(IReadOnlyList<DeviceHealth> devices, bool running)
    {
        ArgumentNullException.ThrowIfNull(devices);
        if (!running)
        {
            // Devices are not inspected here, so Worst is always null when the connector is
            // stopped.
            return new ConnectorHealthSummary(ConnectionHealth.Disabled, null, false);
        }

        // Only the two unhealthy states compete; among them the lower value wins.
        DeviceHealth? worst = null;
        foreach (var device in devices)
        {
            // Any other state, including one not yet known here, is skipped, so it can never raise
            // the figure above Online.
            if (device.Health is not (ConnectionHealth.Offline or ConnectionHealth.Partial))
            {
                continue;
            }

            // Ties keep the first device in list order, since only a strictly lower value replaces
            // the current worst; which state counts as worse rests on the enum's numeric order.
            if (worst is null || device.Health < worst.Health)
            {
                worst = device;
            }
        }

        // An empty list, or one with no Offline or Partial device, yields Online with no device
        // named.
        return new ConnectorHealthSummary(worst?.Health ?? ConnectionHealth.Online, worst, true);
    }
}
