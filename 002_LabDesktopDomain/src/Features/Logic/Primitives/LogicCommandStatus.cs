/*
 * Outcomes of issuing a logic command; Issued is the default value.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicCommandStatus
{
    Issued,

    Refused,

    CommunicationUnavailable,

    RuntimeUnavailable,

    Cancelled,

    Failed
}
