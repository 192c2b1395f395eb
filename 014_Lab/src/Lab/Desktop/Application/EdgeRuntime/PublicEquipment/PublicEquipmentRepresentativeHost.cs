/*
 * Outcome codes for writing a public tag and for issuing a public command; Success and Issued are
 * both zero, so a default value reads as success.
 */
namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

public enum PublicTagWriteStatus
{
    Success = 0,
    UnknownTag = 1,
    NotWritable = 2,
    TypeMismatch = 3,
    AccessDenied = 4,
    CommunicationUnavailable = 5,
    ServiceUnavailable = 6,
    Cancelled = 7,
    DeviceRefused = 8,
}

public enum PublicCommandStatus
{
    Issued = 0,
    Refused = 1,
    AccessDenied = 2,
    ServiceUnavailable = 3,
    Cancelled = 4,
    Failed = 5,
}
