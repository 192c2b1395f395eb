namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
/// Station-local communication-host seam for delivering a custom-device TO-equipment write.
/// </summary>
/// <remarks>
/// The custom-device driver, its tag binding, and its 0..n local selector inputs are already loaded in
/// the station communication host. Execution resolves that binding and performs the delivery there —
/// no serial device, endpoint, or protocol traffic crosses the desktop/client seam.
/// </remarks>
public interface IRuntimeCommunicationWrite
{
    /// <summary>
    /// Delivers one value from the running station communication host to its subordinate communication endpoint.
    /// </summary>
    /// <remarks>
    /// Business callers invoke this after UI validation; a write failure is reported by the returned
    /// result and the caller keeps its normal success, error, and log path.
    /// </remarks>
    Task<EquipmentWriteResult> DeliverRuntimeValueAsync(EquipmentWriteRequest request);

    /// <summary>
    /// Issues the named command of the named device with its inputs from the running station communication host.
    /// </summary>
    /// <remarks>
    /// The default reports failure, since a station with no running communication host cannot issue anything.
    /// </remarks>
    Task<DeviceCommandResult> IssueRuntimeCommandAsync(
        string deviceName, string commandName, IReadOnlyList<object?> inputs) =>
        Task.FromResult(DeviceCommandResult.Failed(
            "This station has no running communication host, so nothing can be issued to the equipment."));
}
