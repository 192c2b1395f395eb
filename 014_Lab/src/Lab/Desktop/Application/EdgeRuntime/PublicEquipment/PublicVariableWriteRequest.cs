using System;

namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

/// <summary>
/// Request to write a single variable.
/// </summary>
public sealed record PublicVariableWriteRequest(
    Guid VariableId,
    string VariableAddress,
    object? Value,
    PublicEquipmentClient Client);
