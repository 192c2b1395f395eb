namespace Lab.Desktop.Domain.Features.StationDevices.Primitives;

/// <summary>
/// Every refusal a station-device save can answer with.
/// </summary>
public enum StationDeviceRefusalReason {
  /// <summary>
  /// Validation is done when the device is saved.
  /// </summary>
  DeviceNotFound,

  /// <summary>
  /// Lock without any start screen on the hub is invalid as a saved profile.
  /// </summary>
  LockNeedsStartScreen,

  /// <summary>
  /// The fixed user is not eligible right now; re-checked at save time.
  /// </summary>
  FixedUserNotEligible,

  /// <summary>
  /// The requested idle time is out of its allowed range.
  /// </summary>
  IdleMinutesOutOfRange,
}
