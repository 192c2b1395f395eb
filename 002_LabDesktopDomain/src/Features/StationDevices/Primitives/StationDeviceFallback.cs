namespace Lab.Desktop.Domain.Features.StationDevices.Primitives;

/// <summary>
/// A device's fallback conditions.
/// </summary>
public enum StationDeviceFallback {
  /// <summary>The fixed user was deleted.</summary>
  FixedUserGone,

  /// <summary>
  /// The fixed user lost remote access.
  /// </summary>
  FixedUserLostRemoteAccess,
  /// <summary>
  /// Fallbacks apply when the saved profile references something gone.
  /// </summary>
  StartScreenGone,
}
