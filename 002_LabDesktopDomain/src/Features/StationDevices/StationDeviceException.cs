using Lab.Desktop.Domain.Features.StationDevices.Primitives;

namespace Lab.Desktop.Domain.Features.StationDevices;

/// <summary>A station mutation that did not happen — the reason travels beside the English sentence, so the interface can show its own text.</summary>
public sealed class StationDeviceException : InvalidOperationException
{
    public StationDeviceException(StationDeviceRefusalReason reason)
        : base(EnglishSentence(reason)) => Reason = reason;

    public StationDeviceRefusalReason Reason { get; }

    private static string EnglishSentence(StationDeviceRefusalReason reason) => reason switch
    {
        StationDeviceRefusalReason.DeviceNotFound => "That device is no longer configured.",
        StationDeviceRefusalReason.LockNeedsStartScreen => "A device is locked on its start screen, so choose a start screen before locking it.",
        StationDeviceRefusalReason.FixedUserNotEligible => "A device signs in only as a local user whose role holds Remote access (LAN).",
        StationDeviceRefusalReason.IdleMinutesOutOfRange => $"The idle time is {StationDeviceRules.MinIdleMinutes} to {StationDeviceRules.MaxIdleMinutes} minutes.",
        _ => reason.ToString()
    };
}
