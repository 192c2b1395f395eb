/*
 * Identifies a request's sender by session, application, optional user name and request id.
 */
namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

public sealed record PublicEquipmentClient(
    string SessionId,
    string SessionName,
    string ApplicationName,
    string? UserName,
    string RequestId);
