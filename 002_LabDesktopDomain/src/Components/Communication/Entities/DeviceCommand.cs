/*
 * Holds a named device command with an optional path and input name, and can duplicate it onto
 * another device.
 */
namespace Lab.Desktop.Domain.Components.Communication.Entities;

public sealed class DeviceCommand
{
    public Guid DeviceId { get; set; }

    public Device? Device { get; set; }

    public required string Name { get; set; }

    public string? InputName { get; set; }

    /// <summary>
    /// Path starts empty, so a new command stays unaddressable until both Name and Path hold
    /// non-whitespace text.
    /// </summary>
    public bool IsAddressable => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Path);

    /// <summary>
    /// The copy keeps this Id unless it is Guid.Empty, and leaves Device unset.
    /// </summary>
    public DeviceCommand CopyTo(Guid deviceId)
        => new()
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            DeviceId = deviceId,
            Name = Name,
            Path = Path,
            InputName = InputName,
            Enabled = Enabled
        };

    public Guid Id { get; set; } = Guid.NewGuid();

    public string? Path { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
}
