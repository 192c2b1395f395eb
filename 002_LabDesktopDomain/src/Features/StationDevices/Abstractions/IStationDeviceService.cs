using Lab.Desktop.Domain.Features.StationDevices.Primitives;

namespace Lab.Desktop.Domain.Features.StationDevices.Abstractions;

/// <summary>
/// Every station device: registry, enrollment tickets, and revocation.
/// Raises <see cref="Changed"/> when the device set moves.
/// </summary>
public interface IStationDeviceService {
  /// <summary>
  /// Changed fires whenever this set moves.
  /// </summary>
  IReadOnlyList<StationDevice> Devices { get; }

  event EventHandler? Changed;

  Task InitializeAsync(CancellationToken cancellationToken = default);

  StationDevice? Find(Guid id);

  /// <summary>
  /// Null when no device has this key.
  /// </summary>
  StationDevice? FindByKey(string key);

  /// <summary>
  /// Creates an enrollment ticket for a device.
  /// </summary>
  string
  BeginEnrollment(Guid deviceId, string name, string address);

  /// <summary>
  /// Consumes an enrollment ticket.
  /// </summary>
  Task<StationDeviceEnrollment> RedeemEnrollmentAsync(
      string ticket, string address,
      CancellationToken cancellationToken = default);

  /// <summary>
  /// Returns the stored device; refusals use StationDeviceRefusalReason.
  /// </summary>
  Task<StationDevice> SaveAsync(StationDevice draft,
                                CancellationToken cancellationToken = default);

  /// <summary>
  /// Removing a device also removes its revocation entry.
  /// </summary>
  Task ForgetAsync(Guid id, CancellationToken cancellationToken = default);
}
