using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     A device's equipment setting hints (<see cref="EquipmentSettingFinding" />). Surfaced from two useful moments
///     only: when saving a device and as a clickable passive sign, alongside the prerequisite — the backbone of the
///     extension principle that future protocols inherit by populating setting hints. Never blocks the save or
///     doubles as validation.
/// </summary>
public interface IEquipmentSettingService
{
    /// <summary>
    ///     The refused settings for the transport/asset pair (emulator Finding 3 — the save-path producer feeding the
    ///     shelf worklist, correction pass C6). <c>EmulatorBelowRecord</c> judges the asset; <c>OpcUaWantsSignNegotiation</c>
    ///     judges the transport; either producing is enough — the worklist is a diagnostic, not the server's gate.
    ///     Synchronous and side-effect free (0a), so the save path can call it through the controller where the emulator
    ///     drivers live; live transports refuse nothing in pass C and the worklist stays empty by production.
    /// </summary>
    IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOf(DriverKind kind, string assetName);

    /// <summary>
    ///     The refused settings of the broker (<c>09a</c> §E3's broker-side extension point — the one place broker
    ///     setting hints grow beyond the empty C6 gap). The hosted implementation delegates to the MQTT driver's
    ///     hook; the default ships nothing, so an adapter that predates the MQTT driver reports no broker settings.
    /// </summary>
    IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOfBroker(Guid brokerId) =>
        Array.Empty<EquipmentSettingFinding>();
}
