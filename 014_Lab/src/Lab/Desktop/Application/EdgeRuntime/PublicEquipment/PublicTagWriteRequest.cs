/*
 * Carries one tag write, which the dispatcher forwards to the bound handler or refuses.
 */
namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

public sealed record PublicTagWriteRequest(
    string TagKey,
    object? Value,
    PublicEquipmentClient Client);
