using System.Collections.Generic;

namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

/// <param name="DeviceName">
/// The device that declared the command.
/// </param>
public sealed record PublicCommandRequest(
    string DeviceName,
    string CommandName,
    IReadOnlyList<object?> Inputs,
    PublicEquipmentClient Client);
