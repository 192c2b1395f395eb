namespace Lab.Desktop.Domain.Features.StationDevices;

/// <summary>The answer to an enrollment: the stored record and the plain device key.</summary>
public sealed record StationDeviceEnrollment(StationDevice Device, string Key);
