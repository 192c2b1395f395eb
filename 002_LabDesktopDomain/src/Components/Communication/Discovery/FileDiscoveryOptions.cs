namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>The exploration parameters of a recorded file.</summary>
/// <remarks>The chosen <see cref="Mode"/>/<see cref="Format"/> are what the probe needs to read the folder.</remarks>
/// <param name="DeviceId">An id already assigned to the device; <see langword="null"/> — the next free one of the category.</param>
/// <param name="Folder">The folder, for the <see cref="Domain.Components.Communication.Primitives.FileDeviceMode.Folder"/> mode.</param>
/// <param name="Name">The device name; <see langword="null"/> — the folder name or <c>&quot;Import&quot;</c>.</param>
/// <param name="Mode">How the files are interpreted.</param>
/// <param name="Format">How each file is parsed.</param>
public sealed record FileDiscoveryOptions
    (
        System.Guid? DeviceId = null,
        string? Folder = null,
        string? Name = null,
        Domain.Components.Communication.Primitives.FileDeviceMode Mode = Domain.Components.Communication.Primitives.FileDeviceMode.SingleFile,
        Domain.Components.Communication.Primitives.FileContentFormat Format = Domain.Components.Communication.Primitives.FileContentFormat.Delimited) : DeviceDiscoveryOptions
{
    /// <summary>How many values a file exploration reads at most before stopping</summary>
    public const int MaximumValues = 500;
}
