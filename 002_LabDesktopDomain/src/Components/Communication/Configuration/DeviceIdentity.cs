namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// What a device reports about itself: its model and firmware version.
/// </summary>
public sealed record DeviceIdentity
{
    /// <inheritdoc cref="DeviceIdentity" />
    public DeviceIdentity(string Model, string Firmware)
    {
        // Both texts are stored as reported, with no trimming or empty check, so equality compares
        // the device's raw text.
        this.Model = Model;
        this.Firmware = Firmware;
    }

    /// <summary>The device-reported model (e.g. a device model text, or a Redfish <c>Model</c>).</summary>
    public string Model { get; init; }

    /// <summary>The device-reported firmware version (e.g. <c>FirmwareVersion</c>).</summary>
    public string Firmware { get; init; }

    /// <summary>Splits the identity into its parts.</summary>
    public void Deconstruct(out string Model, out string Firmware)
    {
        // The order is Model then Firmware, matching the constructor.
        Model = this.Model;
        Firmware = this.Firmware;
    }
}
